/*
 * Base for weekly and monthly recurrence rules. It holds start, end, occurrence count and
 * interval, and checks that at most one end condition is set. CreateFrom and ToCRecurrence use
 * RecurrenceFactory to pick the concrete class or contract type for an IRecurrence, then copy the
 * shared values across.
 */
using SelraNia.Common.JobScheduler;
using System;
using System.Runtime.Serialization;

namespace SelraNia.Shared.JobScheduler
{
    [Serializable]
    [DataContract]
    public abstract class Recurrence : IRecurrence
    {
        /// <summary>
        /// EndDate and Occurrences stay at their defaults, so a new recurrence counts as having no
        /// end.
        /// </summary>
        protected Recurrence()
        {
            Type = RecurrenceType.OneTime;
            StartDate = DateTime.Today;
            RepeatEvery = 1;
            Enabled = true;
        }

        [DataMember]
        public RecurrenceType Type { get; set; }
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

        public bool HasNoEndDate()
        {
            return EndDate == DateTime.MinValue && Occurrences == 0;
        }
        /// <summary>
        /// Valid with no end at all, or with only an end date after a set start, or with only a
        /// positive occurrence count. Example: an EndDate and Occurrences 5 together gives false.
        /// </summary>
        public virtual bool IsValid()
        {
            if (HasNoEndDate()) { return true; }
            if (StartDate != DateTime.MinValue)
            {
                if (StartDate < EndDate && Occurrences == 0) { return true; }
            }
            if (EndDate == DateTime.MinValue && Occurrences > 0)
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// Type is not copied, so the target keeps the type it was constructed with.
        /// </summary>
        public virtual void CopyFrom(IRecurrence recurrence)
        {
            EndDate = recurrence.EndDate;
            Occurrences = recurrence.Occurrences;
            RepeatEvery = recurrence.RepeatEvery;
            StartDate = recurrence.StartDate;
            StartTime = recurrence.StartTime;
            Enabled = recurrence.Enabled;
        }
        public virtual void CopyTo(IRecurrence recurrence)
        {
            recurrence.EndDate = EndDate;
            recurrence.Occurrences = Occurrences;
            recurrence.RepeatEvery = RepeatEvery;
            recurrence.StartDate = StartDate;
            recurrence.StartTime = StartTime;
            recurrence.Enabled = Enabled;
        }
        public static Recurrence CreateFrom(IRecurrence recurrence)
        {
            Recurrence newRecurrence = RecurrenceFactory.CreateRecurrence(recurrence);
            newRecurrence.CopyFrom(recurrence);
            return newRecurrence;
        }
        public CRecurrence ToCRecurrence()
        {
            CRecurrence cr = RecurrenceFactory.CreateCRecurrence(this);
            CopyTo(cr);
            return cr;
        }

    }
}
