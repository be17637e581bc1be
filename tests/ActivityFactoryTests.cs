/*
 * Tests ActivityFactory's time arithmetic for a document owned by one contact: start times,
 * elapsed versus working hours, and a day split into intervals. Calendars are written to the test
 * database per test, so results depend on weekday patterns and the IsUseAbsenceHours setting, not
 * on fixed dates. NextFriday anchors the weekend cases to a future Friday.
 */
namespace Talneren.Approval.Bpm.Tests
{
	using System;
	using System.Linq;
	using BPMSoft.Core;
	using Talneren.Calendar.Core;

	/// <summary>
	/// Start and due times worked out from calendars stored in the package's database, built around
	/// the moment the test runs.
	/// </summary>
	public sealed class ActivityFactoryTests : IDisposable
	{
		static readonly DayOfWeek[] Weekdays = { DayOfWeek.Monday, DayOfWeek.Tuesday, DayOfWeek.Wednesday, DayOfWeek.Thursday, DayOfWeek.Friday };

		readonly TestDatabase _db = new TestDatabase();
		readonly ActivityFactory _factory;

		public ActivityFactoryTests()
		{
			var anna = _db.AddContact("Anna");
			UserConnection userConnection = _db.Connect(anna);
			_factory = new ActivityFactory(new Document(userConnection, _db.AddDocument(anna)), userConnection);
		}

		public void Dispose() => _db.Dispose();

		/// <summary>
		/// Starts from tomorrow, so on a Friday it returns the next week's Friday, at midnight.
		/// </summary>
		static DateTime NextFriday()
		{
			DateTime date = DateTime.Now.Date.AddDays(1);
			while (date.DayOfWeek != DayOfWeek.Friday) {
				date = date.AddDays(1);
			}
			return date;
		}

		[Fact]
		public void StartTimeIsNowInWorkingTimeElseTheNextWorkingStart()
		{
			// The one-minute tolerance absorbs the time between the call and the check.
			static void AssertNow(DateTime time) => Assert.True((DateTime.Now - time).Duration() < TimeSpan.FromMinutes(1));
			var allDays = Enum.GetValues<DayOfWeek>();
			AssertNow(_factory.GetStartTime(_db.AddContact("No calendar")));
			_db.SetSetting("IsUseAbsenceHours", true);
			AssertNow(_factory.GetStartTime(_db.AddContact("Always", _db.AddCalendar(allDays, ("00:00", "23:59:59")))));

			var today = DateTime.Now.DayOfWeek;
			// The calendar works 09:00–18:00 every day except today, so tomorrow is the next
			// working day. With IsUseAbsenceHours on, the start is tomorrow 09:00; with it off,
			// tomorrow at midnight.
			var restToday = _db.AddContact("Rests today", _db.AddCalendar(allDays.Where(d => d != today).ToArray(), ("09:00", "18:00")));
			Assert.Equal(DateTime.Now.Date.AddDays(1).AddHours(9), _factory.GetStartTime(restToday));
			_db.SetSetting("IsUseAbsenceHours", false);
			Assert.Equal(DateTime.Now.Date.AddDays(1), _factory.GetStartTime(restToday));
		}

		(double, double) AdditionalTime(Guid contactId, double duration, DateTime start, int days = 0)
		{
			var (elapsed, working) = _factory.GetAdditionalTime(contactId, duration, start, days);
			// Rounding to two places lets the assertions compare exact doubles.
			return (Math.Round(elapsed, 2), Math.Round(working, 2));
		}

		[Fact]
		public void AdditionalTimeRunsOverNightsWeekendsAndOffDays()
		{
			var calendar = _db.AddCalendar(Weekdays, ("09:00", "18:00"));
			var boris = _db.AddContact("Boris", calendar);
			DateTime friday = NextFriday();
			DateTime fridayAfternoon = friday.AddHours(16);

			Assert.Equal((12.0, 12.0), AdditionalTime(_db.AddContact("No calendar"), 12, fridayAfternoon));
			// Before the setting is switched on, whole working days count. Friday 16:00–24:00
			// gives 8 h, the 48 h weekend is skipped and Monday 00:00–02:00 gives 2 h, so 10
			// working hours take 58 elapsed.
			Assert.Equal((58.0, 10.0), AdditionalTime(boris, 10, fridayAfternoon));

			_db.SetSetting("IsUseAbsenceHours", true);
			// With the setting on, only 09:00–18:00 counts. Friday 16–18 gives 2 h and Monday
			// 09–11 the other 2, so elapsed is 8 + 48 + 11 = 67.
			Assert.Equal((67.0, 4.0), AdditionalTime(boris, 4, fridayAfternoon));
			// One day from Friday 10:00 with no hours is expected to run to 18:00, 8 hours.
			Assert.Equal((8.0, 8.0), AdditionalTime(boris, 0, friday.AddHours(10), 1));

			_db.AddOffDay(calendar, friday.AddDays(3), false);
			// The Monday off day pushes the last 2 hours to Tuesday 09–11: 8 + 48 + 24 + 11 = 91.
			Assert.Equal((91.0, 4.0), AdditionalTime(boris, 4, fridayAfternoon));
		}

		[Fact]
		public void AllDayIntervalHasTheWorkPeriodsTheBreakAndTheTimeAround()
		{
			var day = new DayInCalendar {
				DayOfWeek = DayOfWeek.Monday,
				Type = TypeOfDay.Working,
				WorkPeriods = new[] { ("14:00", "18:00"), ("09:00", "13:00") }
					.Select(p => new WorkPeriod { Start = TimeSpan.Parse(p.Item1), End = TimeSpan.Parse(p.Item2) }).ToList()
			};

			// The periods are given afternoon first; the result is sorted, and the gaps around and
			// between them come back as non-working intervals up to 23:59.
			var intervals = _factory.GetAllDayInterval(day).OrderBy(i => i.start)
				.Select(i => (i.start.ToString(@"hh\:mm"), i.end.ToString(@"hh\:mm"), i.isWorkingTime)).ToArray();

			Assert.Equal(new[] {
				("00:00", "09:00", false), ("09:00", "13:00", true), ("13:00", "14:00", false),
				("14:00", "18:00", true), ("18:00", "23:59", false)
			}, intervals);
			day.Type = TypeOfDay.Rest;
			Assert.False(_factory.GetAllDayInterval(day).Single().isWorkingTime);
			// A rest day is a single non-working interval; two days are only checked to fall
			// within 24–47 hours.
			Assert.InRange(_factory.GetHoursByDays(2), 24, 47);
		}
	}
}
