using Newtonsoft.Json;

namespace Talneren.Approval.Bpm.Workflow
{
	/// <summary>
	/// Соединение.
	/// </summary>
	public class Connection
	{
		/// <summary>
		/// Идентификатор.
		/// </summary>
		[JsonProperty("id")]
		public string Id { get; set; }

		/// <summary>
		/// Наименование.
		/// </summary>
		[JsonProperty("name")]
		public string Name { get; set; }

		/// <summary>
		/// Из.
		/// </summary>
		[JsonProperty("from")]
		public string From { get; set; }

		/// <summary>
		/// В.
		/// </summary>
		[JsonProperty("to")]
		public string To { get; set; }

		/// <summary>
		/// Тип.
		/// </summary>
		[JsonProperty("type")]
		public string Type { get; set; }

		/// <summary>
		/// Включен.
		/// </summary>
		[JsonProperty("enabled")]
		public bool Enabled { get; set; }

		/// <summary>
		/// Поток проходил через этап.
		/// </summary>
		[JsonProperty("isPassed")]
		public bool IsPassed { get; set; }

		/// <summary>
		/// Признак, разрешающий удалить соединение.
		/// </summary>
		[JsonProperty("canDelete")]
		public bool CanDelete { get; set; }

		/// <summary>
		/// Фильтр.
		/// </summary>
		[JsonProperty("filter")]
		public ConnectionFilter Filter { get; set; }
	}
}
