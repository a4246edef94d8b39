/*
 * Serializable contract form of a job's enabled flag, owner, creator, entity id and occurrence
 * cap. Job.CreateCJob fills one through a subclass-supplied blank instance, and
 * Job.CopyPropertiesFrom reads it back.
 */
using System.Runtime.Serialization;

namespace SelraNia.Shared.JobScheduler
{
    [DataContract]
    public abstract class CJob
    {
        protected CJob() { }
        protected CJob(long userId, long creatorId, long entityId) : this()
        {
            UserId = userId;
            CreatorId = creatorId;
            EntityId = entityId;
        }
        [DataMember]
        public bool Enabled { get; set; }
        [DataMember]
        public long UserId { get; set; }
        [DataMember]
        public long CreatorId { get; set; }
        [DataMember]
        public long EntityId { get; set; }
        [DataMember]
        public int MaxOccurrences { get; set; }
    }
}
