// Stand-in for the host platform's query builder: SELECT.
namespace BPMSoft.Core.DB
{
	using System.Collections.Generic;
	using System.Linq;

	public class Select : Query
	{
		readonly List<SelectColumn> _columns = new List<SelectColumn>();
		readonly List<SelectSource> _sources = new List<SelectSource>();
		object _last;
		bool _distinct;
		int _top = -1;

		public Select(UserConnection userConnection) : base(userConnection)
		{
		}

		public Select Column(string columnName) => Column(new QueryColumnExpression(columnName));

		public Select Column(string sourceAlias, string columnName) =>
			Column(new QueryColumnExpression(sourceAlias, columnName));

		public Select Column(QueryColumnExpression expression)
		{
			var column = new SelectColumn { Expression = expression };
			_columns.Add(column);
			_last = column;
			return this;
		}

		/// <summary>
		/// Names the column, table or join added last.
		/// </summary>
		public Select As(string alias)
		{
			if (_last is SelectColumn column) {
				column.Alias = alias;
			} else {
				((SelectSource)_last).Alias = alias;
			}
			return this;
		}

		public Select From(string tableName) => AddSource(new SelectSource { Table = tableName });

		public Select Distinct()
		{
			_distinct = true;
			return this;
		}

		public Select Top(int count)
		{
			_top = count;
			return this;
		}

		public Select InnerJoin(string tableName) => Join(JoinType.Inner, tableName);

		public Select Join(JoinType joinType, string tableName) =>
			AddSource(new SelectSource { Table = tableName, JoinType = joinType, IsJoin = true });

		public JoinCondition On(string sourceAlias, string columnName) =>
			new JoinCondition(this, (SelectSource)_last, new QueryColumnExpression(sourceAlias, columnName));

		/// <summary>
		/// This does nothing here; the platform's method adds NOLOCK table hints to the query.
		/// </summary>
		public void SpecifyNoLockHints()
		{
		}

		Select AddSource(SelectSource source)
		{
			_sources.Add(source);
			_last = source;
			return this;
		}

		internal string BuildColumns(SqlContext context) =>
			string.Join(", ", _columns.Select(c => c.Expression.ToSql(context) +
				(c.Alias == null ? "" : " AS " + QueryColumnExpression.Quote(c.Alias))));

		internal string BuildFrom(SqlContext context) => " FROM " + string.Join(" ", _sources.Select(s => s.ToSql(context)));

		internal override string BuildSql(SqlContext context) =>
			"SELECT " + (_distinct ? "DISTINCT " : "") + BuildColumns(context) + BuildFrom(context) + BuildWhere(context) +
			(_top >= 0 ? " LIMIT " + _top : "");

		class SelectColumn
		{
			public QueryColumnExpression Expression;
			public string Alias;
		}

		internal class SelectSource
		{
			public string Table;
			public string Alias;
			public bool IsJoin;
			public JoinType JoinType;
			public QueryColumnExpression Left;
			public QueryColumnExpression Right;

			public string ToSql(SqlContext context)
			{
				string table = QueryColumnExpression.Quote(Table) + (Alias == null ? "" : " AS " + QueryColumnExpression.Quote(Alias));
				if (!IsJoin) {
					return table;
				}
				return (JoinType == JoinType.Inner ? "INNER JOIN " : "LEFT OUTER JOIN ") + table +
					" ON " + Left.ToSql(context) + " = " + Right.ToSql(context);
			}
		}
	}

	/// <summary>
	/// The condition of a join; comparing returns the select.
	/// </summary>
	public class JoinCondition
	{
		readonly Select _select;
		readonly Select.SelectSource _source;

		internal JoinCondition(Select select, Select.SelectSource source, QueryColumnExpression left)
		{
			_select = select;
			_source = source;
			_source.Left = left;
		}

		public Select IsEqual(string sourceAlias, string columnName)
		{
			_source.Right = new QueryColumnExpression(sourceAlias, columnName);
			return _select;
		}
	}
}
