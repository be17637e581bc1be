// Stand-in for the host platform's serialized filters: a group of comparisons of a column path with
// a value, turned into an entity query filter.
namespace BPMSoft.Nui.ServiceModel.DataContract
{
	using System.Collections.Generic;

	public class Filters
	{
		/// <summary>
		/// 1: a comparison, 6: a group of filters.
		/// </summary>
		public int FilterType { get; set; }

		public int LogicalOperation { get; set; }

		public int ComparisonType { get; set; }

		public Dictionary<string, Filters> Items { get; set; }

		public FilterExpression LeftExpression { get; set; }

		public FilterExpression RightExpression { get; set; }
	}

	public class FilterExpression
	{
		public string ColumnPath { get; set; }

		public FilterParameter Parameter { get; set; }
	}

	public class FilterParameter
	{
		public object Value { get; set; }
	}
}

namespace BPMSoft.Nui.ServiceModel.Extensions
{
	using System;
	using System.Linq;
	using BPMSoft.Core;
	using BPMSoft.Core.Entities;
	using BPMSoft.Nui.ServiceModel.DataContract;

	public static class FiltersExtensions
	{
		const int GroupFilterType = 6;

		/// <summary>
		/// The filter of the schema's entity query that the serialized filter describes.
		/// </summary>
		public static IEntitySchemaQueryFilterItem BuildEsqFilter(this Filters filters, Guid schemaUId, UserConnection userConnection)
		{
			var schema = userConnection.EntitySchemaManager.GetInstanceByUId(schemaUId);
			if (filters.FilterType == GroupFilterType) {
				var group = new EntitySchemaQueryFilterCollection { LogicalOperation = (LogicalOperationStrict)filters.LogicalOperation };
				group.AddRange((filters.Items?.Values ?? Enumerable.Empty<Filters>()).Select(f => f.BuildEsqFilter(schemaUId, userConnection)));
				return group;
			}
			return new EntitySchemaQuery(schema).CreateFilterWithParameters((FilterComparisonType)filters.ComparisonType,
				filters.LeftExpression.ColumnPath, filters.RightExpression.Parameter.Value);
		}
	}
}
