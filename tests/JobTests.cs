/*
 * Tests ReportJob's Execute and its data round trip without a running scheduler. Fired builds the
 * context that a trigger firing would give, and each run is checked through the static
 * ReportJob.Runs list. That list collects the runs of all tests, so each check filters by its own
 * job name. The cases cover the occurrence limit, the week and month intervals, an error inside
 * the job, and what FromData restores or rejects.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Quartz;
using Xunit;

namespace SelraNia.Shared.JobScheduler.Tests
{
    public class JobTests
    {
        /// <summary>
        /// A Monday at 09:00 UTC, the time at which the cron expression in Fired fires (day 2 is
        /// Monday in Quartz).
        /// </summary>
        static readonly DateTime Start = new DateTime(2026, 1, 5, 9, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// The context Quartz hands a job when its trigger fires.
        /// </summary>
        static JobExecutionContext Fired(Job job, DateTime scheduled, DateTime next)
        {
            // The group name and the data come from the job itself, so the context holds what
            // scheduling the job would store.
            var jobDetail = new JobDetail(job.Name, job.CreateGroupName(), job.GetType());
            foreach (DictionaryEntry entry in job.GetData()) { jobDetail.JobDataMap.Add(entry.Key, entry.Value); }
            return new JobExecutionContext
            {
                JobDetail = jobDetail,
                Trigger = new CronTrigger("trigger", job.CreateGroupName(), "0 0 9 ? * 2") { StartTimeUtc = Start },
                ScheduledFireTimeUtc = scheduled,
                NextFireTimeUtc = next
            };
        }

        [Fact]
        public void Execute_KeepsTheOccurrenceLimitAndTheWeekAndMonthIntervals()
        {
            var limited = new ReportJob(402, 61) { MaxOccurrences = 1 };
            // The same context runs twice, so the second run reads the data map that the first run
            // wrote. The second run is past MaxOccurrences of 1 and records nothing, yet the
            // counter still reaches 2.
            var context = Fired(limited, Start.AddDays(7), Start.AddDays(14));
            limited.Execute(context);
            limited.Execute(context);
            Assert.Single(ReportJob.Runs, r => r.JobName == limited.Name);
            Assert.Equal(2, context.JobDetail.JobDataMap.GetInt("Occurrences"));

            // Every third week: week 1 is skipped; week 3 runs, told the next fire time of week 6 at
            // the scheduled time of day.
            var everyThirdWeek = new ReportJob(403, 62) { EveryWeek = 3 };
            // Day 7 is week 1, which is not a multiple of 3, so nothing is recorded; day 21 is
            // week 3, so that run goes ahead.
            everyThirdWeek.Execute(Fired(everyThirdWeek, Start.AddDays(7), Start.AddDays(14)));
            everyThirdWeek.Execute(Fired(everyThirdWeek, Start.AddDays(21), Start.AddDays(28).AddMinutes(5)));
            var run = Assert.Single(ReportJob.Runs, r => r.JobName == everyThirdWeek.Name);
            // 42 days is day 21 plus three weeks; the trigger's own next fire time, day 28 plus
            // five minutes, is not the time reported.
            Assert.Equal(Start.AddDays(42), run.NextFireTimeUtc);

            // Every fifth month, which the trigger fires monthly: month 1 is skipped; month 5 runs,
            // told month 10.
            var everyFifthMonth = new ReportJob(405, 64) { EveryMonth = 5 };
            everyFifthMonth.Execute(Fired(everyFifthMonth, Start.AddMonths(1), Start.AddMonths(2)));
            everyFifthMonth.Execute(Fired(everyFifthMonth, Start.AddMonths(5), Start.AddMonths(6)));
            Assert.Equal(Start.AddMonths(10), Assert.Single(ReportJob.Runs, r => r.JobName == everyFifthMonth.Name).NextFireTimeUtc);
        }

        [Fact]
        public void Execute_KeepsAnErrorOfTheJobFromTheScheduler()
        {
            var failing = new ReportJob(404, 63) { Throws = true };
            // Record.Exception returns null only if Execute lets no exception out, and the failed
            // run is still recorded once.
            Assert.Null(Record.Exception(() => failing.Execute(Fired(failing, Start.AddDays(7), Start.AddDays(14)))));
            Assert.Single(ReportJob.Runs, r => r.JobName == failing.Name);
        }

        [Fact]
        public void FromData_RestoresWhatGetDataGives()
        {
            var job = new ReportJob(401, 51) { CreatorId = 400, MaxOccurrences = 5, EveryWeek = 2, EveryMonth = 3 };
            var copy = Job.FromData<ReportJob>(job.GetData());
            Assert.Equal((401L, 400L, 51L), (copy.UserId, copy.CreatorId, copy.EntityId));
            Assert.Equal((5, 2, 3), (copy.MaxOccurrences, copy.EveryWeek, copy.EveryMonth));
            // Null data gives a null job rather than an exception.
            Assert.Null(Job.FromData<ReportJob>(null));
        }

        [Fact]
        public void LoadData_FallsBackForTheCreatorAndRejectsAMissingOrMalformedUser()
        {
            IDictionary data = new ReportJob(401, 51).GetData();
            data.Remove("CreatorID");
            // Without CreatorID, the creator falls back to the user id, 401.
            Assert.Equal(401, Job.FromData<ReportJob>(data).CreatorId);

            data["UserID"] = "user";
            // Assert.Throws matches the exact type, so a non-numeric UserID must raise a plain
            // Exception and a missing one a KeyNotFoundException.
            Assert.Throws<Exception>(() => Job.FromData<ReportJob>(data));
            data.Remove("UserID");
            Assert.Throws<KeyNotFoundException>(() => Job.FromData<ReportJob>(data));
        }
    }
}
