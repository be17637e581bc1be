/*
 * JSON payload of a block's settings: participant elements for task blocks, and the process
 * description for process blocks.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace Talneren.Approval.Bpm.Workflow
{
	public class Parameters
	{
		[JsonProperty("elements")]
		public List<Element> Elements { get; set; }
		[JsonProperty("processElement")]
		public ProcessElement ProcessElement { get; set; }
	}

	public class ProcessElement
	{
		[JsonProperty("id")]
		public string Id { get; set; }

		[JsonProperty("name")]
		public string Name { get; set; }

		/// <summary>
		/// When true, the manager passes the document id to the started process as its DocumentId
		/// parameter.
		/// </summary>
		[JsonProperty("isParameterEnabled")]
		public bool IsParameterEnabled { get; set; }
		
		[JsonProperty("isNeedToWait")]
		public bool IsNeedToWait { get; set; }
	}
}
