using System;

namespace SelraNia.Common.JobScheduler.Recurrences
{
    public interface IMonthlyRecurrence : IRecurrence
    {
        /// <summary>
        /// A day of month without a weekday; with one, the nth such weekday, -1 the last.
        /// </summary>
        int DayNumber { get; set; }
        DayOfWeek? Weekday { get; set; }
    }
}
