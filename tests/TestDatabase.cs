/*
 * Builds a throwaway SQLite database file from Schema.sql for each test and gives tests typed
 * inserts for contacts, documents, organisation units, settings and calendars. It also plays the
 * host's part where the UI would save a route or complete a task. Each UserConnection from Connect
 * opens the same file by path, so rows written through the raw connection and rows written by the
 * package code see each other. The static helpers build a minimal four-block route that tests then
 * change. Dispose must run last: it closes every handed-out connection, clears the pools and
 * deletes the file.
 */
namespace Talneren.Approval.Bpm.Tests
{
	using System;
	using System.Collections.Generic;
	using System.Globalization;
	using System.IO;
	using System.Linq;
	using BPMSoft.Core;
	using BPMSoft.Core.Entities;
	using Microsoft.Data.Sqlite;
	using Newtonsoft.Json;
	using Talneren.Approval.Bpm.Workflow;
	using Constants = Talneren.Approval.Bpm.Constants;

	/// <summary>
	/// A database made from the package's schema in a file of its own, with helpers that fill it
	/// and do the host's part.
	/// </summary>
	public sealed class TestDatabase : IDisposable
	{
		public static readonly string NotStartedStep = Constants.ApprovalStatus.NotStarted.ToString();
		public static readonly string ApprovalType = Constants.ElementType.Approval.ToString();

		/// <summary>
		/// A fresh GUID in the name gives each instance its own file, so tests running side by side
		/// never share rows.
		/// </summary>
		readonly string _file = Path.Combine(Path.GetTempPath(), "approval-" + Guid.NewGuid() + ".db");
		/// <summary>
		/// Every connection handed out is kept here so Dispose can close it before the file is
		/// deleted.
		/// </summary>
		readonly List<UserConnection> _connections = new List<UserConnection>();
		readonly SqliteConnection _connection;

		public TestDatabase()
		{
			_connection = new SqliteConnection("Data Source=" + _file);
			_connection.Open();
			// Schema.sql is read from the build output folder, so the constructor throws if that
			// file was not copied there.
			Execute(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Schema.sql")));
		}

		public UserConnection Connect(Guid contactId, string culture = "en-US")
		{
			var userConnection = new UserConnection(_file, contactId, new CultureInfo(culture));
			_connections.Add(userConnection);
			return userConnection;
		}

		public void Execute(string sql, params object[] values)
		{
			using (var command = Command(sql, values)) {
				command.ExecuteNonQuery();
			}
		}

		/// <summary>
		/// Returns the first row's first column, or default(T) when no row matched (Guid.Empty for
		/// a Guid, 0 for an int).
		/// </summary>
		public T Scalar<T>(string sql, params object[] values) => Column<T>(sql, values).FirstOrDefault();

		public List<T> Column<T>(string sql, params object[] values)
		{
			var result = new List<T>();
			using (var command = Command(sql, values))
			using (var reader = command.ExecuteReader()) {
				while (reader.Read()) {
					// A SQL NULL becomes default(T). Guids are read with GetGuid because
					// Convert.ChangeType cannot turn stored text into a Guid. Other values are
					// converted, e.g. an INTEGER 16 read as Int64 becomes int 16.
					result.Add(reader.IsDBNull(0) ? default : typeof(T) == typeof(Guid)
						? (T)(object)reader.GetGuid(0) : (T)Convert.ChangeType(reader.GetValue(0), typeof(T)));
				}
			}
			return result;
		}

		SqliteCommand Command(string sql, object[] values)
		{
			var command = _connection.CreateCommand();
			command.CommandText = sql;
			for (int i = 0; i < values.Length; i++) {
				// Parameters bind by position as @p0, @p1 and so on. Guids are written as text and
				// bools as 1/0, matching how Column reads them back, and a null becomes DBNull.
				object value = values[i] is Guid id ? id.ToString() : values[i] is bool flag ? (flag ? 1 : 0) : values[i];
				command.Parameters.AddWithValue("@p" + i, value ?? DBNull.Value);
			}
			return command;
		}

		public Guid AddContact(string name, Guid? calendarId = null)
		{
			var id = Guid.NewGuid();
			Execute("INSERT INTO Contact (Id, Name, CalendarId) VALUES (@p0, @p1, @p2)", id, name, calendarId);
			return id;
		}

		public Guid AddDocument(Guid ownerId, string number = "D-1")
		{
			var id = Guid.NewGuid();
			Execute("INSERT INTO Document (Id, Number, OwnerId, StateId) VALUES (@p0, @p1, @p2, @p3)",
				id, number, ownerId, Constants.DocumentState.Draft);
			return id;
		}

		/// <summary>
		/// A unit of the organisation (a user when it has a contact).
		/// </summary>
		public Guid AddUnit(string name, SysAdminUnitType type, Guid? parentId = null, Guid? contactId = null)
		{
			var id = Guid.NewGuid();
			Execute("INSERT INTO SysAdminUnit (Id, Name, SysAdminUnitTypeValue, ParentRoleId, ContactId) VALUES (@p0, @p1, @p2, @p3, @p4)",
				id, name, (int)type, parentId, contactId);
			return id;
		}

		public void AddToRole(Guid userId, Guid roleId) =>
			Execute("INSERT INTO SysUserInRole (SysUserId, SysRoleId) VALUES (@p0, @p1)", userId, roleId);

		/// <summary>
		/// Writes the setting as "1"/"0" text. An unknown code simply updates no row.
		/// </summary>
		public void SetSetting(string code, bool value) =>
			Execute("UPDATE SysSettings SET Value = @p1 WHERE Code = @p0", code, value ? "1" : "0");

		/// <summary>
		/// A calendar whose working weekdays have the given periods, the others none.
		/// </summary>
		public Guid AddCalendar(DayOfWeek[] workingDays, params (string Start, string End)[] periods)
		{
			var calendarId = Guid.NewGuid();
			Execute("INSERT INTO Calendar (Id, Name) VALUES (@p0, 'Work')", calendarId);
			// Every weekday gets a CalendarDay row, with Type 0 for working and 1 for non-working.
			// Only working days receive the periods, e.g. Monday to Friday with ("09:00","18:00")
			// gives five period rows and two days with none.
			foreach (DayOfWeek day in Enum.GetValues(typeof(DayOfWeek))) {
				var dayId = Guid.NewGuid();
				bool isWorking = workingDays.Contains(day);
				Execute("INSERT INTO CalendarDay (Id, CalendarId, DayOfWeek, Type) VALUES (@p0, @p1, @p2, @p3)",
					dayId, calendarId, (int)day, isWorking ? 0 : 1);
				foreach (var period in isWorking ? periods : new (string Start, string End)[0]) {
					Execute("INSERT INTO CalendarWorkPeriod (CalendarDayId, Start, End) VALUES (@p0, @p1, @p2)", dayId, period.Start, period.End);
				}
			}
			return calendarId;
		}

		/// <summary>
		/// Adds a date exception to a calendar. Type follows the same 0/1 rule, the date is stored
		/// as yyyy-MM-dd, and the periods hang on the off day rather than on a weekday.
		/// </summary>
		public void AddOffDay(Guid calendarId, DateTime date, bool isWorking, params (string Start, string End)[] periods)
		{
			var offDayId = Guid.NewGuid();
			Execute("INSERT INTO CalendarOffDay (Id, CalendarId, Date, Type) VALUES (@p0, @p1, @p2, @p3)",
				offDayId, calendarId, date.ToString("yyyy-MM-dd"), isWorking ? 0 : 1);
			foreach (var period in periods) {
				Execute("INSERT INTO CalendarWorkPeriod (CalendarOffDayId, Start, End) VALUES (@p0, @p1, @p2)", offDayId, period.Start, period.End);
			}
		}

		/// <summary>
		/// A route step given to a contact (Contact), a group (SysAdminUnit) or a role (SmrRole).
		/// </summary>
		public static Element Step(string id, Guid memberId, int index, string type = "Contact", int duration = 8) =>
			new Element {
				Id = id, Name = id, MemberId = memberId.ToString(), Type = type, Duration = duration, Index = index,
				ApprovalType = ApprovalType, Status = NotStartedStep
			};

		/// <summary>
		/// Start, one task block with the steps, and a positive and a negative stop block.
		/// </summary>
		public static Workflow Route(params Element[] steps) => new Workflow {
			Blocks = new List<Block> {
				new Block { Id = "start-block", Name = "Start", Type = "start", Enabled = true },
				new Block { Id = "task", Name = "Task", Type = "task", Enabled = true, Parameters = new Parameters { Elements = steps.ToList() } },
				new Block { Id = "approved", Name = "Approved", Type = "stop", Enabled = true, Result = "positive" },
				new Block { Id = "rejected", Name = "Rejected", Type = "stop", Enabled = true, Result = "negative" }
			},
			Connections = new List<Connection> {
				new Connection { Id = "c1", From = "start-block", To = "task", Type = "neutral", Enabled = true },
				new Connection { Id = "c2", From = "task", To = "approved", Type = "positive", Enabled = true },
				new Connection { Id = "c3", From = "task", To = "rejected", Type = "negative", Enabled = true }
			}
		};

		/// <summary>
		/// The route editor's save.
		/// </summary>
		public static void SaveRoute(UserConnection userConnection, Guid documentId, Workflow workflow)
		{
			// The same JSON first goes through ProceedChanges, which applies it to the route, and
			// is then stored whole by SaveWorkflowByString, in that order.
			string json = JsonConvert.SerializeObject(workflow);
			var utils = new WorkflowUtils(userConnection, documentId);
			utils.ProceedChanges(json);
			utils.SaveWorkflowByString(json);
		}

		/// <summary>
		/// The task card's save: completed with a result and a comment.
		/// </summary>
		public static void Complete(UserConnection userConnection, Guid activityId, Guid resultId, string comment = "")
		{
			// The activity is loaded and set to Completed with its result and comment. CheckOwner
			// runs before the save, and ApproveOnActivitySaved runs after it, so it works on the
			// stored row.
			Entity activity = new EntitySchemaQuery(userConnection.EntitySchemaManager, "Activity").GetEntity(userConnection, activityId);
			activity.SetColumnValue("StatusId", Constants.ActivityStatus.Completed);
			activity.SetColumnValue("ResultId", resultId);
			activity.SetColumnValue("DetailedResult", comment);
			ApprovalUtils.CheckOwner(activity);
			activity.Save(false, true);
			ApprovalUtils.ApproveOnActivitySaved(activity);
		}

		/// <summary>
		/// The open (not started) task of a contact on a document.
		/// </summary>
		public Guid OpenTask(Guid documentId, Guid ownerId) =>
			Scalar<Guid>("SELECT Id FROM Activity WHERE DocumentId = @p0 AND OwnerId = @p1 AND StatusId = @p2",
				documentId, ownerId, Constants.ActivityStatus.NotStarted);

		/// <summary>
		/// Returns Guid.Empty when no document has that id.
		/// </summary>
		public Guid DocumentState(Guid documentId) => Scalar<Guid>("SELECT StateId FROM Document WHERE Id = @p0", documentId);

		public void Dispose()
		{
			foreach (var userConnection in _connections) {
				userConnection.Dispose();
			}
			_connection.Dispose();
			// Pooled connections can keep the file open; clearing the pools lets File.Delete
			// remove it.
			SqliteConnection.ClearAllPools();
			File.Delete(_file);
		}
	}
}
