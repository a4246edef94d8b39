/*
 * Converts between Recurrence objects and six-field Quartz cron expressions: seconds, minutes,
 * hours, day of month, month and day of week. CreateExpression writes a weekly recurrence as a
 * list of weekdays, and a monthly one as either a day of the month or an ordinal or last weekday,
 * together with a month start and step. CreateRecurrence parses these shapes back, choosing
 * monthly or weekly from the day-of-week field. Start and end dates, occurrences, the enabled
 * state, the weekly interval and the unreduced monthly interval are not carried in cron; Scheduler
 * restores them from the trigger and the job.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using SelraNia.Common.JobScheduler;

namespace SelraNia.Shared.JobScheduler.Utilities
{
    using Recurrences;

    public class CronUtility
    {
        #region [ Constants ]

        public sealed class Symbols
        {
            public const char All = '*';
            public const char Any = '?';
            public const char One = '1';
            public const char Last = 'L';
            public const char Every = '/';
            public const char Number = '#';
            public const char Separator = ' ';
        }

        /// <summary>
        /// Quartz.Net: 1 means Sunday, System.DayOfWeek: 0 means Sunday.
        /// http://quartznet.sourceforge.net/tutorial/lesson_6.html
        /// </summary>
        public const int WEEKDAY_SHIFT = 1;

        /// <summary>
        /// Positions of the fields once an expression is split on spaces.
        /// </summary>
        public sealed class Indexes
        {
            public const int Seconds = 0;
            public const int Minutes = 1;
            public const int Hours = 2;
            public const int DayOfMonth = 3;
            public const int Month = 4;
            public const int DayOfWeek = 5;
            public const int Year = 6;
        }

        /// <summary>
        /// Six fields and no year. CreateRecurrence also counts this format's fields to check the
        /// length of its input.
        /// </summary>
        const string EXPRESSION_FORMAT = "{0} {1} {2} {3} {4} {5}";

        #endregion

        #region [ Public Methods ]

        /// <summary>
        /// Creates cron expression on the basis of the provided recurrence.
        /// </summary>
        /// <param name="recurrence">Recurrence instance.</param>
        /// <returns>Cron expression which matches the provided recurrence.</returns>
        public static string CreateExpression(Recurrence recurrence)
        {
            if (recurrence == null)
            { throw new ArgumentNullException("recurrence"); }
            if (!recurrence.IsValid())
            { throw new Exception("Recurrence is invalid."); }

            string expression;
            int repeat = recurrence.RepeatEvery;
            // Quartz counts months within one year, so a monthly interval becomes the largest step
            // that divides both it and 12, e.g. every 14 months "/2", every 24 months "/12";
            // Job.Execute skips the months in between.
            if (recurrence.Type == RecurrenceType.Monthly && repeat > 0)
            {
                repeat = (int)BigInteger.GreatestCommonDivisor(repeat, 12);
            }
            // Uses the unreduced value for the test, so a positive interval always gets a "/n"
            // suffix, e.g. "1/2" is every odd month.
            string repeatSymbol = recurrence.RepeatEvery > 0 ? Symbols.Every + repeat.ToString() : string.Empty;

            // OneTime recurrences throw NotSupportedException, and any other unhandled type throws
            // NotImplementedException.
            switch (recurrence.Type)
            {
                case RecurrenceType.Weekly:
                    var weekly = (WeeklyRecurrence)recurrence;
                    // Maps DayOfWeek to Quartz numbering: Monday (1) becomes 2 and Wednesday (3)
                    // becomes 4, so Monday and Wednesday at 08:30 give "0 30 8 ? * 2,4".
                    // RepeatEvery is not written for weekly schedules.
                    List<int> weekdays = weekly.Weekdays.ConvertAll(x => (int)x + WEEKDAY_SHIFT);

                    expression = string.Format(
                        EXPRESSION_FORMAT,
                        0, // Seconds
                        weekly.StartTime.Minutes, // Minutes
                        weekly.StartTime.Hours, // Hours
                        Symbols.Any, // Day of Month
                        Symbols.All, // Every month
                        JoinValues(weekdays));
                    break;
                case RecurrenceType.Monthly:
                    var monthly = (MonthlyRecurrence)recurrence;
                    // Starts at the first month of the year in step with the start month, so the
                    // runs go on past December, e.g. every 2 months from November gives "1/2".
                    string months = (repeat > 0 ? (monthly.StartDate.Month - 1) % repeat + 1 : monthly.StartDate.Month).ToString() + repeatSymbol;

                    // Day-of-month form, e.g. day 15 at 09:00, every 3 months, starting in March:
                    // repeat is 3 and the month field is (3-1)%3+1 = 3, which gives "0 0 9 15 3/3
                    // ?". With RepeatEvery 0 the month field is only the start month, e.g. "3".
                    if (monthly.Weekday == null)
                    {
                        expression = string.Format(
                               EXPRESSION_FORMAT,
                               0, // Seconds
                               monthly.StartTime.Minutes, // Minutes
                               monthly.StartTime.Hours, // Hours
                               monthly.DayNumber, // Day of Month
                               months, // Month
                               Symbols.Any); // Weekday
                    }
                    else
                    {
                        // Weekday form: DayNumber -1 becomes "L", so the last Friday is "6L";
                        // otherwise "#n", so the second Tuesday is "3#2". Every month from June
                        // gives gcd 1 and month field (6-1)%1+1 = 1, which yields "0 0 9 ? 1/1
                        // 3#2".
                        string numberWithSymbol = monthly.DayNumber == -1 ?
                            Symbols.Last.ToString() :
                            Symbols.Number.ToString() + monthly.DayNumber.ToString();

                        expression = string.Format(
                            EXPRESSION_FORMAT,
                            0, // Seconds
                            monthly.StartTime.Minutes, // Minutes
                            monthly.StartTime.Hours, // Hours
                            Symbols.Any, // Day of Month
                            months, // Month
                            ((int)monthly.Weekday.Value + WEEKDAY_SHIFT).ToString() + numberWithSymbol); // Weekday
                    }
                    break;
                case RecurrenceType.OneTime:
                    throw new NotSupportedException();
                default:
                    throw new NotImplementedException();
            }

            return expression;
        }

        /// <summary>
        /// Creates recurrence instance on the basis of the provided cron expression.
        /// </summary>
        /// <param name="expression">Cron expression.</param>
        /// <returns>Recurrence instance which matches the provided cron expression.</returns>
        public static Recurrence CreateRecurrence(string expression)
        {
            // The parameter name in the message is "recurrence" even though the argument is the
            // expression.
            if (string.IsNullOrEmpty(expression))
            { throw new ArgumentException("Argument can't be empty.", "recurrence"); }

            // Splits on single spaces. Any other field count, such as a seven-field expression
            // with a year or a double space, throws.
            string[] items = expression.Split(Symbols.Separator);
            if (items.Length != EXPRESSION_FORMAT.Split(Symbols.Separator).Length)
            { throw new Exception(string.Format("Invalid cron expression '{0}'.", expression)); }

            int repeat;

            // Keeps the part before any '/' or '#': "3#2" gives "3", while "6L" and "2,4" stay as
            // they are. The step value is overwritten later and not used in this method.
            string weekday = ReadValue(items[Indexes.DayOfWeek], new char[] { Symbols.Every, Symbols.Number }, out repeat);

            // Monthly when the day-of-week field is "?" or contains '#' or 'L'; a list such as
            // "2,4" or a "*" is read as weekly.
            if (items[Indexes.DayOfWeek] == Symbols.Any.ToString() ||
                items[Indexes.DayOfWeek].Contains(Symbols.Number.ToString()) ||
                items[Indexes.DayOfWeek].Contains(Symbols.Last.ToString()))
            {
                int months;
                // Only the step is kept: "3/3" gives 3, and a plain "6" gives 0. The starting
                // month is dropped.
                ReadValue(items[Indexes.Month], Symbols.Every, out months);

                var monthly = new MonthlyRecurrence();
                // The day of month is used first, as in "15". Otherwise the ordinal comes after
                // '#', so "3#2" gives 2. Otherwise a trailing 'L' gives -1 and trims "6L" down to
                // "6".
                if (items[Indexes.DayOfMonth] != Symbols.Any.ToString())
                {
                    monthly.DayNumber = Int32.Parse(items[Indexes.DayOfMonth]);
                }
                else if (items[Indexes.DayOfWeek].Contains(Symbols.Number.ToString()))
                {
                    string number = items[Indexes.DayOfWeek].Substring(
                        items[Indexes.DayOfWeek].IndexOf(Symbols.Number) + 1);

                    monthly.DayNumber = Int32.Parse(number);
                }
                else if (items[Indexes.DayOfWeek].EndsWith(Symbols.Last.ToString()))
                {
                    monthly.DayNumber = -1;
                    weekday = weekday.TrimEnd(Symbols.Last);
                }

                // A "?" day-of-week field leaves Weekday null, meaning the day-of-month form; "3"
                // becomes Tuesday.
                if (weekday != Symbols.All.ToString() && weekday != Symbols.Any.ToString())
                {
                    monthly.Weekday = (DayOfWeek)(Int32.Parse(weekday) - WEEKDAY_SHIFT);
                }

                // This is the step already reduced by the gcd. Scheduler overwrites it with the
                // job's EveryMonth when that value is positive.
                monthly.RepeatEvery = months;

                // Only hours and minutes are restored; the seconds field is ignored.
                monthly.StartTime = new TimeSpan(Int32.Parse(items[Indexes.Hours]), Int32.Parse(items[Indexes.Minutes]), 0);

                return monthly;
            }
            else
            {
                var weekly = new WeeklyRecurrence();

                // "*" means every day, so all seven DayOfWeek values are added.
                if (weekday.Equals(Symbols.All.ToString()))
                {
                    weekly.Weekdays.AddRange((DayOfWeek[])Enum.GetValues(typeof(DayOfWeek)));
                }
                else
                {
                    // Only single numbers separated by commas are parsed. A range such as "2-6"
                    // makes Int32.Parse throw a FormatException.
                    foreach (var weekdayNumber in weekday.Split(','))
                    {
                        weekly.Weekdays.Add((DayOfWeek)(Int32.Parse(weekdayNumber) - WEEKDAY_SHIFT));
                    }
                }

                weekly.StartTime = new TimeSpan(Int32.Parse(items[Indexes.Hours]), Int32.Parse(items[Indexes.Minutes]), 0);

                return weekly;
            }
        }

        #endregion

        #region [ Private Methods ]

        static string JoinValues<T>(List<T> list)
        {
            return JoinValues(list.ToArray());
        }

        /// <summary>
        /// An empty array yields "*"; otherwise the values are joined with commas, e.g. [2, 4]
        /// gives "2,4".
        /// </summary>
        static string JoinValues<T>(T[] array)
        {
            return array.Length == 0 ?
                Symbols.All.ToString() :
                string.Join(",", Array.ConvertAll(array, x => x.ToString()));
        }

        /// <summary>
        /// Parses 1/7 for example
        /// </summary>
        static string ReadValue(string text, char symbol, out int every)
        {
            return ReadValue(text, new char[] { symbol }, out every);
        }

        /// <summary>
        /// Splits on any of the given symbols. Exactly two parts set the step from the second, so
        /// "1/7" returns "1" with a step of 7; one part, or more than two, leaves the step at 0.
        /// Null or empty text is returned unchanged, and a non-numeric second part makes
        /// Int32.Parse throw.
        /// </summary>
        static string ReadValue(string text, char[] symbols, out int every)
        {
            every = 0;

            if (string.IsNullOrEmpty(text))
            { return text; }

            var items = text.Split(symbols);
            if (items.Length == 2)
            {
                every = Int32.Parse(items[1]);
            }

            return items[0];
        }

        #endregion
    }
}
