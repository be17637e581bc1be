// Stand-in for the host platform's system settings, read from the SysSettings table.
namespace BPMSoft.Core.Configuration
{
	using System;
	using BPMSoft.Core.DB;

	public static class SysSettings
	{
		/// <summary>
		/// The value of a setting in its type (Boolean, Integer, Guid, else text); null when there
		/// is no such setting.
		/// </summary>
		public static object GetValue(UserConnection userConnection, string code)
		{
			var select = new Select(userConnection)
				.Column("ValueTypeName")
				.Column("Value")
				.From("SysSettings")
				.Where("Code").IsEqual(Column.Parameter(code));
			using (var dbExecutor = userConnection.EnsureDBConnection())
			using (var reader = select.ExecuteReader(dbExecutor)) {
				if (!reader.Read()) {
					return null;
				}
				object value = reader.GetValue(1);
				switch (reader.GetString(0)) {
					case "Boolean": return DBValue.Convert<bool>(value);
					case "Integer": return DBValue.Convert<int>(value);
					case "Guid": return DBValue.Convert<Guid>(value);
					default: return DBValue.Convert<string>(value);
				}
			}
		}

		public static T GetValue<T>(UserConnection userConnection, string code, T defaultValue)
		{
			object value = GetValue(userConnection, code);
			return value == null ? defaultValue : DBValue.Convert<T>(value);
		}
	}
}
