// Stand-in for the host platform's database engine: it writes hierarchical selects as recursive
// SQLite queries.
namespace BPMSoft.Core
{
	using BPMSoft.Core.DB;

	public class DBEngine
	{
		/// <summary>
		/// The rows that the starting condition picks, then, level by level, the rows linked to them
		/// (their children, or their parents), each carrying its depth.
		/// </summary>
		public string GetQuerySqlText(Select select, HierarchicalSelectOptions options)
		{
			var context = new SqlContext(select.BuildParametersAsValue);
			string primary = QueryColumnExpression.Quote(options.PrimaryColumnName);
			string parent = QueryColumnExpression.Quote(options.ParentColumnName);
			string link = options.SelectType == HierarchicalSelectType.Children
				? "\"Source\"." + parent + " = \"Tree\"." + primary
				: "\"Source\"." + primary + " = \"Tree\"." + parent;
			string start = options.StartingPrimaryColumnCondition.IsSet
				? " WHERE " + options.StartingPrimaryColumnCondition.ToSql(context)
				: "";
			object maxDepth = options.MaxDepthParameter?.Value;
			string depth = maxDepth == null ? "" : " WHERE \"Tree\".\"Depth\" < " + DBValue.ToLiteral(maxDepth);
			return "WITH RECURSIVE \"Source\" AS (" + select.BuildSql(context) + "), " +
				"\"Tree\" AS (SELECT \"Source\".*, 1 AS \"Depth\" FROM \"Source\"" + start +
				" UNION ALL SELECT \"Source\".*, \"Tree\".\"Depth\" + 1 FROM \"Source\" INNER JOIN \"Tree\" ON " + link + depth +
				") SELECT * FROM \"Tree\"";
		}
	}
}
