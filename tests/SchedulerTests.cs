using System;
using System.Collections.Generic;
using SelraNia.Shared.JobScheduler.Recurrences;
using Xunit;

namespace SelraNia.Shared.JobScheduler.Tests
{
    public class SchedulerTests
    {
        readonly Scheduler _scheduler = SchedulerFactory.CreateScheduler(null, SchedulerType.RecurrentTask);

        static WeeklyRecurrence Weekly(params DayOfWeek[] days)
        {
            return new WeeklyRecurrence { Weekdays = new List<DayOfWeek>(days), StartTime = new TimeSpan(9, 30, 0) };
        }

        [Fact]
        public void Add_WeeklyJob_ReadsBackWithItsRecurrence()
        {
            var job = new ReportJob(301, 7);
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
    }
}
