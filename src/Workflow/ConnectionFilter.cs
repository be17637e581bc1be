using Newtonsoft.Json;

namespace Talneren.Approval.Bpm.Workflow
{
	/// <summary>
	/// Фильтр.
	/// </summary>
	public class ConnectionFilter
	{
		/// <summary>
		/// Включен.
		/// </summary>
		[JsonProperty("enabled")]
		public bool Enabled { get; set; }

		/// <summary>
		/// Конфигурация.
		/// </summary>
		[JsonProperty("config")]
		public string Config { get; set; }
	}
}
