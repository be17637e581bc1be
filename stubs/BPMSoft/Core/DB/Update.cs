// Stand-in for the host platform's query builder: UPDATE, INSERT, INSERT ... SELECT and DELETE.
namespace BPMSoft.Core.DB
{
	using System.Collections.Generic;
	using System.Linq;

	public class Update : Query
	{
		readonly string _table;
		readonly List<KeyValuePair<string, QueryColumnExpression>> _values = new List<KeyValuePair<string, QueryColumnExpression>>();

		public Update(UserConnection userConnection, string tableName) : base(userConnection) => _table = tableName;

		public Update Set(string columnName, QueryColumnExpression value)
		{
			_values.Add(new KeyValuePair<string, QueryColumnExpression>(columnName, value));
			return this;
		}

		internal override string BuildSql(SqlContext context) =>
			"UPDATE " + QueryColumnExpression.Quote(_table) + " SET " +
			string.Join(", ", _values.Select(v => QueryColumnExpression.Quote(v.Key) + " = " + v.Value.ToSql(context))) +
			BuildWhere(context);
	}

	public class Insert : Query
	{
		string _table;
		readonly List<KeyValuePair<string, QueryColumnExpression>> _values = new List<KeyValuePair<string, QueryColumnExpression>>();

		public Insert(UserConnection userConnection) : base(userConnection)
		{
		}

		public Insert Into(string tableName)
		{
			_table = tableName;
			return this;
		}

		public Insert Set(string columnName, QueryColumnExpression value)
		{
			_values.Add(new KeyValuePair<string, QueryColumnExpression>(columnName, value));
			return this;
		}

		internal override string BuildSql(SqlContext context) =>
			"INSERT INTO " + QueryColumnExpression.Quote(_table) +
			" (" + string.Join(", ", _values.Select(v => QueryColumnExpression.Quote(v.Key))) + ") VALUES (" +
			string.Join(", ", _values.Select(v => v.Value.ToSql(context))) + ")";
	}

	public class InsertSelect : Query
	{
		string _table;
		string[] _columns;
		Query _select;

		public InsertSelect(UserConnection userConnection) : base(userConnection)
		{
		}

		public InsertSelect Into(string tableName)
		{
			_table = tableName;
			return this;
		}

		public InsertSelect Set(params string[] columnNames)
		{
			_columns = columnNames;
			return this;
		}

		public InsertSelect FromSelect(Query select)
		{
			_select = select;
			return this;
		}

		internal override string BuildSql(SqlContext context) =>
			"INSERT INTO " + QueryColumnExpression.Quote(_table) +
			" (" + string.Join(", ", _columns.Select(QueryColumnExpression.Quote)) + ") " + _select.BuildSql(context);
	}

	public class Delete : Query
	{
		string _table;

		public Delete(UserConnection userConnection) : base(userConnection)
		{
		}

		public Delete From(string tableName)
		{
			_table = tableName;
			return this;
		}

		internal override string BuildSql(SqlContext context) =>
			"DELETE FROM " + QueryColumnExpression.Quote(_table) + BuildWhere(context);
	}
}
