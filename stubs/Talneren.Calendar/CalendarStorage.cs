// Working replacement for the work-calendar library: calendars read from the host's database
// (tables CalendarDay, CalendarOffDay and CalendarWorkPeriod).
namespace Talneren.Calendar.BpmCrm
{
	using System;
	using System.Collections.Generic;
	using System.Globalization;
	using BPMSoft.Common;
	using BPMSoft.Core;
	using BPMSoft.Core.DB;
	using Talneren.Calendar.Core;

	public class CalendarStorage
	{
		readonly UserConnection _userConnection;

		public CalendarStorage(UserConnection userConnection) => _userConnection = userConnection;

		public ICalendar Load(Guid calendarId)
		{
			var calendar = new Core.Calendar();
			var days = new Dictionary<Guid, DayInCalendar>();
			var offDays = new Dictionary<Guid, OffDay>();
			Read(new Select(_userConnection).Column("Id").Column("DayOfWeek").Column("Type").From("CalendarDay")
				.Where("CalendarId").IsEqual(Column.Parameter(calendarId)), reader => {
					var day = new DayInCalendar {
						DayOfWeek = (DayOfWeek)reader.GetColumnValue<int>("DayOfWeek"),
						Type = (TypeOfDay)reader.GetColumnValue<int>("Type")
					};
					days[reader.GetColumnValue<Guid>("Id")] = day;
					calendar.Days.Add(day);
				});
			Read(new Select(_userConnection).Column("Id").Column("Date").Column("Type").From("CalendarOffDay")
				.Where("CalendarId").IsEqual(Column.Parameter(calendarId)), reader => {
					var offDay = new OffDay {
						Date = reader.GetColumnValue<DateTime>("Date").Date,
						Type = (TypeOfDay)reader.GetColumnValue<int>("Type")
					};
					offDays[reader.GetColumnValue<Guid>("Id")] = offDay;
					calendar.OffDays.Add(offDay);
				});
			ReadPeriods("CalendarDay", calendarId, (ownerId, period) => days[ownerId].WorkPeriods.Add(period));
			ReadPeriods("CalendarOffDay", calendarId, (ownerId, period) => {
				var offDay = offDays[ownerId];
				offDay.WorkPeriods = offDay.WorkPeriods ?? new List<WorkPeriod>();
				offDay.WorkPeriods.Add(period);
			});
			return calendar;
		}

		/// <summary>
		/// The work periods of the calendar's rows in the owner table (weekdays or off days).
		/// </summary>
		void ReadPeriods(string ownerTable, Guid calendarId, Action<Guid, WorkPeriod> addPeriod)
		{
			Read(new Select(_userConnection).Column("P", ownerTable + "Id").As("OwnerId")
				.Column("P", "Start").As("Start").Column("P", "End").As("End")
				.From("CalendarWorkPeriod").As("P")
				.InnerJoin(ownerTable).As("O").On("P", ownerTable + "Id").IsEqual("O", "Id")
				.Where("O", "CalendarId").IsEqual(Column.Parameter(calendarId)), reader => addPeriod(
					reader.GetColumnValue<Guid>("OwnerId"),
					new WorkPeriod {
						Start = TimeSpan.Parse(reader.GetColumnValue<string>("Start"), CultureInfo.InvariantCulture),
						End = TimeSpan.Parse(reader.GetColumnValue<string>("End"), CultureInfo.InvariantCulture)
					}));
		}

		void Read(Query select, Action<System.Data.IDataReader> readRow)
		{
			using (var dbExecutor = _userConnection.EnsureDBConnection())
			using (var reader = select.ExecuteReader(dbExecutor)) {
				while (reader.Read()) {
					readRow(reader);
				}
			}
		}
	}
}
