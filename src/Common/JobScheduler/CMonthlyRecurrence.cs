/*
 * Transferable monthly recurrence: it adds a day number and an optional weekday to CRecurrence's
 * shared members, both serialized as data members.
 */
using System;
using System.Runtime.Serialization;
using SelraNia.Common.JobScheduler.Recurrences;

namespace SelraNia.Common.JobScheduler
{
    [DataContract]
    public class CMonthlyRecurrence : CRecurrence, IMonthlyRecurrence
    {
        [DataMember]
        public int DayNumber { get; set; }
        /// <summary>
        /// Null is any week day
        /// </summary>
        [DataMember]
        public DayOfWeek? Weekday { get; set; }
    }
}
