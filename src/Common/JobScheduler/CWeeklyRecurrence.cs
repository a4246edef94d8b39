/*
 * Transferable weekly recurrence: CRecurrence's members plus the weekdays it runs on; the list is
 * not created here, so it stays null until set.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using SelraNia.Common.JobScheduler.Recurrences;

namespace SelraNia.Common.JobScheduler
{
    [DataContract]
    public class CWeeklyRecurrence : CRecurrence, IWeeklyRecurrence
    {
        [DataMember]
        public List<DayOfWeek> Weekdays { get; set; }
    }
}
