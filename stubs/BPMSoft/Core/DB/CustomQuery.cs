// Stand-in for the host platform's query builder: a query given as text, and the hierarchical
// (recursive) select that the database engine writes.
namespace BPMSoft.Core.DB
{
	using System.Text.RegularExpressions;
	using Microsoft.Data.Sqlite;

	public class CustomQuery : Query
	{
		QueryParameterCollection _parameters = new QueryParameterCollection();

		public CustomQuery(UserConnection userConnection) : base(userConnection)
		{
		}

		public string SqlText { get; set; }

		public CustomQuery WithParameters(QueryParameterCollection parameters)
		{
			_parameters = parameters;
			return this;
		}

		internal override string BuildSql(SqlContext context) => SqlText;

		/// <summary>
		/// Binds the named parameters that the text names as @Name.
		/// </summary>
		internal override SqliteCommand CreateCommand(SqliteConnection connection)
		{
			var command = base.CreateCommand(connection);
			foreach (var parameter in _parameters) {
				if (Regex.IsMatch(SqlText, "@" + parameter.Name + "\\b")) {
					command.Parameters.AddWithValue("@" + parameter.Name, DBValue.ToDb(parameter.Value));
				}
			}
			return command;
		}
	}

	public enum HierarchicalSelectType
	{
		Children,
		Parents
	}

	public class HierarchicalSelectOptions
	{
		public string PrimaryColumnName { get; set; }

		public string ParentColumnName { get; set; }

		public HierarchicalSelectType SelectType { get; set; }

		/// <summary>
		/// The depth limit; a null value leaves it unlimited.
		/// </summary>
		public QueryParameter MaxDepthParameter { get; set; }

		/// <summary>
		/// Picks the rows that the hierarchy starts from.
		/// </summary>
		public QueryCondition StartingPrimaryColumnCondition { get; } = new QueryCondition();
	}
}
