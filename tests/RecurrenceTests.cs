/*
 * Tests the recurrence model from both sides. Jobs and weekly or monthly recurrences are converted
 * to their C-prefixed transfer forms and back, and recurrences are turned into cron expressions
 * and parsed again. The tests also cover the IsValid limits and DateUtility's interval and
 * week-number arithmetic. The tests share only the fixed March date and two private subclasses
 * that drive the failure paths.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.Serialization;
using SelraNia.Common.JobScheduler;
using SelraNia.Shared.JobScheduler.Recurrences;
using SelraNia.Shared.JobScheduler.Utilities;
using Xunit;

namespace SelraNia.Shared.JobScheduler.Tests
{
    public class RecurrenceTests
    {
        /// <summary>
        /// 1 March 2027, a fixed start so the expected cron month fields and the interval checks
        /// come out the same on every run.
        /// </summary>
        static readonly DateTime March = new DateTime(2027, 3, 1);

        /// <summary>
        /// Neither weekly nor monthly.
        /// </summary>
        class OneTimeRecurrence : Recurrence
        {
        }

        /// <summary>
        /// Returning no blank transfer object makes CreateCJob throw.
        /// </summary>
        class NoCJobReportJob : ReportJob
        {
            protected override CJob CreateBlankCJob()
            {
                return null;
            }
        }

        [Fact]
        public void TransferForms_CarryTheJobAndItsRecurrence()
        {
            var job = new ReportJob(601, 71) { Title = "Sales", MaxOccurrences = 2, Enabled = true };
            var weekly = new WeeklyRecurrence { Weekdays = { DayOfWeek.Monday }, StartTime = new TimeSpan(8, 15, 0), RepeatEvery = 2 };
            var monthly = new MonthlyRecurrence { DayNumber = 3, Weekday = DayOfWeek.Friday };
            // ConvertList is expected to keep input order: entry 0 holds the weekly pair and entry
            // 1 the monthly one, as the indexes below assume.
            var converted = ScheduledJob.ConvertList(new List<ScheduledJob>
            {
                new ScheduledJob { Job = job, Recurrence = weekly },
                new ScheduledJob { Job = job, Recurrence = monthly }
            });

            var cJob = Assert.IsType<ReportCJob>(converted[0].CJob);
            Assert.Equal(("Sales", 601L, 71L, 2, true), (cJob.Title, cJob.UserId, cJob.EntityId, cJob.MaxOccurrences, cJob.Enabled));
            var cWeekly = Assert.IsType<CWeeklyRecurrence>(converted[0].CRecurrence);
            Assert.Equal((new TimeSpan(8, 15, 0), 2), (cWeekly.StartTime, cWeekly.RepeatEvery));
            Assert.Equal(new[] { DayOfWeek.Monday }, cWeekly.Weekdays);
            var cMonthly = Assert.IsType<CMonthlyRecurrence>(converted[1].CRecurrence);
            Assert.Equal((3, DayOfWeek.Friday), (cMonthly.DayNumber, cMonthly.Weekday));

            // weekly never sets Enabled, so this checks that its true default survives
            // DataContractSerializer, which builds objects without running their constructors.
            var serializer = new DataContractSerializer(typeof(WeeklyRecurrence));
            var stream = new MemoryStream();
            serializer.WriteObject(stream, weekly);
            stream.Position = 0;
            Assert.True(((WeeklyRecurrence)serializer.ReadObject(stream)).Enabled);

            var back = Assert.IsType<MonthlyRecurrence>(Recurrence.CreateFrom(cMonthly));
            Assert.Equal((3, DayOfWeek.Friday), (back.DayNumber, back.Weekday));
            var jobBack = new ReportJob();
            jobBack.CopyPropertiesFrom(cJob);
            Assert.Equal(("Sales", 601L, 2), (jobBack.Title, jobBack.UserId, jobBack.MaxOccurrences));
        }

        [Fact]
        public void Conversions_RejectOneTimeRecurrencesAndAMissingCJob()
        {
            Assert.Throws<NotImplementedException>(() => Recurrence.CreateFrom(new OneTimeRecurrence()));
            Assert.Throws<NotImplementedException>(() => new OneTimeRecurrence().ToCRecurrence());
            // xUnit's Assert.Throws matches the exact type, so this passes only while CreateCJob
            // throws a plain Exception, not a subclass.
            Assert.Throws<Exception>(() => new NoCJobReportJob().CreateCJob());
        }

        [Fact]
        public void CronUtility_TurnsAWeeklyRecurrenceIntoCronAndBack()
        {
            string expression = CronUtility.CreateExpression(new WeeklyRecurrence { Weekdays = { DayOfWeek.Monday, DayOfWeek.Wednesday }, StartTime = new TimeSpan(9, 30, 0) });
            // Six fields: second 0, minute 30, hour 9, day of month left as ?, any month, then
            // weekdays counted from Sunday as 1, so Monday is 2 and Wednesday 4.
            Assert.Equal("0 30 9 ? * 2,4", expression);

            var weekly = Assert.IsType<WeeklyRecurrence>(CronUtility.CreateRecurrence(expression));
            Assert.Equal(new[] { DayOfWeek.Monday, DayOfWeek.Wednesday }, weekly.Weekdays);
            Assert.Equal(new TimeSpan(9, 30, 0), weekly.StartTime);
        }

        /// <summary>
        /// Day 15 every 3 months from March gives 15 and 3/3. The third Monday gives ? and 2#3.
        /// DayNumber -1 with Friday gives 6L, the last Friday.
        /// </summary>
        [Theory]
        [InlineData(15, null, 3, "0 0 6 15 3/3 ?")]
        [InlineData(3, DayOfWeek.Monday, 1, "0 0 6 ? 1/1 2#3")]
        [InlineData(-1, DayOfWeek.Friday, 2, "0 0 6 ? 1/2 6L")]
        public void CronUtility_TurnsMonthlyRecurrencesIntoCronAndBack(int dayNumber, DayOfWeek? weekday, int repeatEvery, string expected)
        {
            var monthly = new MonthlyRecurrence { DayNumber = dayNumber, Weekday = weekday, RepeatEvery = repeatEvery, StartDate = March, StartTime = new TimeSpan(6, 0, 0) };
            string expression = CronUtility.CreateExpression(monthly);
            Assert.Equal(expected, expression);

            // The round trip must restore -1 and a null Weekday exactly.
            var back = Assert.IsType<MonthlyRecurrence>(CronUtility.CreateRecurrence(expression));
            Assert.Equal((dayNumber, weekday, repeatEvery), (back.DayNumber, back.Weekday, back.RepeatEvery));
            Assert.Equal(new TimeSpan(6, 0, 0), back.StartTime);
        }

        [Fact]
        public void CronUtility_ReducesLongMonthIntervalsAndRejectsBadInput()
        {
            // Steps of 12 months or more are expected to shrink: 14 months from March gives 1/2,
            // and 24 months gives 3/12.
            Assert.Equal("0 0 6 15 1/2 ?", CronUtility.CreateExpression(new MonthlyRecurrence { DayNumber = 15, RepeatEvery = 14, StartDate = March, StartTime = new TimeSpan(6, 0, 0) }));
            Assert.Equal("0 0 6 15 3/12 ?", CronUtility.CreateExpression(new MonthlyRecurrence { DayNumber = 15, RepeatEvery = 24, StartDate = March, StartTime = new TimeSpan(6, 0, 0) }));
            // Five fields instead of six is rejected, and so is a weekly recurrence with no
            // weekdays. Both must throw exactly Exception.
            Assert.Throws<Exception>(() => CronUtility.CreateRecurrence("0 0 6 * *"));
            Assert.Throws<Exception>(() => CronUtility.CreateExpression(new WeeklyRecurrence()));
        }

        [Fact]
        public void IsValid_AcceptsOneWayToEnd()
        {
            // With no EndDate a recurrence is open-ended. The cases below accept an EndDate
            // strictly after StartDate or an occurrence count, but not both.
            Assert.True(new WeeklyRecurrence { Weekdays = { DayOfWeek.Monday } }.HasNoEndDate());
            Assert.True(new WeeklyRecurrence { Weekdays = { DayOfWeek.Monday } }.IsValid());
            Assert.True(new WeeklyRecurrence { Weekdays = { DayOfWeek.Monday }, StartDate = March, EndDate = March.AddDays(1) }.IsValid());
            Assert.False(new WeeklyRecurrence { Weekdays = { DayOfWeek.Monday }, StartDate = March, EndDate = March }.IsValid());
            Assert.True(new WeeklyRecurrence { Weekdays = { DayOfWeek.Monday }, Occurrences = 2 }.IsValid());
            Assert.False(new WeeklyRecurrence { Weekdays = { DayOfWeek.Monday }, Occurrences = 2, EndDate = March.AddDays(1) }.IsValid());
        }

        [Fact]
        public void IsValid_KeepsTheWeeklyAndMonthlyLimits()
        {
            // Weekly needs at least one weekday. A monthly DayNumber may reach 31 alone, but only
            // 4 when it names a weekday.
            Assert.False(new WeeklyRecurrence().IsValid());
            Assert.True(new MonthlyRecurrence { DayNumber = 31 }.IsValid());
            Assert.False(new MonthlyRecurrence { DayNumber = 32 }.IsValid());
            Assert.True(new MonthlyRecurrence { DayNumber = 4, Weekday = DayOfWeek.Monday }.IsValid());
            Assert.False(new MonthlyRecurrence { DayNumber = 5, Weekday = DayOfWeek.Monday }.IsValid());
        }

        [Fact]
        public void DateUtility_FindsScheduledWeeksMonthsAndWeekNumbers()
        {
            // In 2-week steps from March, day 14 falls in a scheduled week and day 7 does not. In
            // 3-month steps, June is scheduled and May is not.
            Assert.True(DateUtility.IsScheduledWeek(March.AddDays(14), March, 2));
            Assert.False(DateUtility.IsScheduledWeek(March.AddDays(7), March, 2));
            Assert.True(DateUtility.IsScheduledMonth(March.AddMonths(3), March, 3));
            Assert.False(DateUtility.IsScheduledMonth(March.AddMonths(2), March, 3));

            // The invariant culture is set and the old one restored in finally, so the result
            // ignores machine settings and later code on this thread keeps its culture.
            CultureInfo culture = CultureInfo.CurrentCulture;
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
            // 1 January 2026 is a Thursday, so week 1 runs Sunday 28 December to Saturday 3
            // January, and Sunday 4 January opens week 2.
            try
            {
                // Weeks start on Sunday and the first week holds 1 January.
                Assert.Equal(2, DateUtility.GetWeekNumber(new DateTime(2026, 1, 4)));
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }
        }

        [Fact]
        public void DateUtility_RejectsEventsBeforeTheStartAndZeroIntervals()
        {
            // An event before the start throws for both weeks and months. A zero interval throws
            // too, naming everyWeek or everyMonth.
            Assert.Throws<ArgumentException>(() => DateUtility.IsScheduledWeek(March.AddDays(-1), March, 2));
            Assert.Throws<ArgumentException>(() => DateUtility.IsScheduledMonth(March.AddDays(-1), March, 2));
            Assert.Equal("everyWeek", Assert.Throws<ArgumentException>(() => DateUtility.IsScheduledWeek(March, March, 0)).ParamName);
            Assert.Equal("everyMonth", Assert.Throws<ArgumentException>(() => DateUtility.IsScheduledMonth(March, March, 0)).ParamName);
        }
    }
}
