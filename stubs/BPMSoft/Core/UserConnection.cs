// Stand-in for the host platform: a user's connection to the application's SQLite database.
namespace BPMSoft.Core
{
	using System;
	using System.Globalization;
	using BPMSoft.Core.DB;
	using BPMSoft.Core.Entities;
	using Microsoft.Data.Sqlite;

	/// <summary>
	/// The acting user's connection: the database, the current user and the host's services.
	/// </summary>
	public class UserConnection : IDisposable
	{
		internal SqliteConnection Connection { get; }

		/// <summary>
		/// Opens the database file for the acting contact.
		/// </summary>
		public UserConnection(string databaseFile, Guid contactId, CultureInfo culture = null)
			: this(new SqliteConnection("Data Source=" + databaseFile), contactId, culture)
		{
			Connection.Open();
			AppConnection = new AppConnection(new UserConnection(Connection, Guid.Empty, CurrentUser.Culture));
		}

		private UserConnection(SqliteConnection connection, Guid contactId, CultureInfo culture)
		{
			Connection = connection;
			CurrentUser = new SysUserInfo { ContactId = contactId, Culture = culture ?? CultureInfo.CurrentCulture };
			EntitySchemaManager = new EntitySchemaManager(this);
			DBEngine = new DBEngine();
			ProcessEngine = new ProcessEngine();
		}

		public SysUserInfo CurrentUser { get; }

		public AppConnection AppConnection { get; private set; }

		public EntitySchemaManager EntitySchemaManager { get; }

		public DBEngine DBEngine { get; }

		public IProcessEngine ProcessEngine { get; }

		public DBExecutor EnsureDBConnection() => new DBExecutor(Connection);

		public void Dispose() => Connection.Dispose();
	}

	/// <summary>
	/// The application: it holds the system user's connection.
	/// </summary>
	public class AppConnection
	{
		public AppConnection(UserConnection systemUserConnection) => SystemUserConnection = systemUserConnection;

		public UserConnection SystemUserConnection { get; }
	}

	/// <summary>
	/// A unit of the organisation; users are units too.
	/// </summary>
	public class SysAdminUnit
	{
		public Guid ContactId { get; set; }
	}

	/// <summary>
	/// The current user.
	/// </summary>
	public class SysUserInfo : SysAdminUnit
	{
		public CultureInfo Culture { get; set; }

		public TimeSpan GetTimeZoneOffset() => TimeZoneInfo.Local.GetUtcOffset(DateTime.Now);

		public DateTime GetCurrentDateTime() => DateTime.Now;
	}

	public enum SysAdminUnitType
	{
		Organisation = 0,
		Department = 1,
		Manager = 2,
		Team = 3,
		User = 4
	}

	/// <summary>
	/// An open database connection handed to readers; disposing it leaves the connection open.
	/// </summary>
	public class DBExecutor : IDisposable
	{
		internal DBExecutor(SqliteConnection connection) => Connection = connection;

		internal SqliteConnection Connection { get; }

		public void Dispose()
		{
		}
	}
}
