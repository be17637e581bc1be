// Stand-in for the host platform's entities: one row of a table, inserted or updated on save. It
// checks no rights and fires no events.
namespace BPMSoft.Core.Entities
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using BPMSoft.Core.DB;

	public class Entity
	{
		readonly Dictionary<string, object> _values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
		readonly HashSet<string> _changed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		bool _isNew = true;

		internal Entity(UserConnection userConnection, EntitySchema schema)
		{
			UserConnection = userConnection;
			Schema = schema;
		}

		public UserConnection UserConnection { get; }

		public EntitySchema Schema { get; }

		public bool UseAdminRights { get; set; }

		public Guid PrimaryColumnValue => GetTypedColumnValue<Guid>("Id");

		internal void Load(Dictionary<string, object> values)
		{
			foreach (var pair in values) {
				_values[pair.Key] = pair.Value;
			}
			_isNew = false;
		}

		public void SetDefColumnValues()
		{
			// Only a new Id is filled in here, while the platform's method sets the default value
			// of every schema column that has one.
			if (!_values.ContainsKey("Id")) {
				SetColumnValue("Id", Guid.NewGuid());
			}
		}

		public void AddDefRights()
		{
		}

		public void SetColumnValue(string valueName, object value)
		{
			_values[valueName] = value;
			_changed.Add(valueName);
		}

		public object GetColumnValue(string valueName) => _values.TryGetValue(valueName, out var value) ? value : null;

		public T GetTypedColumnValue<T>(string valueName) => DBValue.Convert<T>(GetColumnValue(valueName));

		/// <summary>
		/// Inserts a new entity, or writes the changed columns of a loaded one.
		/// </summary>
		public bool Save(bool validateRequired = true, bool useAdminRights = true)
		{
			// Both arguments are ignored here and no required column is checked, whereas the
			// platform's Save checks required columns when validateRequired is true.
			SetDefColumnValues();
			if (_isNew) {
				var insert = new Insert(UserConnection).Into(Schema.Name);
				foreach (var column in _changed) {
					insert.Set(column, Column.Parameter(_values[column]));
				}
				insert.Execute();
				_isNew = false;
			} else if (_changed.Count > 0) {
				var update = new Update(UserConnection, Schema.Name);
				foreach (var column in _changed) {
					update.Set(column, Column.Parameter(_values[column]));
				}
				update.Where("Id").IsEqual(Column.Parameter(PrimaryColumnValue));
				update.Execute();
			}
			_changed.Clear();
			return true;
		}
	}

	public class EntityCollection : List<Entity>
	{
	}
}
