namespace Talneren.Approval.Bpm
{
	using System;
	using System.Linq;
	using BPMSoft.Core;
	using BPMSoft.Core.DB;
	using Talneren.Approval.Bpm.Workflow;
    using BPMSoft.Common;

    /// <summary>
    /// Document facade: setting Status, IsApproved, Date or TemplateId writes straight to the
    /// database, not just to memory.
    /// </summary>
    public class Document : IDocument
	{
		/// <summary>
		/// Пользовательское соединение с БД.
		/// </summary>
		readonly UserConnection _userConnection;

		/// <summary>
		/// Уникальный идентификатор записи.
		/// </summary>
		public Guid Id { get; }

		/// <summary>
		/// Утилиты работы со справочниками документов.
		/// </summary>
		readonly DocumentUtils _utils;

		/// <summary>
		/// Текущий статус документа.
		/// </summary>
		DocumentStatus _status;

		/// <summary>
		/// Текущий статус документа.
		/// </summary>
		public DocumentStatus Status
		{
			get => _status;
			// Status setter persists first, then caches; the getter returns only what this
			// instance last set, not the stored state.
			set => UpdateStatus(value);
		}

		/// <summary>
		/// Ответственный за подготовку документа.
		/// </summary>
		public IContact Owner { get; private set; }

		/// <summary>
		/// Контрагент (связанный с документом).
		/// </summary>
		public IEntity Account { get; private set; }

		/// <summary>
		/// Дата документа.
		/// </summary>
		DateTime _date;

		/// <summary>
		/// Признак согласованности документа.
		/// </summary>
		public bool IsApproved
		{
			get => _utils.GetIsApproved(Id);
			// Reads always hit the database; the setter triggers side effects (workflow, file
			// version, reminder) each time it is assigned, even with the same value.
			set => SetIsApproved(value);
		}

		/// <summary>
		/// Признак, что в регламент согласования включены маршруты.
		/// </summary>
		public bool IsNewRoute { get; set; }

		/// <summary>
		/// Номер документа.
		/// </summary>
		public string Number { get; private set; }

		/// <summary>
		/// Дата документа.
		/// </summary>
		public DateTime Date
		{
			get => _date;
			set => SetDate(value);
		}

		/// <summary>
		/// Создает экземпляр класса.
		/// </summary>
		/// <param name="userConnection">Пользовательское соединение с БД.</param>
		public Document(UserConnection userConnection, Guid id) {
			// Получение данных документа из БД.
			_userConnection = userConnection;
			Id = id;
			_utils = new DocumentUtils(_userConnection);
			DocumentData documentData = _utils.LoadDocumentData(Id);
			// The route flag is read from system settings once at construction and not refreshed
			// afterwards.
			IsNewRoute = _utils.IsNewRouteEnable();
			// The existence check comes after the settings read, so a missing document still costs
			// that query before throwing.
			if (documentData == null) {
				throw new Exception(
					$"Document with Id={Id} not found.");
			}
			Number = documentData.Number;
			// An empty owner leaves Owner null; reminders then go to Guid.Empty.
			if (documentData.OwnerId != Guid.Empty) {
				Owner = new Contact(documentData.OwnerId);
			}
			if (documentData.AccountId != Guid.Empty) {
				Account = new Account(documentData.AccountId);
			}
		}

		/// <summary>
		/// Выполняет сброс состояния согласованности документа:
		/// в карточке документа IsApproved = false,
		/// исходный файл версии документа IsApproved = false.
		/// </summary>
		public void ResetApproveState() {
			ApproveDocument(false);
			ApproveFileVersion(false);
		}

		/// <summary>
		/// Выполняет сброс состояния согласованности документа:
		/// в карточке документа IsApproved = false.
		/// </summary>
		public void ResetDocumentCardApproveState() {
			ApproveDocument(false);
		}

		/// <summary>
		/// Обновляет состояние документа.
		/// </summary>
		/// <param name="status">Статус.</param>
		void UpdateStatus(DocumentStatus status) {
			Guid stateId = _utils.GetStateIdByStatus(status);
			_utils.UpdateDocumentState(Id, stateId);
			// Route state is synced only under the new route scheme and only for Draft and
			// InApproving; other statuses leave it untouched.
			if (IsNewRoute && status == DocumentStatus.Draft) {
				new WorkflowUtils(_userConnection, Id)
                    .SetRouteState(Talneren.Approval.Bpm.Workflow.Constants.RouteState.NotStarted);
			} else if (IsNewRoute && status == DocumentStatus.InApproving) {
				new WorkflowUtils(_userConnection, Id)
                    .SetRouteState(Talneren.Approval.Bpm.Workflow.Constants.RouteState.InProgress);
			}
			_status = status;
		}

		/// <summary>
		/// Обновляет признак согласованности документа.
		/// </summary>
		void SetIsApproved(bool isApproved) {
			// Order matters: the card flag is written before workflow block handling, then the
			// file version, and the reminder goes out last.
			ApproveDocument(isApproved);
			if (IsNewRoute) {
				new WorkflowManager(_userConnection, Id)
					.HandleBlockCompletion(isApproved);
			}
			ApproveFileVersion(isApproved);
			SendRemindingToOwner(isApproved);
		}

		/// <summary>
		/// Обновляет признак согласованности документа.
		/// </summary>
		void ApproveDocument(bool isApproved) =>
			_utils.ApproveDocument(Id, isApproved);

		/// <summary>
		/// Обновляет признак согласованности версии документа.
		/// </summary>
		void ApproveFileVersion(bool isApproved) {
			 _utils.UpdateFileVersionApproved(Id, isApproved);
		}

		/// <summary>
		/// Создать напоминание для ответственного по документу.
		/// </summary>
		/// <param name="isApproved">Документ согласован.</param>
		public virtual void SendRemindingToOwner(bool isApproved) {
			// Example: Number "15", Russian UI, approved gives "Документ 15 согласован".
			string caption = GetLocalizedDocumentName() + Number + GetLocalizedApproveState(isApproved);
			_utils.SendReminding(Id, caption, Owner?.Id ?? Guid.Empty);
		}

		/// <summary>
		/// Обновляет дату документа.
		/// </summary>
		void SetDate(DateTime date) {
			_date = date;
			_utils.UpdateDocumentDate(Id, date);
		}

		Guid _templateId;
		public Guid TemplateId {
			get {
				return _templateId;
			}
            set {
				// Empty ids are cached but never written, so assigning Guid.Empty does not clear
				// the stored template.
				UpdateTemplateName(value);
			}
		}

		/// <summary>
		/// Обновляет шаблон документа.
		/// </summary>
		void UpdateTemplateName(Guid templateId) {
			_templateId = templateId;
			if (_templateId != Guid.Empty) {
				Query query = new Update(_userConnection, "Document")
					.Set("TemplatePathId", Column.Parameter(templateId))
					.Where("Id").IsEqual(Column.Parameter(Id));
				query.Execute();
			}
		}

		/// <summary>
		/// Возвращает название состояния согласованности на язке просомтра.
		/// </summary>
		/// <param name="isApproved">Состояние согласованности.</param>
		/// <returns>Состояние согласованности на языке просмотра</returns>
		string GetLocalizedApproveState(bool isApproved) {
			// Only Russian gets Russian text; every other culture falls back to English.
			if (_userConnection.CurrentUser.Culture.TwoLetterISOLanguageName == "ru") {
				return isApproved ? " согласован" : " не согласован";
			}
			return isApproved ? " approved" : " not approved";
		}

		/// <summary>
		/// Возвращает название документа на языке просомтра.
		/// </summary>
		/// <returns>Название документа на языке просмотра</returns>
		string GetLocalizedDocumentName() {
			if (_userConnection.CurrentUser.Culture.TwoLetterISOLanguageName == "ru") {
				return "Документ ";
			}
			return "Document ";
		}
	}
}
