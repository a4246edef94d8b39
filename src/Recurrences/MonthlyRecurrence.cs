/*
 * Describes a monthly schedule in one of two forms: a day of the month, or a weekday together with
 * its ordinal within the month. IsValid caps DayNumber according to which form is in use. CopyFrom
 * and CopyTo let the base class copy the shared fields first, then move DayNumber and Weekday only
 * when the other object is also monthly.
 */
using System;
using System.Runtime.Serialization;
using SelraNia.Common;
using SelraNia.Common.JobScheduler;
using SelraNia.Common.JobScheduler.Recurrences;

namespace SelraNia.Shared.JobScheduler.Recurrences
{
    [Serializable]
    [DataContract]
    public class MonthlyRecurrence : Recurrence, IMonthlyRecurrence
    {
        public MonthlyRecurrence()
        {
            Type = RecurrenceType.Monthly;
        }

        [DataMember]
        public int DayNumber { get; set; }

        /// <summary>
        /// Null is any week day
        /// </summary>
        [DataMember]
        public DayOfWeek? Weekday { get; set; }

        /// <summary>
        /// With no weekday, DayNumber is a day of the month and must not exceed 31; with a weekday,
        /// it is the ordinal and must not exceed 4. Only upper bounds are tested here, so -1, which
        /// CronUtility uses for "last", passes.
        /// </summary>
        public override bool IsValid()
        {
            if (!base.IsValid()) return false;

            if (Weekday == null)
            {
                if (DayNumber > 31) return false;
            }
            else
            {
                if (DayNumber > 4) return false;
            }

            return true;
        }

        public override void CopyFrom(IRecurrence recurrence)
        {
            base.CopyFrom(recurrence);

            // A recurrence of another kind keeps only the base fields copied above.
            if (!(recurrence is IMonthlyRecurrence)) return;

            var data = (IMonthlyRecurrence)recurrence;
            DayNumber = data.DayNumber;
            Weekday = data.Weekday;
        }

        public override void CopyTo(IRecurrence recurrence)
        {
            base.CopyTo(recurrence);

            if (!(recurrence is IMonthlyRecurrence)) return;

            var data = (IMonthlyRecurrence)recurrence;
            data.DayNumber = DayNumber;
            data.Weekday = Weekday;
        }
    }
}
