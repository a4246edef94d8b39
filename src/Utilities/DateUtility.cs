/*
 * Tests whether an event date falls in a week or month that is a whole number of intervals after a
 * start date, and gives the current culture's week-of-year number. The two interval tests reject
 * event dates earlier than the start and intervals that aren't positive, and treat an interval of
 * 1 as always matching.
 */
using System;
using System.Globalization;

namespace SelraNia.Shared.JobScheduler.Utilities
{
	public class DateUtility
	{
		public static bool IsScheduledWeek(DateTime eventDate, DateTime startDate, int everyWeek)
		{
			if (eventDate < startDate)
			{
				throw new ArgumentException("Event date can't be less than start date.");
			}
			if (everyWeek <= 0)
			{
				throw new ArgumentException("Argument should be greater than zero.", "everyWeek");
			}
			if (everyWeek == 1)
			{
				return true;// return result if all weeks have to be scheduled
			}

			var dateDifference = eventDate.Subtract(startDate);
			if (dateDifference.TotalDays == 0)
			{
				return true;// return result if a start day is an event day
			}

			// Whole days are truncated to whole weeks counted from the start time. With an
			// interval of 2, 15 days gives 2 weeks and matches, while 10 days gives 1 week and
			// doesn't.
			var weekDifference = (int)dateDifference.TotalDays / 7;
			return weekDifference == everyWeek || weekDifference % everyWeek == 0;
		}

		public static bool IsScheduledMonth(DateTime eventDate, DateTime startDate, int everyMonth)
		{
			if (eventDate < startDate)
			{
				throw new ArgumentException("Event date can't be less than start date.");
			}
			if (everyMonth <= 0)
			{
				throw new ArgumentException("Argument should be greater than zero.", "everyMonth");
			}
			if (everyMonth == 1)
			{
				return true;// return result if all months have to be scheduled
			}

			// Counts calendar months and ignores the day of the month. For example, a start in
			// November and an event in January of the next year give 1-11+12 = 2, which matches an
			// interval of 2.
			var monthDifference = (eventDate.Month - startDate.Month + 12 * (eventDate.Year - startDate.Year));

			return monthDifference % everyMonth == 0;
		}

	    /// <summary>
	    /// The result follows the current culture's week rule and first day of the week, so the
	    /// same date can number differently under other cultures.
	    /// </summary>
	    public static int GetWeekNumber(DateTime date)
	    {
		    DateTimeFormatInfo currentCulture = DateTimeFormatInfo.CurrentInfo;
			return currentCulture.Calendar.GetWeekOfYear(date, currentCulture.CalendarWeekRule, currentCulture.FirstDayOfWeek);
	    }
	}
}
