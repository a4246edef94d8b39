/*
 * Describes a weekly schedule as a list of weekdays. The list must be non-empty to pass IsValid.
 * CopyFrom and CopyTo let the base class copy the shared fields, then move the weekday list only
 * when the other object is also weekly.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using SelraNia.Common;
using SelraNia.Common.JobScheduler;
using SelraNia.Common.JobScheduler.Recurrences;

namespace SelraNia.Shared.JobScheduler.Recurrences
{
    [Serializable]
    [DataContract]
    public class WeeklyRecurrence : Recurrence, IWeeklyRecurrence
    {
        public WeeklyRecurrence()
        {
            Type = RecurrenceType.Weekly;
            // The list starts empty rather than null, so IsValid and CronUtility can read it
            // without a null check.
            Weekdays = new List<DayOfWeek>();
        }

        [DataMember]
        public List<DayOfWeek> Weekdays { get; set; }

        public override bool IsValid()
        {
            if (!base.IsValid()) return false;

            // A recurrence with no weekdays fails validation, so CronUtility.CreateExpression
            // never sees an empty list coming through it.
            return Weekdays.Count > 0;
        }

        public override void CopyFrom(IRecurrence recurrence)
        {
            base.CopyFrom(recurrence);

            // Against a non-weekly recurrence only the base fields are copied.
            if (!(recurrence is IWeeklyRecurrence)) return;

            var data = (IWeeklyRecurrence)recurrence;
            Weekdays = data.Weekdays;
        }

        public override void CopyTo(IRecurrence recurrence)
        {
            base.CopyTo(recurrence);

            if (!(recurrence is IWeeklyRecurrence)) return;

            var data = (IWeeklyRecurrence)recurrence;
            data.Weekdays = Weekdays;
        }
    }
}
