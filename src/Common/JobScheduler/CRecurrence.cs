using System;
using System.Runtime.Serialization;

namespace SelraNia.Common.JobScheduler
{
    /// <summary>
    /// Transferable form of a recurrence; RecurrenceFactory chooses the concrete class, which
    /// stands for the recurrence type.
    /// </summary>
    [DataContract]
    [KnownType(typeof(CWeeklyRecurrence))]
    [KnownType(typeof(CMonthlyRecurrence))]
    public abstract class CRecurrence : IRecurrence
    {
        [DataMember]
        public TimeSpan StartTime { get; set; }
        [DataMember]
        public DateTime StartDate { get; set; }
        [DataMember]
        public DateTime EndDate { get; set; }
        [DataMember]
        public int Occurrences { get; set; }
        [DataMember]
        public int RepeatEvery { get; set; }
        [DataMember]
        public bool Enabled { get; set; }
    }
}
