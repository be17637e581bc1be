/*
 * JSON shape of one participant row inside a block's parameters, bound by property name through
 * Newtonsoft attributes; WorkflowManager edits Duration, Days, Index, ApprovalType, Status,
 * MemberId and Name from form columns.
 */
using Newtonsoft.Json;
using System;
using BPMSoft.Core.DB;

namespace Talneren.Approval.Bpm.Workflow
{
	public class Element
	{
		[JsonProperty("id")]
		public string Id { get; set; }
		/// <summary>
		/// Set from the "ContactId" column, whose text must parse as a Guid because Name is then
		/// looked up from it.
		/// </summary>
		[JsonProperty("memberId")]
		public string MemberId { get; set; }
		[JsonProperty("name")]
		public string Name { get; set; }
		[JsonProperty("type")]
		public string Type { get; set; }
		[JsonProperty("duration")]
		public int Duration { get; set; }
		/// <summary>
		/// Edited through the "Days" column, where text that does not parse as an integer is
		/// rejected.
		/// </summary>
		[JsonProperty("days")]
		public int Days { get; set; }
		/// <summary>
		/// Set from the "Index" column, which must parse as an integer.
		/// </summary>
		[JsonProperty("index")]
		public int Index { get; set; }
		[JsonProperty("waitAll")]
		public bool? WaitAll { get; set; }
		[JsonProperty("waitAllGroup")]
		public bool? WaitAllGroup { get; set; }
		[JsonProperty("groupId")]
		public int? GroupId { get; set; }
		[JsonProperty("orderNumber")]
		public int OrderNumber { get; set; }
		/// <summary>
		/// Receives the raw "TypeId" column text without parsing; Status likewise receives
		/// "StatusId".
		/// </summary>
		[JsonProperty("approvalType")]
		public string ApprovalType { get; set; }
		[JsonProperty("status")]
		public string Status { get; set; }
		[JsonProperty("bpmId")]
		public Guid BpmId { get; set; }
		[JsonProperty("activityCategory")]
		public ActivityCategory ActivityCategory { get; set; }
		[JsonProperty("activityName")]
		public string ActivityName { get; set; }
	}
}
