/*
 * Builds an in-memory graph of a document's live approval route from its SmrApprovalPath rows.
 * Rows are loaded ordered by Index. Rows that share an Index become parallel branches joined by a
 * LogicalElement, single rows are chained one after another, and the chain runs from a StartNode
 * to an EndNode. Each built element is also registered by Id, and the lookup methods rebuild the
 * whole graph first, so they see the rows as they are at call time. A role with no heads stops the
 * build with an exception.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using BPMSoft.Core;
using BPMSoft.Core.DB;

namespace Talneren.Approval.Bpm {
	public class ApprovalPathConstructor {

		private readonly UserConnection _userConnection;
		private readonly IDocument _document;
		/// <summary>
		/// Element lookup by row Id. It is cleared and refilled on every GetStartNode call, so it
		/// holds data only after a build.
		/// </summary>
		private readonly IDictionary<Guid, IApprovalElement> _approvalElements = 
			new Dictionary<Guid, IApprovalElement>();

		public ApprovalPathConstructor(UserConnection userConnection, IDocument document) {
			_userConnection = userConnection;
			_document = document;
		}
		/// <summary>
		/// Rebuilds the graph to refresh the lookup. An Id with no live row makes the indexer throw
		/// KeyNotFoundException.
		/// </summary>
		public IApprovalElement GetElementById(Guid id) {
			GetStartNode();
			return _approvalElements[id];
		}

		/// <summary>
		/// Returns the first element in a negative final state (not approved, not familiarized, not
		/// completed or not signed), or null when there is none. The search follows the
		/// dictionary's enumeration order, which is not guaranteed to match route order.
		/// </summary>
		public INode GetNotApprovedNode() {
			GetStartNode();
			return _approvalElements.Values
				.FirstOrDefault(e =>
					e.Status == ApprovalStatus.NotApproved || e.Status == ApprovalStatus.NotFamiliarized ||
					e.Status == ApprovalStatus.NotCompleted || e.Status == ApprovalStatus.NotSigned);
		}

		/// <summary>
		/// Every role row is checked before any node is built, so a role without heads throws
		/// before the lookup is filled. The exception message is NoLeaders, and Source holds the
		/// role name.
		/// </summary>
		public INode GetStartNode() {
			_approvalElements.Clear();
			var dtos = LoadApprovalPathInDocument();
			foreach (var dto in dtos) {
				if (dto.RoleId != Guid.Empty) {
					var adminService = new AdministrationService(_userConnection);
					var heads = adminService.GetHeadsOfUser(dto.RoleId, _document.Id);
					if (heads.Count == 0) throw new Exception("NoLeaders") {Source = adminService.GetRoleName(dto.RoleId)};
				}
			}
			// GroupBy keeps groups in first-seen order, and the rows are already sorted, so steps
			// come in ascending Index. Indexes 1, 2, 2, 3 give Start -> A -> (B, C) -> Logical ->
			// D -> End; no rows give Start -> End.
			var groups = dtos.GroupBy(e => e.Index);
			var startNode = new StartNode() as INode;
			var cursor = startNode;

			foreach (var group in groups) {
				var firstInGroup = group.First();
				// Если в группе элементов несколько, значит в шаге много параллельных маршрутов
				if (group.Count() > 1) {
					// Each parallel element is linked from the current cursor and into one shared
					// LogicalElement, which then becomes the cursor for the next step.
					var logicalElement = new LogicalElement();
					foreach (var nextElement in group) {
						var element = CreateApprovalElement(nextElement);  
						Transition.LinkNodes(cursor, element);
						Transition.LinkNodes(element, logicalElement);
					}

					cursor = logicalElement;
				} else {
					var paElement = CreateApprovalElement(firstInGroup);
					Transition.LinkNodes(cursor, paElement);
					cursor = paElement;
				}
			}
			Transition.LinkNodes(cursor, new EndNode());
			return startNode;
		}
		/// <summary>
		/// Maps a stored status Id to the enum. An Id that matches no known status is treated as
		/// NotApproved, which GetNotApprovedNode then reports.
		/// </summary>
		private ApprovalStatus GetStatusByStatusId(Guid statusId) {
			if (statusId == (Constants.ApprovalStatus.NotStarted))
				return ApprovalStatus.NotStarted;
			if (statusId == (Constants.ApprovalStatus.Approved))
				return ApprovalStatus.Approved;
			if (statusId == (Constants.ApprovalStatus.NotApproved))
				return ApprovalStatus.NotApproved;
			if (statusId == (Constants.ApprovalStatus.Postponed))
				return ApprovalStatus.Postponed;
			if (statusId == (Constants.ApprovalStatus.InWork))
				return ApprovalStatus.InWork;
			if (statusId == (Constants.ApprovalStatus.Familiarized))
				return ApprovalStatus.Familiarized;
			if (statusId == (Constants.ApprovalStatus.NotFamiliarized))
				return ApprovalStatus.NotFamiliarized;
			if (statusId == (Constants.ApprovalStatus.Completed))
				return ApprovalStatus.Completed;
			if (statusId == (Constants.ApprovalStatus.NotCompleted))
				return ApprovalStatus.NotCompleted;
			if (statusId == (Constants.ApprovalStatus.Signed))
				return ApprovalStatus.Signed;
			if (statusId == (Constants.ApprovalStatus.NotSigned))
				return ApprovalStatus.NotSigned;
			return ApprovalStatus.NotApproved;
		}
		/// <summary>
		/// Approval, Reading and Signing map directly; any other type Id, Guid.Empty included,
		/// yields Sequential.
		/// </summary>
		private ElementType GetTypeElementByTypeId(Guid typeId) {
			if (typeId == (Constants.ElementType.Approval))
				return ElementType.Approval;
			if (typeId == Constants.ElementType.Reading)
				return ElementType.Reading;
			if (typeId == Constants.ElementType.Signing)
				return ElementType.Signing;
			return ElementType.Sequential;
		}
		private INode CreateApprovalElement(ApprovalPathDto dto) {
			var curContact = new Contact(dto.ContactId);
			var curGroup = new Group(dto.GroupId);
			var curRole = new Role(dto.RoleId);
			// The substituted contact is always empty at this point.
			var substituted = new Contact(Guid.Empty);
			var element = new ApprovalElement(_userConnection,
				dto.Id,
				dto.Index,
				curContact,
				substituted,
				curGroup,
				curRole,
				dto.Duration,
				dto.Days,
				GetStatusByStatusId(dto.StatusId),
				GetTypeElementByTypeId(dto.TypeId),
				dto.Title,
				dto.IsTemplateRoute,
				dto.ActivityCategoryId,
				dto.IsProcess,
				dto.ProcessUId,
				dto.WaitAllBeforeStop,
				dto.WaitAllGroupMembers,
				dto.Comment,
				dto.Cycle,
				dto.BlockId,
				dto.ElementId
			);
			// This uses the indexer, so an entry with the same Id is overwritten instead of throwing
			// on a duplicate.
			_approvalElements[dto.Id] = element;
			return element;
		}

		/// <summary>
		/// Reads the document's live rows. Reader ordinals follow the Column order above, so the
		/// two must change together. Nullable Guid columns become Guid.Empty and a null status
		/// becomes NotStarted; the other columns are read without a null check and must hold
		/// values.
		/// </summary>
		private IList<ApprovalPathDto> LoadApprovalPathInDocument() {
			var dataList = new List<ApprovalPathDto>();
			var eSelect = (Select)new Select(_userConnection)
				.From("SmrApprovalPath")
					.Column("Id")
					.Column("ContactId")
					.Column("GroupId")
					.Column("Index")
					.Column("StatusId")
					.Column("Duration")
					.Column("TypeId")
					.Column("Title")
					.Column("RoleId")
					.Column("IsTemplateRoute")
					.Column("SmrActivityCategoryId")
					.Column("SmrIsProcessElement")
					.Column("SmrProcessUId")
					.Column("WaitAllBeforeStop")
					.Column("WaitAllGroupMembers")
					.Column("Comment")
					.Column("Cycle")
					.Column("BlockId")
					.Column("ElementId")
					.Column("Days")
					.Where("DocumentId").IsEqual(Column.Parameter(_document.Id))
					.And("IsHistory").IsEqual(Column.Parameter(false));
			using (var dbExecutor = _userConnection.EnsureDBConnection()) {
				using (var reader = eSelect.ExecuteReader(dbExecutor)) {
					while (reader.Read()) {
						var approvalElementPath = new ApprovalPathDto() {
							Id = reader.GetGuid(0),
							ContactId = reader.IsDBNull(1) ? Guid.Empty : reader.GetGuid(1),
							GroupId = reader.IsDBNull(2) ? Guid.Empty : reader.GetGuid(2),
							Index = reader.GetInt32(3),
							StatusId = reader.IsDBNull(4) ? Constants.ApprovalStatus.NotStarted : reader.GetGuid(4),
							Duration = reader.GetInt32(5),
							TypeId = reader.GetGuid(6),
							Title = reader.GetString(7),
							RoleId = reader.IsDBNull(8) ? Guid.Empty : reader.GetGuid(8),
							IsTemplateRoute = reader.GetBoolean(9),
							ActivityCategoryId = reader.IsDBNull(10) ? Guid.Empty : reader.GetGuid(10),
							IsProcess = reader.GetBoolean(11),
							ProcessUId = reader.IsDBNull(12) ? Guid.Empty : reader.GetGuid(12),
							WaitAllBeforeStop = reader.GetBoolean(13),
							WaitAllGroupMembers = reader.GetBoolean(14),
							Comment = reader.GetString(15),
							Cycle = reader.GetInt32(16),
							BlockId = reader.GetString(17),
							ElementId = reader.GetString(18),
							Days = reader.GetInt32(19)
						};
						dataList.Add(approvalElementPath);
					}
				}
			}

			// OrderBy is stable, so rows with equal Index keep the order the database returned
			// them in.
			var result = dataList.OrderBy(e => e.Index).ToList();
			return result;
		}
	}

	/// <summary>
	/// Flat copy of one live SmrApprovalPath row, used only to build ApprovalElement nodes. Rows
	/// with the same Index form one parallel step.
	/// </summary>
	internal class ApprovalPathDto {
		public Guid Id { get; set; }
		public Guid ContactId { get; set; }
		public Guid GroupId { get; set; }
		public Guid RoleId { get; set; }
		public int Index { get; set; }
		public Guid StatusId { get; set; }
		public int Duration { get; set; }
		public int Days { get; set; }
		public int Cycle { get; set; }
		public string Title { get; set; }
		public Guid TypeId { get; set; }
		public bool IsTemplateRoute { get; set; }
		public Guid ActivityCategoryId { get; set; }
		public bool IsProcess { get; set; }
		public Guid ProcessUId { get; set; }
		public bool WaitAllBeforeStop { get; set; }
		public bool WaitAllGroupMembers { get; set; }
		public string Comment { get; set; }
		public string BlockId { get; set; }
		public string ElementId { get; set; }
	}
}
