/*
 * Defines a test job that records each run in a shared queue and can be set to fail after
 * recording. It builds the ReportCJob transfer form, which carries Title, and exposes the base
 * class's protected error helpers to tests.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;

namespace SelraNia.Shared.JobScheduler.Tests
{
    /// <summary>
    /// A caller's job: records each run of its derived Execute.
    /// </summary>
    public class ReportJob : Job
    {
        /// <summary>
        /// Shared by all instances and never cleared, so readers must pick out their run by job
        /// name.
        /// </summary>
        public static readonly ConcurrentQueue<ReportRun> Runs = new ConcurrentQueue<ReportRun>();

        public ReportJob()
        {
            EntityName = "Report";
        }

        public ReportJob(long userId, long entityId) : base(userId, userId, entityId)
        {
            EntityName = "Report";
        }

        public string Title { get; set; }
        public bool Throws { get; set; }

        public override bool Execute(string JobName, IDictionary data, DateTime? NextFireTimeUTC = null)
        {
            // data must hold ReportID as a string.
            Runs.Enqueue(new ReportRun { JobName = JobName, ReportId = (string)data["ReportID"], NextFireTimeUtc = NextFireTimeUTC });
            // The run is queued before Throws is checked, so a failing run is still recorded.
            if (Throws) { throw new InvalidOperationException("Report failed."); }
            return true;
        }

        protected override CJob CreateBlankCJob()
        {
            return new ReportCJob();
        }

        public static void SendError(string subject, string body, long[] recipients)
        {
            SendErrorEmail(subject, body, recipients);
        }

        public static string ErrorBody(string messageFormat, string jobDisplayName, Exception ex)
        {
            return GetErrorBody(messageFormat, jobDisplayName, ex);
        }
    }

    public class ReportRun
    {
        public string JobName { get; set; }
        public string ReportId { get; set; }
        public DateTime? NextFireTimeUtc { get; set; }
    }

    public class ReportCJob : CJob
    {
        public string Title { get; set; }
    }
}
