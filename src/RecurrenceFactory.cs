/*
 * Maps an IRecurrence to the matching concrete class, either as a shared recurrence or as a
 * serializable contract. Both methods test the same interfaces in the same order. Null input
 * throws ArgumentNullException, and any other recurrence kind throws NotImplementedException.
 */
using SelraNia.Common.JobScheduler;
using SelraNia.Common.JobScheduler.Recurrences;
using SelraNia.Shared.JobScheduler.Recurrences;
using System;

namespace SelraNia.Shared.JobScheduler
{
    public static class RecurrenceFactory
    {
        public static Recurrence CreateRecurrence(IRecurrence recurrence)
        {
            if (recurrence == null) { throw new ArgumentNullException("recurrence"); }
            Recurrence ret;
            // Weekly is tested first, so an object that is both weekly and monthly is treated as
            // weekly.
            if (recurrence is IWeeklyRecurrence)
            {
                ret = new WeeklyRecurrence();
            }
            else if (recurrence is IMonthlyRecurrence)
            {
                ret = new MonthlyRecurrence();
            }
            else
            {
                throw new NotImplementedException(string.Format("Type '{0}' is not implemented.", recurrence.GetType().FullName));
            }
            return ret;
        }
        public static CRecurrence CreateCRecurrence(IRecurrence recurrence)
        {
            if (recurrence == null) { throw new ArgumentNullException("recurrence"); }
            CRecurrence ret;
            if (recurrence is IWeeklyRecurrence)
            {
                ret = new CWeeklyRecurrence();
            }
            else if (recurrence is IMonthlyRecurrence)
            {
                ret = new CMonthlyRecurrence();
            }
            else
            {
                throw new NotImplementedException(string.Format("Type '{0}' is not implemented.", recurrence.GetType().FullName));
            }
            return ret;
        }
    }
}
