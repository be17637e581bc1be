/*
 * Maintains a document's SmrApprovalPath rows and the Activity rows linked to them. Rows with
 * IsHistory false form the live route. Archiving either turns those rows into history under a new
 * parent row (move) or inserts history copies and repoints activities to the copies (copy).
 * Process elements share one parent row whose Id is the element's ProcessUId, so repeated
 * archiving under one process reuses that parent's cycle. Stopping cancels open activities,
 * deletes their reminders and resets the live rows to NotStarted.
 */
using System;
using System.Collections.Generic;
using System.Data;
using BPMSoft.Core;
using BPMSoft.Core.DB;
using Newtonsoft.Json;
using static Talneren.Approval.Bpm.Constants;
using Column = BPMSoft.Core.DB.Column;

namespace Talneren.Approval.Bpm {
	public class ApprovalHistoryUtils : IApprovalHistoryUtils {
		private readonly UserConnection _userConnection;

		public ApprovalHistoryUtils(UserConnection userConnection) {
			_userConnection = userConnection;
		}

		/// <summary>
		/// Only live rows at the given Index that are InWork go back to NotStarted; rows of that
		/// step that are already finished or not started keep their status.
		/// </summary>
		public void StopApprovalByIndex(Guid documentId, int index) {
			var update = (Update)new Update(_userConnection, "SmrApprovalPath")
				.Set("StatusId", Column.Parameter(Constants.ApprovalStatus.NotStarted))
				.Where("DocumentId").IsEqual(Column.Parameter(documentId))
				.And("Index").IsEqual(Column.Parameter(index))
				.And("IsHistory").IsEqual(Column.Parameter(false))
				.And("StatusId").IsEqual(Column.Parameter(Constants.ApprovalStatus.InWork));
			update.Execute();
		}

		/// <summary>
		/// Creates a new history parent row for one archived cycle and returns its Id. The row
		/// carries only the document, the cycle and the history flag, and each call makes another
		/// parent.
		/// </summary>
		private Guid CreateParentRecord(int cycle, IDocument doc) {
			var id = Guid.NewGuid();
			var insertQuery = new Insert(_userConnection)
				.Into("SmrApprovalPath")
				.Set("Id", Column.Parameter(id))
				.Set("DocumentId", Column.Parameter(doc.Id))
				.Set("Cycle", Column.Parameter(cycle))
				.Set("IsHistory", Column.Parameter(true));

			insertQuery.Execute();

			return id;
		}

		/// <summary>
		/// A row counts as existing when the scalar read yields a non-empty Guid; Guid.Empty from
		/// the read is taken as no such row.
		/// </summary>
		private bool IsParentRecordExist(Guid parentRecordId) {
			var guid = new Select(_userConnection)
				.Column("Id")
				.From("SmrApprovalPath")
					.Where("Id").IsEqual(Column.Parameter(parentRecordId)).ExecuteScalar<Guid>();
			return guid != Guid.Empty;
		}

		/// <summary>
		/// Returns the cycle under which a process's elements are archived. If a parent row with
		/// this ProcessUId already exists, its stored Cycle wins over the passed one: a parent
		/// saved at cycle 2 and a call with 4 give 2. Otherwise a parent with that Id is inserted
		/// at the passed cycle, and that cycle is returned.
		/// </summary>
		private int CreateProcessParentRecord(int cycle, IDocument doc, Guid parentRecordId) {
			if (IsParentRecordExist(parentRecordId)) {
				var existingRecordCycle = new Select(_userConnection)
					.Column("Cycle")
					.From("SmrApprovalPath")
						.Where("Id").IsEqual(Column.Parameter(parentRecordId)).ExecuteScalar<int>();
				return existingRecordCycle;
			}

			var insertQuery = new Insert(_userConnection)
				.Into("SmrApprovalPath")
				.Set("Id", Column.Parameter(parentRecordId))
				.Set("DocumentId", Column.Parameter(doc.Id))
				.Set("Cycle", Column.Parameter(cycle))
				.Set("IsHistory", Column.Parameter(true))
				.Set("SmrIsProcessElement", Column.Parameter(true));

			insertQuery.Execute();
			return cycle;
		}

		/// <summary>
		/// Moves the live route to the next cycle number. If the history rows reach at most cycle
		/// 2, every live row of the document gets Cycle 3.
		/// </summary>
		public void UpdateApprovalElementsCycle(IDocument doc) {
			var lastCycle = GetLastCycle(doc);
			var update = new Update(_userConnection, "SmrApprovalPath")
				.Set("Cycle", Column.Parameter(lastCycle + 1))
				.Where("DocumentId").IsEqual(Column.Parameter(doc.Id))
				.And("IsHistory").IsEqual(Column.Parameter(false));
			update.Execute();
		}

		/// <summary>
		/// Reads Cycle from one live row. UpdateApprovalElementsCycle writes the same value to all
		/// live rows, so any row gives the answer.
		/// </summary>
		public int GetCurrentCycle(IDocument doc) {
			var select = (Select)new Select(_userConnection)
				.Column("Cycle")
				.From("SmrApprovalPath")
					.Where("DocumentId").IsEqual(Column.Parameter(doc.Id))
					.And("IsHistory").IsEqual(Column.Parameter(false));
			return select.ExecuteScalar<int>();
		}

		/// <summary>
		/// Archives the live route in place: every live row of the document becomes history under a
		/// parent, so the document has no live rows afterwards. For a process element the rows join
		/// the process parent and take its cycle, which may differ from the cycle argument.
		/// </summary>
		public void MoveApprovalElementsToHistory(int cycle, IDocument doc, IApprovalElement element) {
			if (element.IsProcess) {
				var parentRecordCycle = CreateProcessParentRecord(cycle, doc, element.ProcessUId);
				var update = (Update)new Update(_userConnection, "SmrApprovalPath")
					.Set("Cycle", Column.Parameter(parentRecordCycle))
					.Set("IsHistory", Column.Parameter(true))
					.Set("SmrIsProcessElement", Column.Parameter(true))
					.Set("ParentId", Column.Parameter(element.ProcessUId))
						.Where("DocumentId").IsEqual(Column.Parameter(doc.Id))
						.And("IsHistory").IsEqual(Column.Parameter(false));
				update.Execute();
				return;
			}

			// In the non-process case a new parent row holds this cycle's rows.
			var parentRecordId = CreateParentRecord(cycle, doc);
			var updateHistory = (Update)new Update(_userConnection, "SmrApprovalPath")
				.Set("Cycle", Column.Parameter(cycle))
				.Set("IsHistory", Column.Parameter(true))
				.Set("ParentId", Column.Parameter(parentRecordId))
					.Where("DocumentId").IsEqual(Column.Parameter(doc.Id))
					.And("IsHistory").IsEqual(Column.Parameter(false));
			updateHistory.Execute();
		}


		/// <summary>
		/// Archives the live route while keeping it live. Started rows are copied to history under
		/// a parent, then activities that point at the originals are moved to the copies, so the
		/// live rows can be reset and reused.
		/// </summary>
		public void CopyApprovalElementsToHistory(int cycle, IDocument doc, IApprovalElement element) {
			Guid parentId;
			Query selectQuery;
			if (element.IsProcess) {
				// For a process, the cycle argument is replaced by the parent's stored cycle, so
				// these copies line up with earlier copies under the same process.
				var parentCycle = CreateProcessParentRecord(cycle, doc, element.ProcessUId);
				parentId = element.ProcessUId;
				cycle = parentCycle;
			} else {
				parentId = CreateParentRecord(cycle, doc);
			}

			// The column order here must match the Set list of the InsertSelect below, position by
			// position. The trailing Id goes into TempId, so each copy records the live row it
			// came from.
			selectQuery = new Select(_userConnection)
				.From("SmrApprovalPath")
					.Column(Column.Const(parentId)).As("ParentId")
					.Column("ContactId")
					.Column("GroupId")
					.Column("Index")
					.Column(Column.Const(cycle)).As("Cycle")
					.Column("Duration")
					.Column("FactDate")
					.Column("Deadline")
					.Column("TypeId")
					.Column("DocumentId")
					.Column("Comment")
					.Column("StatusId")
					.Column("IsTemplateRoute")
					.Column(Column.Const(true)).As("IsHistory")
					.Column("SmrIsProcessElement")
					.Column("SmrProcessUId")
					.Column("Id");
			// Rows still NotStarted are not copied, since no work was done on them in this cycle.
			selectQuery.Where("DocumentId").IsEqual(Column.Const(doc.Id))
			.And("IsHistory").IsEqual(Column.Const(false))
			.And("StatusId").IsNotEqual(Column.Const(Constants.ApprovalStatus.NotStarted));
			var insertSelect = new InsertSelect(_userConnection)
				.Into("SmrApprovalPath")
					.Set("ParentId", "ContactId", "GroupId", "Index", "Cycle", "Duration", "FactDate", "Deadline", "TypeId", "DocumentId", "Comment", "StatusId", "IsTemplateRoute", "IsHistory", "SmrIsProcessElement", "SmrProcessUId", "TempId")
					.FromSelect(selectQuery);

			insertSelect.Execute();
			// Maps each copy's Id to the original Id held in its TempId: copy X with TempId L
			// gives X -> L. Only rows of this document whose TempId is set are read.
			var guidsMap = new Dictionary<Guid, Guid>();
			var selectId = ((Select)new Select(_userConnection)
				.Column("Id")
				.Column("TempId")
				.From("SmrApprovalPath")
					.Where("TempId").IsNotEqual(Column.Parameter(Guid.Empty))
					.And("DocumentId").IsEqual(Column.Parameter(doc.Id)));
			using (DBExecutor dbExecutor = _userConnection.EnsureDBConnection()) {
				using (var reader = selectId.ExecuteReader(dbExecutor)) {
					while (reader.Read()) {
						guidsMap.Add(reader.GetGuid(0), reader.GetGuid(1));
					}
				}
			}

			// Every activity linked to original L is relinked to copy X, which keeps that activity
			// with the archived cycle.
			foreach (var pair in guidsMap) {
				new Update(_userConnection, "Activity")
				.Set("ApprovalElementId", Column.Parameter(pair.Key))
				.Where("ApprovalElementId").IsEqual(Column.Parameter(pair.Value))
					.Execute();
				// Only the copy just relinked has its TempId cleared, so the next cycle's copy does
				// not take this cycle's tasks.
				new Update(_userConnection, "SmrApprovalPath")
					.Set("TempId", Column.Const(null))
					.Where("TempId").IsEqual(Column.Parameter(pair.Value))
					.And("DocumentId").IsEqual(Column.Parameter(doc.Id))
					.Execute();
			}
		}

		/// <summary>
		/// Returns the highest Cycle among the document's history rows; live rows are not counted.
		/// </summary>
		public int GetLastCycle(IDocument doc) {
			var selectHistory = (Select)new Select(_userConnection)
				.From("SmrApprovalPath")
					.Column(Func.Max("Cycle"))
					.Where("DocumentId").IsEqual(Column.Parameter(doc.Id))
					.And("IsHistory").IsEqual(Column.Parameter(true));

			return selectHistory.ExecuteScalar<int>();
		}

		/// <summary>
		/// Cancels open activities attached to the document's live route rows. With all true, every
		/// activity not yet canceled is canceled, completed ones included. With all false,
		/// completed activities are left as they are.
		/// </summary>
		public void CancelActivities(IDocument document, bool all = true) {
			Select selectQuery;
			if (!all) {
				selectQuery = (Select)new Select(_userConnection)
					.Column("A", "Id")
					.From("Activity").As("A")
						.Join(JoinType.Inner, "SmrApprovalPath").As("P")
							.On("A", "ApprovalElementId").IsEqual("P", "Id")
						.Where("P", "IsHistory").IsEqual(Column.Parameter(false))
						.And("A", "DocumentId").IsEqual(Column.Parameter(document.Id))
						.And("A", "StatusId").IsNotEqual(Column.Parameter(ActivityStatus.Canceled))
						.And("A", "StatusId").IsNotEqual(Column.Parameter(ActivityStatus.Completed));
			} else {
				selectQuery = (Select)new Select(_userConnection)
					.Column("A", "Id")
					.From("Activity").As("A")
						.Join(JoinType.Inner, "SmrApprovalPath").As("P")
							.On("A", "ApprovalElementId").IsEqual("P", "Id")
						.Where("P", "IsHistory").IsEqual(Column.Parameter(false))
						.And("A", "DocumentId").IsEqual(Column.Parameter(document.Id))
						.And("A", "StatusId").IsNotEqual(Column.Parameter(ActivityStatus.Canceled));
			}
			selectQuery.BuildParametersAsValue = true;
			var activitiesId = new List<Guid>();
			// The completion time is UTC shifted by the current user's time-zone offset, which is
			// the user's local time: UTC 09:00 with a +3 h offset gives 12:00.
			var timeOffset = _userConnection.CurrentUser.GetTimeZoneOffset();
			var currentTime = DateTime.Now.ToUniversalTime().AddMilliseconds(timeOffset.TotalMilliseconds);
			// Ids are collected and the reader closed before any update runs, so no command is
			// issued while the reader is open.
			using (DBExecutor dbExecutor = _userConnection.EnsureDBConnection()) {
				using (var reader = selectQuery.ExecuteReader(dbExecutor)) {
					while (reader.Read()) {
						var activityId = reader.IsDBNull(0) ? Guid.Empty : reader.GetGuid(0);
						activitiesId.Add(activityId);
					}
				}
			}
			foreach (var activityId in activitiesId) {
				new Update(_userConnection, "Activity")
					.Set("StatusId", Column.Parameter(ActivityStatus.Canceled))
					.Set("ResultId", Column.Parameter(ActivityResult.Canceled))
					.Set("CompletionTime", Column.Parameter(currentTime)).Where("Id").IsEqual(Column.Parameter(activityId))
					.Execute();
				// Reminders whose SubjectId is the canceled activity are deleted along with it.
				var deleteQuery = (Delete)new Delete(_userConnection)
					.From("Reminding")
					.Where("SubjectId").IsEqual(Column.Parameter(activityId));
				deleteQuery.Execute();
			}
		}

		/// <summary>
		/// Resets every live row to NotStarted and clears Comment and FactDate. History rows and
		/// Cycle stay unchanged.
		/// </summary>
		public void CancelApprovalPath(IDocument document) {
			var update = (Update)new Update(_userConnection, "SmrApprovalPath")
				.Set("StatusId", Column.Parameter(Constants.ApprovalStatus.NotStarted))
				.Set("Comment", Column.Parameter(""))
				.Set("FactDate", Column.Const(null))
					.Where("DocumentId").IsEqual(Column.Parameter(document.Id))
					.And("IsHistory").IsEqual(Column.Parameter(false));
			update.Execute();
		}

		/// <summary>
		/// Activities are canceled with the default all = true before the route is reset, so
		/// completed tasks also end up Canceled.
		/// </summary>
		public void StopApproval(IDocument document) {
			CancelActivities(document);
			CancelApprovalPath(document);
		}

		/// <summary>
		/// Returns the owner of the given activity. The caller treats an empty Guid as no owner
		/// found.
		/// </summary>
		private Guid GetRouteResultActivityOwner(Guid activityId) {
			var ownerSelect = (Select)new Select(_userConnection)
				.Column("OwnerId")
				.From("Activity")
					.Where("Id").IsEqual(Column.Parameter(activityId));
			return ownerSelect.ExecuteScalar<Guid>();
		}

		/// <summary>
		/// Settles a group step by the member who acted on activityId. That activity's owner
		/// becomes the element's ContactId, then the element's other NotStarted activities are
		/// canceled and their reminders deleted. The acting activity itself is excluded, and
		/// activities in other statuses are left alone.
		/// </summary>
		public void CancelGroupActivities(Guid activityId, Guid approvalElementId) {
			var ownerId = GetRouteResultActivityOwner(activityId);
			// With no owner, the element's contact is left as it was.
			if (ownerId != Guid.Empty) {
				new Update(_userConnection, "SmrApprovalPath")
					.Set("ContactId", Column.Parameter(ownerId))
						.Where("Id").IsEqual(Column.Parameter(approvalElementId))
							.Execute();
			}
			
			var selectQuery = (Select)new Select(_userConnection)
				.From("Activity")
					.Column("Id")
					.Where("ApprovalElementId").IsEqual(Column.Parameter(approvalElementId))
					.And("StatusId").IsEqual(Column.Parameter(ActivityStatus.NotStarted))
					.And("Id").IsNotEqual(Column.Parameter(activityId));
			selectQuery.BuildParametersAsValue = true;
			var timeOffset = _userConnection.CurrentUser.GetTimeZoneOffset();
			var currentTime = DateTime.Now.ToUniversalTime().AddMilliseconds(timeOffset.TotalMilliseconds);
			var activitiesId = new List<Guid>();
			using (DBExecutor dbExecutor = _userConnection.EnsureDBConnection()) {
				using (var reader = selectQuery.ExecuteReader(dbExecutor)) {
					while (reader.Read()) {
						var subjectId = reader.IsDBNull(0) ? Guid.Empty : reader.GetGuid(0);
						activitiesId.Add(subjectId);
					}
				}
			}
			foreach (var id in activitiesId) {
				new Update(_userConnection, "Activity")
					.Set("StatusId", Column.Parameter(ActivityStatus.Canceled))
					.Set("ResultId", Column.Parameter(ActivityResult.Canceled))
					.Set("CompletionTime", Column.Parameter(currentTime)).Where("Id").IsEqual(Column.Parameter(id))
					.Execute();
				var deleteQuery = (Delete)new Delete(_userConnection)
					.From("Reminding")
					.Where("SubjectId").IsEqual(Column.Parameter(id));
				deleteQuery.Execute();
			}
		}
	}
}
