/*
 * Drives the scheduler through its public calls: factory caching, stop and restart, adding and
 * reading back weekly and monthly jobs, get, update, removal, pausing and a real timed run. All
 * tests but the stop test use the one RecurrentTask scheduler the factory caches, so their jobs
 * sit side by side. Each test that adds jobs therefore queries only its own user id, from 301 to
 * 308.
 */
using System;
using System.Linq;
using System.Threading;
using SelraNia.Shared.JobScheduler.Recurrences;
using Xunit;

namespace SelraNia.Shared.JobScheduler.Tests
{
    /// <summary>
    /// The scheduler as a caller uses it; each test has a user of its own.
    /// </summary>
    public class SchedulerTests
    {
        /// <summary>
        /// The factory hands back the same instance per type, so every test instance shares this
        /// scheduler.
        /// </summary>
        readonly Scheduler _scheduler = SchedulerFactory.CreateScheduler(null, SchedulerType.RecurrentTask);

        static WeeklyRecurrence Weekly(DayOfWeek day)
        {
            return new WeeklyRecurrence { Weekdays = { day }, StartTime = new TimeSpan(9, 30, 0) };
        }

        [Fact]
        public void CreateScheduler_CachesOnePerType()
        {
            // Asking for RecurrentTask again must give the same object. Each type maps to its own
            // table prefix, and an undefined type value throws.
            Assert.Same(_scheduler, SchedulerFactory.CreateScheduler(null, SchedulerType.RecurrentTask));
            Assert.Equal(TablePrefixes.RecurrentTask, _scheduler.TablePrefix);
            Assert.Equal(TablePrefixes.ScheduledReport, SchedulerFactory.CreateScheduler(null, SchedulerType.ScheduledReport).TablePrefix);
            Assert.Throws<NotSupportedException>(() => SchedulerFactory.CreateScheduler(null, (SchedulerType)9));
        }

        [Fact]
        public void Stop_ShutsDownAndStartBuildsANewScheduler()
        {
            // A scheduler of its own, so stopping and starting it leaves the shared one alone.
            var scheduler = new Scheduler(null, "QRTZ_STOP_");
            scheduler.Stop();
            scheduler.Add(new ReportJob(302, 1), Weekly(DayOfWeek.Monday));
            // Never started, but shut down all the same: its in-memory jobs go with it.
            scheduler.Stop();
            scheduler.Start();
            scheduler.Add(new ReportJob(302, 2), Weekly(DayOfWeek.Monday));
            // Only the job added after Start remains.
            Assert.Single(scheduler.LoadEntityJobs<ReportJob>(302));

            scheduler.Stop();
            scheduler.Start();
            Assert.Empty(scheduler.LoadEntityJobs<ReportJob>(302));
            scheduler.Stop();
        }

        [Fact]
        public void Add_WeeklyJob_ReadsBackWithItsRecurrence()
        {
            var job = new ReportJob(301, 7);
            // Every field set here must survive the store, and Enabled, never set, must read back
            // true.
            _scheduler.Add(job, new WeeklyRecurrence { Weekdays = { DayOfWeek.Monday, DayOfWeek.Thursday }, StartTime = new TimeSpan(9, 30, 0), RepeatEvery = 2, Occurrences = 3 });

            var read = Assert.Single(_scheduler.LoadEntityJobs<ReportJob>(301));
            Assert.Equal(job.Name, read.Job.Name);
            Assert.Equal(7, read.Job.EntityId);
            var recurrence = Assert.IsType<WeeklyRecurrence>(read.Recurrence);
            Assert.Equal(new[] { DayOfWeek.Monday, DayOfWeek.Thursday }, recurrence.Weekdays);
            Assert.Equal(new TimeSpan(9, 30, 0), recurrence.StartTime);
            Assert.Equal(2, recurrence.RepeatEvery);
            Assert.Equal(3, recurrence.Occurrences);
            Assert.True(recurrence.Enabled);
        }

        [Fact]
        public void LoadEntityJobs_ListsAllByEntityAndByName()
        {
            DateTime start = DateTime.Today.AddDays(10);
            DateTime end = start.AddYears(2);
            var monthlyJob = new ReportJob(303, 8);
            _scheduler.Add(monthlyJob, new MonthlyRecurrence { DayNumber = 15, RepeatEvery = 3, StartTime = new TimeSpan(6, 0, 0), StartDate = start, EndDate = end });
            _scheduler.Add(new ReportJob(303, 9), Weekly(DayOfWeek.Friday));

            // A user's jobs narrow by entity id, with or without a null name. With entity 0 and a
            // name, entity 8's job is still found by its name.
            Assert.Equal(2, _scheduler.LoadEntityJobs<ReportJob>(303).Count);
            Assert.Equal(monthlyJob.Name, Assert.Single(_scheduler.LoadEntityJobs<ReportJob>(303, 8)).Job.Name);
            Assert.Equal(monthlyJob.Name, Assert.Single(_scheduler.LoadEntityJobs<ReportJob>(303, 8, null)).Job.Name);
            var read = Assert.Single(_scheduler.LoadEntityJobs<ReportJob>(303, 0, monthlyJob.Name));
            var monthly = Assert.IsType<MonthlyRecurrence>(read.Recurrence);
            Assert.Equal(15, monthly.DayNumber);
            Assert.Null(monthly.Weekday);
            Assert.Equal(3, monthly.RepeatEvery);
            // Dates come back as UTC, so the local start and end are compared after
            // ToUniversalTime.
            Assert.Equal(start.ToUniversalTime(), monthly.StartDate);
            Assert.Equal(end.ToUniversalTime(), monthly.EndDate);
        }

        [Fact]
        public void Get_ReadsOneJob()
        {
            // CreatorId differs from the user id and must survive. The recurrence's Occurrences
            // comes back through Get as MaxOccurrences.
            var job = new ReportJob(304, 11) { CreatorId = 5 };
            var recurrence = Weekly(DayOfWeek.Tuesday);
            recurrence.Occurrences = 4;
            _scheduler.Add(job, recurrence);

            var read = _scheduler.Get<ReportJob>(304, job.Name);
            Assert.Equal(job.Name, read.Name);
            Assert.Equal(11, read.EntityId);
            Assert.Equal(5, read.CreatorId);
            Assert.Equal(4, read.MaxOccurrences);
            // An unknown name ends in NullReferenceException, not a null result.
            Assert.Throws<NullReferenceException>(() => _scheduler.Get<ReportJob>(304, "missing"));
        }

        [Fact]
        public void Update_ReplacesTheRecurrenceAndPausesADisabledOne()
        {
            var job = new ReportJob(305, 12);
            _scheduler.Add(job, Weekly(DayOfWeek.Monday));
            var disabled = Weekly(DayOfWeek.Saturday);
            disabled.Enabled = false;
            // Because the new recurrence is disabled, both it and the job read back disabled.
            _scheduler.Update<ReportJob>(job, disabled);

            var read = Assert.Single(_scheduler.LoadEntityJobs<ReportJob>(305));
            Assert.Equal(new[] { DayOfWeek.Saturday }, ((WeeklyRecurrence)read.Recurrence).Weekdays);
            Assert.False(read.Recurrence.Enabled);
            Assert.False(read.Job.Enabled);
        }

        [Fact]
        public void Remove_ByJobByNameByEntityAndAll()
        {
            // The first two jobs share entity 21 but have their own names, so each removal by job
            // or by name takes out exactly one.
            var jobs = new[] { new ReportJob(306, 21), new ReportJob(306, 21), new ReportJob(306, 22), new ReportJob(306, 23) };
            foreach (var job in jobs) { _scheduler.Add(job, Weekly(DayOfWeek.Sunday)); }

            _scheduler.Remove(_scheduler.Get<ReportJob>(306, jobs[0].Name));
            _scheduler.Remove<ReportJob>(306, jobs[1].Name);
            Assert.Equal(2, _scheduler.LoadEntityJobs<ReportJob>(306).Count);
            _scheduler.RemoveEntityJobs<ReportJob>(306, 23);
            Assert.Equal(jobs[2].Name, Assert.Single(_scheduler.LoadEntityJobs<ReportJob>(306)).Job.Name);
            _scheduler.RemoveEntityJobs<ReportJob>(306);
            Assert.Empty(_scheduler.LoadEntityJobs<ReportJob>(306));
        }

        [Fact]
        public void DisableAndEnable_PauseAndResumeAJob()
        {
            var job = new ReportJob(307, 31);
            _scheduler.Add(job, Weekly(DayOfWeek.Wednesday));

            // Disable is seen on the recurrence and Enable on the job.
            _scheduler.Disable<ReportJob>(307, job.Name);
            Assert.False(Assert.Single(_scheduler.LoadEntityJobs<ReportJob>(307)).Recurrence.Enabled);
            _scheduler.Enable<ReportJob>(307, job.Name);
            Assert.True(Assert.Single(_scheduler.LoadEntityJobs<ReportJob>(307)).Job.Enabled);
        }

        [Fact]
        public void StartedScheduler_RunsADueJobAndKeepsItsCount()
        {
            _scheduler.Start();
            // The next whole minute at least five seconds ahead.
            DateTime soon = DateTime.Now.AddSeconds(5);
            // At 10:14:57, soon is 10:15:02 and fireAt is 10:16:00; at 10:14:50, fireAt is
            // 10:15:00. Adding minute + 1 rolls 10:59 into 11:00 and 23:59 into the next day,
            // whose weekday is then used.
            DateTime fireAt = soon.Date.AddHours(soon.Hour).AddMinutes(soon.Minute + 1);
            var job = new ReportJob(308, 41);
            _scheduler.Add(job, new WeeklyRecurrence { Weekdays = { fireAt.DayOfWeek }, StartTime = fireAt.TimeOfDay });

            // Polls every 200 ms until the Occurrences data reads "1" or 20 seconds past fireAt
            // have gone, so a job that never fires fails the assert instead of hanging.
            while (DateTime.Now < fireAt.AddSeconds(20) && (string)_scheduler.Get<ReportJob>(308, job.Name).GetData()["Occurrences"] != "1")
            {
                Thread.Sleep(200);
            }
            Assert.Equal("1", _scheduler.Get<ReportJob>(308, job.Name).GetData()["Occurrences"]);
            // The run is found by this job's name, and its ReportID is expected to be the entity
            // id 41 as text.
            var run = Assert.Single(ReportJob.Runs, r => r.JobName == job.Name);
            Assert.Equal("41", run.ReportId);
            // With one weekday and no interval, the next fire is the same minute a week later, in
            // UTC.
            Assert.Equal(fireAt.AddDays(7).ToUniversalTime(), run.NextFireTimeUtc);
        }
    }
}
