/*
 * Weekly form of IRecurrence: the shared repeat rule plus the weekdays it fires on.
 */
using System;
using System.Collections.Generic;

namespace SelraNia.Common.JobScheduler.Recurrences
{
    public interface IWeeklyRecurrence : IRecurrence
    {
        List<DayOfWeek> Weekdays { get; set; }
    }
}
