using Newtonsoft.Json;

namespace Talneren.Approval.Bpm.Workflow
{
	/// <summary>
	/// Блок или этап.
	/// </summary>
	public class Block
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
		/// Тип.
		/// </summary>
		[JsonProperty("type")]
		public string Type { get; set; }

		/// <summary>
		/// Координата X.
		/// </summary>
		[JsonProperty("x")]
		public int X { get; set; }

		/// <summary>
		/// Координата Y.
		/// </summary>
		[JsonProperty("y")]
		public int Y { get; set; }

		/// <summary>
		/// Включен.
		/// </summary>
		[JsonProperty("enabled")]
		public bool Enabled { get; set; }

		/// <summary>
		/// Текущий этап.
		/// </summary>
		[JsonProperty("isActive")]
		public bool IsActive { get; set; }

		/// <summary>
		/// Поток проходил через этап.
		/// </summary>
		[JsonProperty("isPassed")]
		public bool IsPassed { get; set; }

		/// <summary>
		/// Поток остановился.
		/// </summary>
		[JsonProperty("isStop")]
		public bool IsStop { get; set; }

		/// <summary>
		/// Block settings; null when the JSON omits "parameters".
		/// </summary>
		[JsonProperty("parameters")]
		public Parameters Parameters { get; set; }

		/// <summary>
		/// Результат.
		/// </summary>
		[JsonProperty("result")]
		public string Result { get; set; }
	}
}
