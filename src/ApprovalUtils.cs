/*
 * Carries an approval result from a saved activity to the approval engine, and checks who may
 * complete an approval activity. ApproveOnActivitySaved reads the activity's status, result,
 * approver element and parent. It acts only while the approver is "In work" and the activity is
 * Completed or Canceled. It maps the result to a category and calls Approve for the positive
 * category or NotApprove for any other. HasNotApproved and HasNotCompleted count sibling
 * activities under the same parent. CheckOwner throws when someone other than the owner or
 * controller completes an approval activity.
 */
namespace Talneren.Approval.Bpm
{
	using System;
	using System.Linq;
	using BPMSoft.Core;
	using BPMSoft.Core.Entities;
	using BPMSoft.Core.DB;
	using Talneren.Approval.Impl;

	/// <summary>
	/// Stateless helpers. Every database read goes through the UserConnection passed in or taken
	/// from the entity.
	/// </summary>
	public static class ApprovalUtils
	{
		/// <summary>
		/// Получение категории результата дела.
		/// </summary>
		/// <param name="resultId">Идентификатор результата дела.</param>
		/// <param name="userConnection">Пользовательское соединение с БД.</param>
		/// <returns>Код (GUID) категории результата дела.</returns>
		static Guid GetActivityCategoryByResult(Guid resultId, UserConnection userConnection) {
			// Reads the category of one ActivityResult row; the caller treats Guid.Empty as "no
			// category".
			Select select = new Select(userConnection)
				.Column("CategoryId")
				.From("ActivityResult")
				.Where("Id").IsEqual(Column.Parameter(resultId))
					as Select;
			return select.ExecuteScalar<Guid>();
		}


		/// <summary>
		/// Получение статуса согласующего.
		/// </summary>
		/// <param name="approvalElementId">Идентификатор согласующего.</param>
		/// <param name="userConnection">Пользовательское соединение с БД.</param>
		/// <returns>Код (GUID) статуса согласующего.</returns>
		static Guid GetApprovalElementStatus(Guid approvalElementId, UserConnection userConnection) {
			// Reads the current status of the approver row in SmrApprovalPath.
			Select select = new Select(userConnection)
				.Column("StatusId")
				.From("SmrApprovalPath")
				.Where("Id").IsEqual(Column.Parameter(approvalElementId))
					as Select;
			return select.ExecuteScalar<Guid>();
		}


		/// <summary>
		/// Обработки результата сообщения.
		/// </summary>
		/// <param name="entity">Сообщения.</param>
		public static void ApproveOnActivitySaved(Entity entity) {
			// Коды колонок.
			string idColumnName = entity.Schema.Columns.FindByName("Id").ColumnValueName;
			string statusColumnName = entity.Schema.Columns.FindByName("Status").ColumnValueName;
			string resultColumnName = entity.Schema.Columns.FindByName("Result").ColumnValueName;
			string activityCategoryColumnName = entity.Schema.Columns
				.FindByName("ActivityCategory").ColumnValueName;
			string detailedResultColumnName = entity.Schema.Columns
				.FindByName("DetailedResult").ColumnValueName;
			string approvalElementColumnName = entity.Schema.Columns
				.FindByName("ApprovalElement").ColumnValueName;

			// Коды элементов.
			Guid activityId = entity.GetTypedColumnValue<Guid>(idColumnName);
			// Values are read through the value names resolved above rather than the schema names.
			Guid statusId = entity.GetTypedColumnValue<Guid>(statusColumnName);
			Guid categoryId = entity.GetTypedColumnValue<Guid>(activityCategoryColumnName);
			Guid approvalElementId = entity.GetTypedColumnValue<Guid>(approvalElementColumnName);
			Guid resultId = entity.GetTypedColumnValue<Guid>(resultColumnName);
			// ParentId is read by its literal name; it links the activity to its approval result
			// and to its sibling activities.
			Guid parentId = entity.GetTypedColumnValue<Guid>("ParentId");

			// Текущий этап.
			IActivity prevActivity = null;
			// The parent is loaded only when the activity has both a parent and an approver
			// element; otherwise the engine receives a null previous activity.
			if (parentId != Guid.Empty && approvalElementId != Guid.Empty) {
				var storage = new ActivityStorage(entity.UserConnection);
				prevActivity = storage.Load(parentId);
			}

			// Если согласующий в статусе "В работе", то нужно обработать его результат.
			if (approvalElementId != Guid.Empty &&
				GetApprovalElementStatus(approvalElementId, entity.UserConnection) == Constants.ApprovalStatus.InWork &&
				(statusId == Constants.ActivityStatus.Completed || statusId == Constants.ActivityStatus.Canceled)) {
				// Reached only for a non-empty approver whose stored status is "In work" and an
				// activity that is Completed or Canceled, so both outcomes are processed. The
				// status query is skipped when the approver is empty.
				string detailedResult = entity.GetTypedColumnValue<string>(detailedResultColumnName);

				// Инициализировать обработчик согласующего.
				var storage = new ActivityStorage(entity.UserConnection);
				// The activity is reloaded from storage by its Id; its Document is shared by the
				// factory and the engine.
				IActivity activity = storage.Load(activityId);
				var factory = new ActivityFactory(activity.Document, entity.UserConnection);
				var history = new ApprovalHistoryUtils(entity.UserConnection);
				var social = new SocialUtils(entity.UserConnection);
				var engine = new ApprovalEngine(activity.Document, factory, history, social);
				// The result's category decides the branch taken below.
				Guid resultCategory = GetActivityCategoryByResult(resultId, entity.UserConnection);

				// A result with no category, including an empty ResultId, leaves the approval
				// untouched.
				if (resultCategory != Guid.Empty) {
					if (resultCategory == Constants.ActivityResultCategory.Positive) {
						// The two group flags are computed only when the approver waits for all
						// group members; otherwise false and false are passed.
						if (activity.ApprovalElement.WaitAllGroupMembers) {
							engine.Approve(activity, detailedResult, prevActivity, 
								HasNotApproved(entity.UserConnection, parentId),
								HasNotCompleted(entity.UserConnection, parentId));
						} else {
							engine.Approve(activity, detailedResult, prevActivity, false, false);
						}
					} else {
						// Every non-empty category other than Positive counts as a rejection.
						if (activity.ApprovalElement.WaitAllGroupMembers) {
							engine.NotApprove(activity, detailedResult, prevActivity,
								HasNotApproved(entity.UserConnection, parentId),
								HasNotCompleted(entity.UserConnection, parentId));
						} else {
							engine.NotApprove(activity, detailedResult, prevActivity, false, false);
						}
					}
				}
			}
		}

		/// <summary>
		/// Проверка на наличие согласующих без положительного ответа.
		/// </summary>
		/// <param name="uc">Пользовательское соединение с БД.</param>
		/// <param name="parentId">Результат согласования (SmrApproveResult).</param>
		/// <returns>Есть неположительно согласованные.</returns>
		public static bool HasNotApproved(UserConnection uc, Guid parentId) {
			// Есть отрицательно согласованные.
			int statesCount = new Select(uc)
				.Column(Func.Count("Activity", "Id"))
				.From("Activity")
				.Where("Activity", "ParentId").IsEqual(Column.Parameter(parentId))
				.And("Activity", "ResultId").In(
					Column.Parameters(
						Constants.ActivityResult.NotApproved,
						Constants.ActivityResult.NotFamiliarized,
						Constants.ActivityResult.Canceled,
						Constants.ActivityResult.NotSigned)
				)
				.ExecuteScalar<int>();

			// Any match gives true. For example, one of five children with result NotSigned gives
			// a count of 1 and returns true.
			return statesCount > 0;
		}

		/// <summary>
		/// Проверка на наличие согласующих с незаконченным ответом.
		/// </summary>
		/// <de>region Проверка наличия незавершенных задач для группы согласования (DEFECT#46383)</de>
		/// <param name="uc">Пользовательское соединение с БД.</param>
		/// <param name="parentId">Результат согласования (SmrApproveResult).</param>
		/// <returns>Есть незавершенные.</returns>
		public static bool HasNotCompleted(UserConnection uc, Guid parentId) {
			// Количество не завершенных активностей
			int statesCount = new Select(uc)
				.Column(Func.Count("Id"))
				.From("Activity")
				.Where("ParentId").IsEqual(Column.Parameter(parentId))
				.And("StatusId").In(
					Column.Parameters(
						Constants.ActivityStatus.InWork,
						Constants.ActivityStatus.NotStarted)
				)
				.ExecuteScalar<int>();

			// Only InWork and NotStarted children count, so completed or canceled ones never make
			// this true.
			return statesCount > 0;
		}
		/// <de>endregion Проверка наличия незавершенных задач для группы согласования (DEFECT#46383)</de>

		/// <summary>
		/// Проверка, что активность завершается ответственным по согласованию.
		/// </summary>
		/// <param name="entity">Сообщения.</param>
		public static void CheckOwner(Entity entity) {
			// Approvals made by link skip the owner check completely.
			bool isApprovalByLink = entity.GetTypedColumnValue<bool>("IsApprovalByLink");
			if (!isApprovalByLink) {
				string statusColumnName = entity.Schema.Columns.FindByName("Status").ColumnValueName;
				string activityCategoryColumnName = entity.Schema.Columns
					.FindByName("ActivityCategory").ColumnValueName;
				Guid statusId = entity.GetTypedColumnValue<Guid>(statusColumnName);
				Guid categoryId = entity.GetTypedColumnValue<Guid>(activityCategoryColumnName);

				// Если активность завершают.
				if (statusId == Constants.ActivityStatus.Completed &&
					categoryId == Constants.ActivityCategory.Approval) {
					// The check applies only when an approval-category activity is being set to
					// Completed.
					string ownerColumnName = entity.Schema.Columns.FindByName("Owner").ColumnValueName;
					string controllerColumnName = entity.Schema.Columns.FindByName("Controller").ColumnValueName;

					Guid ownerId = entity.GetTypedColumnValue<Guid>(ownerColumnName);
					Guid controllerId = entity.GetTypedColumnValue<Guid>(controllerColumnName);

					// The owner may always complete the activity.
					if (ownerId != entity.UserConnection.CurrentUser.ContactId) {
						// The controller is accepted only when one is set; an empty controller
						// never matches.
						if (controllerId != Guid.Empty && controllerId == entity.UserConnection.CurrentUser.ContactId) {
							return;
						}
						// Any other user gets an exception, so the operation that called the check
						// fails.
						throw new Exception(
							"Только ответственный может завершить активность по согласованию.");
					}
				}
			}
		}
	}
}
