/*
 * Runs the scheduler end to end for user 42: it starts a report scheduler, adds a weekly job due
 * at the next whole minute and a monthly job, and lists the user's report jobs. It then disables
 * the monthly job, lists the jobs again and waits for the weekly job to run. Main and
 * ReportJob.Execute share only the static ReportFired event, and the exit code is 0 only when
 * Execute set it in time.
 */
using System;
using System.Collections;
using System.Threading;
using SelraNia.Shared.JobScheduler;
using SelraNia.Shared.JobScheduler.Recurrences;

namespace SelraNia.Shared.JobScheduler.Example
{
    /// <summary>
    /// A caller of the library: schedules a weekly and a monthly report job for one user, lists
    /// them, disables one, and waits for the weekly one to fire.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// The second ReportJob constructor passes this id as both user and creator, and the
        /// listing and disabling use it too, so every call here addresses the same user's jobs.
        /// </summary>
        const long USER_ID = 42;
        /// <summary>
        /// Static, so whichever ReportJob instance runs can set it without a reference from Main;
        /// the wait at the end of Main blocks on it.
        /// </summary>
        static readonly ManualResetEventSlim ReportFired = new ManualResetEventSlim();

        public static int Main()
        {
            Scheduler scheduler = SchedulerFactory.CreateScheduler(null, SchedulerType.ScheduledReport);
            scheduler.Start();

            // The next whole minute at least five seconds ahead, so that the weekly job fires soon.
            DateTime soon = DateTime.Now.AddSeconds(5);
            // Seconds are dropped and one minute is added: now 10:14:57 gives soon 10:15:02 and
            // fireAt 10:16:00. Minute 59 rolls into the next hour, and 23:59 into the next day.
            DateTime fireAt = soon.Date.AddHours(soon.Hour).AddMinutes(soon.Minute + 1);
            var weekly = new WeeklyRecurrence { StartTime = fireAt.TimeOfDay };
            // The weekday is read from fireAt, not soon, so it stays right when the added minute
            // rolls past midnight.
            weekly.Weekdays.Add(fireAt.DayOfWeek);
            scheduler.Add(new ReportJob(USER_ID, 1001), weekly);

            // The second Tuesday, every two months.
            var monthly = new MonthlyRecurrence { DayNumber = 2, Weekday = DayOfWeek.Tuesday, RepeatEvery = 2, StartTime = new TimeSpan(8, 0, 0) };
            // Kept in a variable because Disable needs its Name.
            var monthlyJob = new ReportJob(USER_ID, 1002);
            scheduler.Add(monthlyJob, monthly);

            PrintJobs(scheduler);
            // Disabled by user id and job name; the second listing prints the Enabled column again
            // to compare with the first.
            scheduler.Disable<ReportJob>(USER_ID, monthlyJob.Name);
            Console.WriteLine("Disabled {0}.", monthlyJob.Name);
            PrintJobs(scheduler);

            Console.WriteLine("Waiting for the weekly job to fire at {0:HH:mm}...", fireAt);
            // The timeout is the time left until fireAt plus 30 seconds of grace; Wait returns
            // false if the event is still unset by then.
            bool fired = ReportFired.Wait(fireAt - DateTime.Now + TimeSpan.FromSeconds(30));
            // Stopped whether or not the job fired, before the result is reported.
            scheduler.Stop();
            Console.WriteLine(fired ? "Stopped." : "The weekly job did not fire.");
            return fired ? 0 : 1;
        }

        static void PrintJobs(Scheduler scheduler)
        {
            foreach (ScheduledJob scheduledJob in scheduler.LoadEntityJobs<ReportJob>(USER_ID))
            {
                Recurrence recurrence = scheduledJob.Recurrence;
                // Only weekly and monthly recurrences are added above, so anything that is not
                // weekly is read as monthly; weekdays print joined by commas, such as Tuesday.
                string days = recurrence is WeeklyRecurrence ?
                    string.Join(",", ((WeeklyRecurrence)recurrence).Weekdays) :
                    string.Format("number {0} of {1}", ((MonthlyRecurrence)recurrence).DayNumber, ((MonthlyRecurrence)recurrence).Weekday);
                Console.WriteLine("{0} {1}: days {2}, at {3}, every {4}, enabled {5}",
                    scheduledJob.Job.Name, recurrence.Type, days, recurrence.StartTime, recurrence.RepeatEvery, recurrence.Enabled);
            }
        }

        /// <summary>
        /// The second constructor hands the user id to the base as its first two arguments and the
        /// report id as the third; both constructors set EntityName to Report.
        /// </summary>
        public class ReportJob : Job
        {
            public ReportJob()
            {
                EntityName = "Report";
            }

            public ReportJob(long userId, long reportId) : base(userId, userId, reportId)
            {
                EntityName = "Report";
            }

            /// <summary>
            /// Reads the UserID, CreatorID and ReportID entries of the data it is given, then sets
            /// ReportFired, which ends the wait in Main.
            /// </summary>
            public override bool Execute(string JobName, IDictionary data, DateTime? NextFireTimeUTC = null)
            {
                Console.WriteLine("Executed {0}: user {1}, creator {2}, report {3}; next fire time {4:u}.",
                    JobName, data["UserID"], data["CreatorID"], data["ReportID"], NextFireTimeUTC);
                ReportFired.Set();
                return true;
            }

            protected override CJob CreateBlankCJob()
            {
                return new ReportCJob();
            }
        }

        public class ReportCJob : CJob
        {
        }
    }
}
