// Stand-in for the host platform's entity schemas: a schema is a table of the SQLite database.
namespace BPMSoft.Core.Entities
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using System.Security.Cryptography;
	using System.Text;

	public class EntitySchemaManager
	{
		readonly UserConnection _userConnection;
		readonly Dictionary<string, EntitySchema> _schemas = new Dictionary<string, EntitySchema>();

		public EntitySchemaManager(UserConnection userConnection) => _userConnection = userConnection;

		public EntitySchema GetInstanceByName(string name)
		{
			if (!_schemas.TryGetValue(name, out var schema)) {
				schema = new EntitySchema(name, ReadColumns(name));
				_schemas[name] = schema;
			}
			return schema;
		}

		/// <summary>
		/// Only schemas already loaded by name through this manager are found, and First throws for
		/// any other UId, unlike the platform, which finds any schema by UId.
		/// </summary>
		public EntitySchema GetInstanceByUId(Guid uId) => _schemas.Values.First(s => s.UId == uId);

		List<string> ReadColumns(string table)
		{
			var columns = new List<string>();
			using (var command = _userConnection.Connection.CreateCommand()) {
				command.CommandText = "SELECT \"name\" FROM pragma_table_info(@table)";
				command.Parameters.AddWithValue("@table", table);
				using (var reader = command.ExecuteReader()) {
					while (reader.Read()) {
						columns.Add(reader.GetString(0));
					}
				}
			}
			if (columns.Count == 0) {
				throw new InvalidOperationException($"Entity schema {table} not found.");
			}
			return columns;
		}
	}

	public class EntitySchema
	{
		internal EntitySchema(string name, List<string> tableColumns)
		{
			Name = name;
			// The UId here is computed from a hash of the name, whereas platform schemas carry
			// their own assigned UId.
			UId = new Guid(MD5.HashData(Encoding.UTF8.GetBytes(name)));
			Columns = new EntitySchemaColumnCollection(tableColumns);
		}

		public string Name { get; }

		public Guid UId { get; }

		public EntitySchemaColumnCollection Columns { get; }

		public Entity CreateEntity(UserConnection userConnection) => new Entity(userConnection, this);
	}

	public class EntitySchemaColumn
	{
		public string Name { get; internal set; }

		/// <summary>
		/// The table column that holds the value: "&lt;Name&gt;Id" for a lookup.
		/// </summary>
		public string ColumnValueName { get; internal set; }
	}

	public class EntitySchemaColumnCollection
	{
		readonly List<string> _tableColumns;

		internal EntitySchemaColumnCollection(List<string> tableColumns) => _tableColumns = tableColumns;

		internal IEnumerable<string> TableColumns => _tableColumns;

		public EntitySchemaColumn FindByName(string name)
		{
			string valueName = _tableColumns.FirstOrDefault(c => string.Equals(c, name + "Id", StringComparison.OrdinalIgnoreCase))
				?? _tableColumns.FirstOrDefault(c => string.Equals(c, name, StringComparison.OrdinalIgnoreCase));
			return valueName == null ? null : new EntitySchemaColumn { Name = name, ColumnValueName = valueName };
		}

		/// <summary>
		/// The table column of a column path: "Owner.Id" and "Owner" give "OwnerId".
		/// </summary>
		internal string GetValueName(string path)
		{
			string name = path.EndsWith(".Id") ? path.Substring(0, path.Length - 3) : path;
			return FindByName(name)?.ColumnValueName ?? throw new InvalidOperationException($"Column {path} not found.");
		}
	}
}
