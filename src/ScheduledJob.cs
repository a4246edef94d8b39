/*
 * Pairs a job with its recurrence and converts both to their contract forms; Job and Recurrence
 * must both be set before converting.
 */
using System.Collections.Generic;

namespace SelraNia.Shared.JobScheduler
{
    public class ScheduledJob
    {
        public virtual Job Job { get; set; }
        public Recurrence Recurrence { get; set; }

        public CScheduledJob CreateCScheduledJob()
        {
            CScheduledJob csj = new CScheduledJob
            {
                CJob = Job.CreateCJob(),
                CRecurrence = Recurrence.ToCRecurrence()
            };
            return csj;
        }
        /// <summary>
        /// Output order matches the source; a null source list throws.
        /// </summary>
        public static List<CScheduledJob> ConvertList(List<ScheduledJob> source)
        {
            List<CScheduledJob> cList = new List<CScheduledJob>(source.Count);
            foreach (ScheduledJob sj in source)
            {
                cList.Add(sj.CreateCScheduledJob());
            }
            return cList;
        }
    }
}
