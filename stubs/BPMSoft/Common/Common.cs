// Stand-in for the host platform's common helpers: typed reading of data readers, and JSON through
// Newtonsoft.Json.
namespace BPMSoft.Common
{
	using System.Data;
	using BPMSoft.Core.DB;

	public static class DataReaderExtensions
	{
		public static T GetColumnValue<T>(this IDataReader reader, string columnName) =>
			DBValue.Convert<T>(reader.GetValue(reader.GetOrdinal(columnName)));
	}
}

namespace BPMSoft.Common.Json
{
	using Newtonsoft.Json;

	public static class Json
	{
		public static T Deserialize<T>(string value) => JsonConvert.DeserializeObject<T>(value);
	}
}
