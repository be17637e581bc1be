// Working replacement for the work-calendar library: finding work periods in a calendar.
namespace Talneren.Calendar.Core
{
	using System;
	using System.Collections.Generic;
	using System.Linq;

	public class CalendarUtils
	{
		const int DaysAhead = 366;

		readonly ICalendar _calendar;

		public CalendarUtils(ICalendar calendar) => _calendar = calendar;

		/// <summary>
		/// The work period that holds the moment, or else the next one; null when the year ahead
		/// has none.
		/// </summary>
		public WorkingInterval GetWorkPeriod(DateTime moment)
		{
			for (int i = 0; i <= DaysAhead; i++) {
				DateTime date = moment.Date.AddDays(i);
				foreach (var period in GetPeriods(date).OrderBy(p => p.Start)) {
					var interval = new WorkingInterval { StartDate = date + period.Start, EndDate = date + period.End };
					if (moment <= interval.EndDate) {
						return interval;
					}
				}
			}
			return null;
		}

		/// <summary>
		/// An off day's own periods (none for a rest off day), else those of its weekday.
		/// </summary>
		IEnumerable<WorkPeriod> GetPeriods(DateTime date)
		{
			var offDay = _calendar.OffDays?.FirstOrDefault(d => d.Date.Date == date);
			if (offDay != null) {
				return offDay.Type == TypeOfDay.Rest ? Enumerable.Empty<WorkPeriod>() : offDay.WorkPeriods ?? Enumerable.Empty<WorkPeriod>();
			}
			var day = _calendar.Days.First(d => d.DayOfWeek == date.DayOfWeek);
			return day.Type == TypeOfDay.Rest ? Enumerable.Empty<WorkPeriod>() : day.WorkPeriods;
		}
	}

	/// <summary>
	/// A work period on its date.
	/// </summary>
	public class WorkingInterval
	{
		public DateTime StartDate { get; set; }

		public DateTime EndDate { get; set; }

		public bool IsWorkDate(DateTime moment) => moment >= StartDate && moment <= EndDate;
	}
}
