/*
 * Plain container of route counts: blocks, connections, blocks per type key, start and end blocks,
 * and paths.
 */
using System.Collections.Generic;

namespace Talneren.Approval.Bpm.Workflow
{
	public class WorkflowStatistics
	{
		public int TotalBlocks { get; set; }
		public int TotalConnections { get; set; }
		public Dictionary<string, int> BlocksByType { get; set; }
		public int StartBlockCount { get; set; }
		public int EndBlockCount { get; set; }
		public int TotalPaths { get; set; }
	}
}
