// Stand-in for the host platform's entity queries: rows of one table picked by filters on its
// columns.
namespace BPMSoft.Core.Entities
{
	using System;
	using System.Collections.Generic;
	using System.Data;
	using System.Linq;
	using BPMSoft.Core.DB;

	public enum FilterComparisonType
	{
		Equal = 3,
		NotEqual = 4,
		Less = 5,
		LessOrEqual = 6,
		Greater = 7,
		GreaterOrEqual = 8
	}

	public enum LogicalOperationStrict
	{
		And = 0,
		Or = 1
	}

	public interface IEntitySchemaQueryFilterItem
	{
	}

	/// <summary>
	/// Compares the column of a path with a value.
	/// </summary>
	public class EntitySchemaQueryFilter : IEntitySchemaQueryFilterItem
	{
		public FilterComparisonType ComparisonType { get; set; }

		public string ColumnPath { get; set; }

		public object Value { get; set; }
	}

	public class EntitySchemaQueryFilterCollection : List<IEntitySchemaQueryFilterItem>, IEntitySchemaQueryFilterItem
	{
		public LogicalOperationStrict LogicalOperation { get; set; }
	}

	public class EntitySchemaQueryColumn
	{
		public string Name { get; internal set; }
	}

	public class EntitySchemaQuery
	{
		static readonly Dictionary<FilterComparisonType, string> Operators = new Dictionary<FilterComparisonType, string> {
			[FilterComparisonType.Equal] = "=",
			[FilterComparisonType.NotEqual] = "<>",
			[FilterComparisonType.Less] = "<",
			[FilterComparisonType.LessOrEqual] = "<=",
			[FilterComparisonType.Greater] = ">",
			[FilterComparisonType.GreaterOrEqual] = ">="
		};

		readonly EntitySchema _schema;

		public EntitySchemaQuery(EntitySchema schema) => _schema = schema;

		public EntitySchemaQuery(EntitySchemaManager manager, string schemaName) : this(manager.GetInstanceByName(schemaName))
		{
		}

		public EntitySchemaQueryFilterCollection Filters { get; } = new EntitySchemaQueryFilterCollection();

		public bool UseAdminRights { get; set; }

		/// <summary>
		/// Every column of the table is read anyway.
		/// </summary>
		public void AddAllSchemaColumns(bool onlyRequired = false)
		{
		}

		/// <summary>
		/// The path is only resolved to a column of this table and nothing is added to the query. A
		/// path through a lookup to another table's column, such as Owner.Name, throws here, while
		/// the platform's queries follow it through a join.
		/// </summary>
		public EntitySchemaQueryColumn AddColumn(string path) =>
			new EntitySchemaQueryColumn { Name = _schema.Columns.GetValueName(path) };

		public IEntitySchemaQueryFilterItem CreateFilterWithParameters(FilterComparisonType comparisonType, string path, object value) =>
			new EntitySchemaQueryFilter { ComparisonType = comparisonType, ColumnPath = path, Value = value };

		public Entity GetEntity(UserConnection userConnection, object primaryColumnValue)
		{
			var filters = new EntitySchemaQueryFilterCollection {
				Filters,
				CreateFilterWithParameters(FilterComparisonType.Equal, "Id", primaryColumnValue)
			};
			return Read(userConnection, filters).FirstOrDefault();
		}

		public EntityCollection GetEntityCollection(UserConnection userConnection) => Read(userConnection, Filters);

		EntityCollection Read(UserConnection userConnection, EntitySchemaQueryFilterCollection filters)
		{
			var select = new Select(userConnection).Column("*").From(_schema.Name);
			var context = new SqlContext(false);
			var command = userConnection.Connection.CreateCommand();
			command.CommandText = select.BuildSql(context) + " WHERE " + BuildFilter(filters, context);
			context.Bind(command);
			var result = new EntityCollection();
			using (command)
			using (IDataReader reader = command.ExecuteReader()) {
				while (reader.Read()) {
					var values = new Dictionary<string, object>();
					for (int i = 0; i < reader.FieldCount; i++) {
						values[reader.GetName(i)] = reader.GetValue(i);
					}
					var entity = new Entity(userConnection, _schema);
					entity.Load(values);
					result.Add(entity);
				}
			}
			return result;
		}

		string BuildFilter(IEntitySchemaQueryFilterItem item, SqlContext context)
		{
			if (item is EntitySchemaQueryFilterCollection group) {
				if (group.Count == 0) {
					return "1 = 1";
				}
				string operation = group.LogicalOperation == LogicalOperationStrict.Or ? " OR " : " AND ";
				return "(" + string.Join(operation, group.Select(i => BuildFilter(i, context))) + ")";
			}
			var filter = (EntitySchemaQueryFilter)item;
			string column = QueryColumnExpression.Quote(_schema.Columns.GetValueName(filter.ColumnPath));
			return column + " " + Operators[filter.ComparisonType] + " " + context.Value(filter.Value);
		}
	}
}
