/*
 * Holds one element of a document's approval path and writes changes back to its SmrApprovalPath
 * row. The element carries an assignee, group, role, timing, status and workflow ids. Save builds
 * one update from the fields that carry a value. When the SmrIsNewRouteEnable setting is on and
 * the element has both BlockId and ElementId, Save also passes status and contact changes to
 * WorkflowManager for the row's document. Delete unlinks activities from the element, then removes
 * the row.
 */
namespace Talneren.Approval.Bpm
{
	using System;
	using System.Collections.Generic;

	using BPMSoft.Core;
	using BPMSoft.Core.Configuration;
	using BPMSoft.Core.DB;
	using BPMSoft.Core.Entities;
	using BPMSoft.Core.Factories;
	using Talneren.Approval;
	using Talneren.Approval.Bpm.Workflow;

	public class ApprovalElement : IApprovalElement
	{
		private readonly UserConnection _userConnection;
		/// <summary>
		/// _workflowManager and _isNewRoute are set anew by each Save call and used only inside it.
		/// </summary>
		private WorkflowManager _workflowManager;
		private bool _isNewRoute;

		public ApprovalElement(UserConnection userConnection, Guid id, int index, IContact contact,
			IContact substituted, IGroup group, IRole role, int duration, int days, ApprovalStatus status,
			ElementType elementType, string title, bool isTemplateRoute, Guid activityCategoryId,
			bool isProcess, Guid processUId, bool waitAllBeforeStop, bool waitAllGroupMembers,  string comment, int cycle,
			string blockId, string elementId)
		{
			_userConnection = userConnection;
			Id = id;
			// Type is fixed to NodeType.Element for every instance, and the Inputs and Outputs
			// lists start empty.
			Type = NodeType.Element;
			Index = index;
			Contact = contact;
			Substituted = substituted;
			Group = group;
			Role = role;
			Duration = duration;
			Days = days;
			Status = status;
			ElementType = elementType;
			Title = title;
			ActivityCategoryId = activityCategoryId;
			IsTemplateRoute = isTemplateRoute;
			IsProcess = isProcess;
			ProcessUId = processUId;
			WaitAllBeforeStop = waitAllBeforeStop;
			WaitAllGroupMembers = waitAllGroupMembers;
			Comment = comment;
			Cycle = cycle;
			BlockId = blockId;
			ElementId = elementId;
		}

		public IList<ITransition> Inputs { get; } = new List<ITransition>();

		public IList<ITransition> Outputs { get; } = new List<ITransition>();

		public Guid Id { get; }

		public NodeType Type { get; }

		public int Index { get; }

		public IContact Contact { get; set; }

		public IContact Substituted { get; set; }

		public IGroup Group { get; }

		public IRole Role { get; }

		public int Duration { get; }

		public int Days { get; }

		public int Cycle { get; set; }

		public string Title { get; }

		public Guid ActivityCategoryId { get; set; }

		public bool IsTemplateRoute { get; set; }

		public ApprovalStatus Status { get; set; }

		public ElementType ElementType { get; set; }

		public string Comment { get; set; }

		public DateTime Deadline { get; set; }

		public DateTime FactDate { get; set; }

		public bool IsProcess { get; set; }

		public Guid ProcessUId { get; set; }

		public bool WaitAllBeforeStop { get; set; }

		public string BlockId { get; set; }

		public string ElementId { get; set; }

		public bool WaitAllGroupMembers { get; set; }

		public void Save()
		{
			// The setting is read on each Save with a false default, so a change takes effect on
			// the next call.
			_isNewRoute = SysSettings.GetValue<bool>(_userConnection, "SmrIsNewRouteEnable", false);
			var update = new Update(_userConnection, "SmrApprovalPath")
				.Where("Id")
				.IsEqual(Column.Parameter(Id)) as Update;

			if (_isNewRoute)
			{
				if (!string.IsNullOrEmpty(BlockId) && !string.IsNullOrEmpty(ElementId))
				{
					// The manager is created under the same three conditions that guard each
					// CommitElementChanges call below, so it is never used while null. Its
					// document id comes from this row through GetDocumentId.
					_workflowManager = new WorkflowManager(_userConnection, GetDocumentId());
				}
			}
			
			// An empty Comment is not written, so Save cannot clear a stored comment.
			if (!string.IsNullOrEmpty(Comment))
			{
				update.Set("Comment", Column.Parameter(Comment));
			}

			// NotStarted leaves StatusId untouched. Any other status is mapped to its Guid and, on
			// the new route, also committed to the workflow as text.
			if (Status != ApprovalStatus.NotStarted)
			{
				var statusId = GetStatusIdByStatus(Status);
				update.Set("StatusId", Column.Parameter(statusId));
				if (_isNewRoute && !string.IsNullOrEmpty(BlockId) && !string.IsNullOrEmpty(ElementId))
				{
					_workflowManager.CommitElementChanges("StatusId", statusId.ToString(), BlockId, ElementId);
				}
			}

			// DateTime.MinValue means no deadline and leaves the column as it is.
			if (Deadline != DateTime.MinValue)
			{
				update.Set("Deadline", Column.Parameter(Deadline));
			}

			// Only false is ever written here; a true IsTemplateRoute leaves the stored value
			// unchanged.
			if (!IsTemplateRoute)
			{
				update.Set("IsTemplateRoute", Column.Parameter(false));
			}

			// Contact must be non-null, since its Id is read unconditionally. An empty Id or a
			// null Role skips the contact update.
			if (Contact.Id != Guid.Empty && Role != null)
			{
				update.Set("ContactId", Column.Parameter(Contact.Id));
				if (_isNewRoute && !string.IsNullOrEmpty(BlockId) && !string.IsNullOrEmpty(ElementId))
				{
					_workflowManager.CommitElementChanges("ContactId", Contact.Id.ToString(), BlockId, ElementId);
				}
			}

			// Unlike the other fields, a MinValue FactDate clears the column to NULL, so the
			// update always sets at least FactDate.
			if (FactDate != DateTime.MinValue)
			{
				update.Set("FactDate", Column.Parameter(FactDate));
			}
			else
			{
				update.Set("FactDate", Column.Const(null));
			}

			update.Execute();
		}

		public void Delete()
		{
			// Activities pointing at this element are detached first, so no Activity row is left
			// referencing the deleted path row.
			var activityUpdate = new Update(_userConnection, "Activity")
				.Set("ApprovalElementId", Column.Const(null))
				.Where("ApprovalElementId").IsEqual(Column.Parameter(Id));
			activityUpdate.Execute();

			Delete delete = new Delete(_userConnection)
				.From("SmrApprovalPath")
				.Where("Id")
				.IsEqual(Column.Parameter(Id)) as Delete;
			delete.Execute();
		}

		/// <summary>
		/// Reads the owning document from the stored row, so the row must exist.
		/// </summary>
		private Guid GetDocumentId()
		{
			return new Select(_userConnection)
				.Column("DocumentId")
				.From("SmrApprovalPath")
				.Where("Id").IsEqual(Column.Parameter(Id))
				.ExecuteScalar<Guid>();
		}

		/// <summary>
		/// Any status not listed, including NotStarted, maps to the NotStarted Guid; Save never
		/// passes NotStarted here.
		/// </summary>
		private static Guid GetStatusIdByStatus(ApprovalStatus status)
		{
			switch (status)
			{
				case ApprovalStatus.Approved:
					return Constants.ApprovalStatus.Approved;
				case ApprovalStatus.NotApproved:
					return Constants.ApprovalStatus.NotApproved;
				case ApprovalStatus.Postponed:
					return Constants.ApprovalStatus.Postponed;
				case ApprovalStatus.Completed:
					return Constants.ApprovalStatus.Completed;
				case ApprovalStatus.NotCompleted:
					return Constants.ApprovalStatus.NotCompleted;
				case ApprovalStatus.Familiarized:
					return Constants.ApprovalStatus.Familiarized;
				case ApprovalStatus.NotFamiliarized:
					return Constants.ApprovalStatus.NotFamiliarized;
				case ApprovalStatus.InWork:
					return Constants.ApprovalStatus.InWork;
				case ApprovalStatus.Signed:
					return Constants.ApprovalStatus.Signed;
				case ApprovalStatus.NotSigned:
					return Constants.ApprovalStatus.NotSigned;
				default:
					return Constants.ApprovalStatus.NotStarted;
			}
		}
	}
}
