/*
 * Serializable contract that pairs a job's contract form with its recurrence contract for
 * transfer.
 */
using SelraNia.Common.JobScheduler;
using System.Runtime.Serialization;

namespace SelraNia.Shared.JobScheduler
{
    [DataContract]
    public class CScheduledJob
    {
        [DataMember]
        public virtual CJob CJob { get; set; }
        [DataMember]
        public CRecurrence CRecurrence { get; set; }

        public CScheduledJob() { }
    }
}
