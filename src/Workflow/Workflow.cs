/*
 * JSON shape of a stored route: the "blocks" and "connections" arrays mapped to Block and
 * Connection lists.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using BPMSoft.Core.DB;
using BPMSoft.Common;
using BPMSoft.Core;

namespace Talneren.Approval.Bpm.Workflow
{
	public class Workflow
	{
		[JsonProperty("blocks")]
		public List<Block> Blocks { get; set; }
		[JsonProperty("connections")]
		public List<Connection> Connections { get; set; }
	}
}
