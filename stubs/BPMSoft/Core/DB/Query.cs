// Stand-in for the host platform's query builder: queries are written as SQLite text and run on the
// connection's database.
namespace BPMSoft.Core.DB
{
	using System;
	using System.Collections.Generic;
	using System.Data;
	using System.Globalization;
	using System.Linq;
	using Microsoft.Data.Sqlite;

	/// <summary>
	/// A query with its conditions; the text is built anew on every run.
	/// </summary>
	public abstract class Query
	{
		internal readonly List<QueryCondition> Conditions = new List<QueryCondition>();

		protected Query(UserConnection userConnection) => UserConnection = userConnection;

		public UserConnection UserConnection { get; }

		/// <summary>
		/// Writes parameter values into the text as literals instead of binding them.
		/// </summary>
		public bool BuildParametersAsValue { get; set; }

		public QueryParameterCollection Parameters { get; } = new QueryParameterCollection();

		public QueryCondition Where(string columnName) => AddCondition(new QueryColumnExpression(columnName));

		public QueryCondition Where(string sourceAlias, string columnName) =>
			AddCondition(new QueryColumnExpression(sourceAlias, columnName));

		public QueryCondition And(string columnName) => Where(columnName);

		public QueryCondition And(string sourceAlias, string columnName) => Where(sourceAlias, columnName);

		QueryCondition AddCondition(QueryColumnExpression left)
		{
			var condition = new QueryCondition(this) { LeftExpression = left };
			Conditions.Add(condition);
			return condition;
		}

		/// <summary>
		/// This does nothing here, so Parameters stays empty; the platform's method fills
		/// Parameters with the query's parameter values.
		/// </summary>
		public void InitializeParameters()
		{
		}

		public string GetSqlText() => BuildSql(new SqlContext(BuildParametersAsValue));

		internal abstract string BuildSql(SqlContext context);

		internal string BuildWhere(SqlContext context) =>
			Conditions.Count == 0 ? "" : " WHERE " + string.Join(" AND ", Conditions.Select(c => c.ToSql(context)));

		public int Execute()
		{
			using (var command = CreateCommand(UserConnection.Connection)) {
				return command.ExecuteNonQuery();
			}
		}

		public T ExecuteScalar<T>()
		{
			using (var command = CreateCommand(UserConnection.Connection)) {
				return DBValue.Convert<T>(command.ExecuteScalar());
			}
		}

		public IDataReader ExecuteReader(DBExecutor dbExecutor) => CreateCommand(dbExecutor.Connection).ExecuteReader();

		internal virtual SqliteCommand CreateCommand(SqliteConnection connection)
		{
			var context = new SqlContext(BuildParametersAsValue);
			var command = connection.CreateCommand();
			command.CommandText = BuildSql(context);
			context.Bind(command);
			return command;
		}
	}

	/// <summary>
	/// Collects the bound values while a query's text is written.
	/// </summary>
	internal class SqlContext
	{
		readonly List<object> _values = new List<object>();

		public SqlContext(bool inline) => Inline = inline;

		public bool Inline { get; }

		public string Value(object value)
		{
			if (Inline) {
				return DBValue.ToLiteral(value);
			}
			_values.Add(DBValue.ToDb(value));
			return "@P" + _values.Count;
		}

		public void Bind(SqliteCommand command)
		{
			for (int i = 0; i < _values.Count; i++) {
				command.Parameters.AddWithValue("@P" + (i + 1), _values[i]);
			}
		}
	}

	/// <summary>
	/// Converts values between .NET and SQLite: ids are stored as text, flags as integers.
	/// </summary>
	internal static class DBValue
	{
		public static object ToDb(object value)
		{
			switch (value) {
				case null: return DBNull.Value;
				case DBNull _: return value;
				case Guid guid: return guid.ToString();
				case bool flag: return flag ? 1L : 0L;
				case DateTime date: return date.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
				case Enum item: return System.Convert.ToInt64(item);
				default: return value;
			}
		}

		public static string ToLiteral(object value)
		{
			switch (ToDb(value)) {
				case string text: return "'" + text.Replace("'", "''") + "'";
				case IFormattable number: return number.ToString(null, CultureInfo.InvariantCulture);
				default: return "NULL";
			}
		}

		public static T Convert<T>(object value) => (T)Convert(value, typeof(T));

		public static object Convert(object value, Type type)
		{
			type = Nullable.GetUnderlyingType(type) ?? type;
			if (value == null || value is DBNull) {
				return type.IsValueType ? Activator.CreateInstance(type) : null;
			}
			if (type.IsInstanceOfType(value)) {
				return value;
			}
			if (type == typeof(Guid)) {
				return value is byte[] bytes ? new Guid(bytes) : Guid.Parse(value.ToString());
			}
			if (type == typeof(bool)) {
				return value is string text ? text == "1" || text.Equals("true", StringComparison.OrdinalIgnoreCase) : System.Convert.ToInt64(value) != 0;
			}
			if (type == typeof(DateTime)) {
				return DateTime.Parse(value.ToString(), CultureInfo.InvariantCulture);
			}
			if (type == typeof(string)) {
				return System.Convert.ToString(value, CultureInfo.InvariantCulture);
			}
			if (type.IsEnum) {
				return Enum.ToObject(type, System.Convert.ToInt64(value));
			}
			return System.Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
		}
	}

	public enum JoinType
	{
		Inner,
		LeftOuter
	}

	/// <summary>
	/// A value in a query: a column, a parameter, a constant, a function or a list of these.
	/// </summary>
	public class QueryColumnExpression
	{
		internal string SourceAlias;
		internal string ColumnName;
		internal bool IsValue;
		internal bool IsConst;
		internal object Value;
		internal string FunctionName;

		internal QueryColumnExpression()
		{
		}

		public QueryColumnExpression(string columnName) => ColumnName = columnName;

		public QueryColumnExpression(string sourceAlias, string columnName) : this(columnName) => SourceAlias = sourceAlias;

		internal string ToSql(SqlContext context)
		{
			if (IsValue) {
				return IsConst ? DBValue.ToLiteral(Value) : context.Value(Value);
			}
			string column = ColumnName == "*" ? "*" : Quote(ColumnName);
			if (SourceAlias != null) {
				column = Quote(SourceAlias) + "." + column;
			}
			return FunctionName == null ? column : FunctionName + "(" + column + ")";
		}

		internal static string Quote(string name) => "\"" + name + "\"";
	}

	/// <summary>
	/// Makes the values of queries.
	/// </summary>
	public static class Column
	{
		public static QueryColumnExpression Parameter(object value) =>
			new QueryColumnExpression { IsValue = true, Value = value };

		public static QueryColumnExpression Parameter(object value, string name) => Parameter(value);

		public static QueryColumnExpression[] Parameters(params object[] values) =>
			values.Select(Parameter).ToArray();

		public static QueryColumnExpression Const(object value) =>
			new QueryColumnExpression { IsValue = true, IsConst = true, Value = value };
	}

	/// <summary>
	/// Aggregate functions over a column.
	/// </summary>
	public static class Func
	{
		public static QueryColumnExpression Max(string columnName) =>
			new QueryColumnExpression(columnName) { FunctionName = "MAX" };

		public static QueryColumnExpression Count(string columnName) =>
			new QueryColumnExpression(columnName) { FunctionName = "COUNT" };

		public static QueryColumnExpression Count(string sourceAlias, string columnName) =>
			new QueryColumnExpression(sourceAlias, columnName) { FunctionName = "COUNT" };
	}

	/// <summary>
	/// One comparison of a query's condition; the comparing call returns the query.
	/// </summary>
	public class QueryCondition
	{
		readonly Query _query;
		string _operator;
		QueryColumnExpression[] _right;
		Query _subQuery;

		public QueryCondition()
		{
		}

		internal QueryCondition(Query query) => _query = query;

		public QueryColumnExpression LeftExpression { get; set; }

		internal bool IsSet => _operator != null;

		public Query IsEqual(QueryColumnExpression value) => Compare("=", value);

		public Query IsNotEqual(QueryColumnExpression value) => Compare("<>", value);

		public Query IsGreaterOrEqual(QueryColumnExpression value) => Compare(">=", value);

		public Query IsLessOrEqual(QueryColumnExpression value) => Compare("<=", value);

		public Query In(params QueryColumnExpression[] values) => Compare("IN", values);

		public Query In(Query subQuery)
		{
			_subQuery = subQuery;
			return Compare("IN");
		}

		Query Compare(string comparison, params QueryColumnExpression[] right)
		{
			_operator = comparison;
			_right = right;
			return _query;
		}

		internal string ToSql(SqlContext context)
		{
			string left = LeftExpression.ToSql(context);
			if (_operator == "IN") {
				string list = _subQuery != null
					? _subQuery.BuildSql(context)
					: string.Join(", ", _right.Select(r => r.ToSql(context)));
				return left + " IN (" + list + ")";
			}
			return left + " " + _operator + " " + _right[0].ToSql(context);
		}
	}

	public class QueryParameter
	{
		public QueryParameter()
		{
		}

		public QueryParameter(string name, object value)
		{
			Name = name;
			Value = value;
		}

		public string Name { get; set; }

		public object Value { get; set; }

		public string ValueTypeName { get; set; }
	}

	public class QueryParameterCollection : List<QueryParameter>
	{
		public QueryParameter GetByName(string name) => this.FirstOrDefault(p => p.Name == name);
	}
}
