// Working replacement for the work-calendar library: a calendar's weekdays and off days with their
// work periods.
namespace Talneren.Calendar.Core
{
	using System;
	using System.Collections.Generic;

	public enum TypeOfDay
	{
		Working = 0,
		Rest = 1
	}

	public interface ICalendar
	{
		/// <summary>
		/// The seven weekdays.
		/// </summary>
		IList<IDayInCalendar> Days { get; }

		IList<OffDay> OffDays { get; }
	}

	public interface IDayInCalendar
	{
		DayOfWeek DayOfWeek { get; }

		TypeOfDay Type { get; }

		IList<WorkPeriod> WorkPeriods { get; }
	}

	public class Calendar : ICalendar
	{
		public IList<IDayInCalendar> Days { get; } = new List<IDayInCalendar>();

		public IList<OffDay> OffDays { get; } = new List<OffDay>();
	}

	public class DayInCalendar : IDayInCalendar
	{
		public DayOfWeek DayOfWeek { get; set; }

		public TypeOfDay Type { get; set; }

		public IList<WorkPeriod> WorkPeriods { get; set; } = new List<WorkPeriod>();
	}

	/// <summary>
	/// A date that differs from its weekday; WorkPeriods is null when it has none.
	/// </summary>
	public class OffDay
	{
		public DateTime Date { get; set; }

		public TypeOfDay Type { get; set; }

		public IList<WorkPeriod> WorkPeriods { get; set; }
	}

	public class WorkPeriod
	{
		public TimeSpan Start { get; set; }

		public TimeSpan End { get; set; }
	}
}
