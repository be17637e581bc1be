namespace Talneren.Approval.Bpm
{
	using System;
	using System.Linq;
	using BPMSoft.Core;
	using BPMSoft.Core.Entities;
	using BPMSoft.Core.DB;

	/// <summary>
	/// Утилиты работы с записью данных документа.
	/// </summary>
	public class DocumentUtils
	{
		/// <summary>
		/// Пользовательское соединение с БД.
		/// </summary>
		readonly UserConnection _userConnection;

		/// <summary>
		/// Создает экземпляр класса.
		/// </summary>
		/// <param name="userConnection">Пользовательское соединение с БД.</param>
		public DocumentUtils(UserConnection userConnection) {
			// Shared helper; every method runs its own query, with no caching.
			_userConnection = userConnection;
		}

		/// <summary>
		/// Выгружает параметры записи документа из БД.
		/// </summary>
		/// <param name="documentId">Уникальный идентификатор документа.</param>
		/// <returns>Объект, хранящий данные записи документа.</returns>
		public DocumentData LoadDocumentData(Guid documentId) {
			EntitySchema documentSchema =
				_userConnection.EntitySchemaManager.GetInstanceByName("Document");
			var esq = new EntitySchemaQuery(documentSchema) {
				// Отключить права, связанные с ролями.
				UseAdminRights = false
			};
			// AddAllSchemaColumns(false) is followed by explicit columns so the fields read below
			// are surely present.
			esq.AddAllSchemaColumns(false);
			EntitySchemaQueryColumn numberColumn = esq.AddColumn("Number");
			EntitySchemaQueryColumn ownerColumn = esq.AddColumn("Owner.Id");
			EntitySchemaQueryColumn accountColumn = esq.AddColumn("Account.Id");
			esq.AddColumn("TemplateName");
			Entity entity = esq.GetEntity(_userConnection, documentId);
			if (entity == null) {
				// A null return means no row or no read access; the Document constructor turns
				// this into an exception.
				return null;
			}
			// Отключить права, связанные с ролями.
			entity.UseAdminRights = false;
			var documentData = new DocumentData {
				// Уникальный идентификатор документа
				Id = documentId,
				// Заполнить данные.
				Number = entity.GetTypedColumnValue<string>(numberColumn.Name),
				OwnerId = entity.GetTypedColumnValue<Guid>(ownerColumn.Name),
				AccountId = entity.GetTypedColumnValue<Guid>(accountColumn.Name),
				TemplateName = entity.GetTypedColumnValue<string>("TemplateName")
			};
			return documentData;
		}

		/// <summary>
		/// Возвращает идентификатор состояния документа по его статусу.
		/// </summary>
		/// <param name="status">Статус.</param>
		/// <returns>Идентификатор состояния документа.</returns>
		public Guid GetStateIdByStatus(DocumentStatus status) {
			if (status == DocumentStatus.InApproving) {
				return Constants.DocumentState.Approving;
			} else if (status == DocumentStatus.NeedWork) {
				return Constants.DocumentState.NeedWork;
			} else if (status == DocumentStatus.Draft) {
				return Constants.DocumentState.Draft;
			}
			// Any status not listed, including future enum values, maps to Approved.
			return Constants.DocumentState.Approved;
		}

		/// <summary>
		/// Обновляет состояние документа.
		/// </summary>
		/// <param name="documentId">Идентификатор документа.</param>
		/// <param name="stateId">Идентификатор состояния документа.</param>
		public void UpdateDocumentState(Guid documentId, Guid stateId) {
			Query query = new Update(_userConnection, "Document")
				.Set("StateId", Column.Parameter(stateId))
				.Where("Id").IsEqual(Column.Parameter(documentId));
			query.Execute();
		}

		/// <summary>
		/// Обновляет признак согласованности документа.
		/// </summary>
		/// <param name="documentId">Идентификатор документа.</param>
		/// <param name="isApproved">Признак согласованности.</param>
		public void ApproveDocument(Guid documentId, bool isApproved) {
			UpdateIsApprovedColumn(documentId, isApproved);
			Guid state = GetDocumentState(documentId);
			// Revoking approval of an approved document moves it to Changes and unflags its file
			// version; already-unapproved states are left as they are.
			if (!isApproved && state == Constants.DocumentState.Approved) {
				UpdateDocumentState(documentId, Constants.DocumentState.Changes);
				UpdateFileVersionApproved(documentId, isApproved);
			}
		}

		/// <summary>
		/// Возвращает статус документа
		/// </summary>
		/// <param name="documentId">Идентификатор документа.</param>
		/// <returns></returns>
		public Guid GetDocumentState(Guid documentId) {
			Select select = new Select(_userConnection)
				.Top(1)
				.Column("StateId")
				.From("Document")
				.Where("Id").IsEqual(Column.Parameter(documentId))
					as Select;

			// Returns Guid.Empty for a missing document.
			return select.ExecuteScalar<Guid>();
		}

		/// <summary>
		/// Обновляет колонку "Согласован" для документа.
		/// </summary>
		/// <param name="documentId">Идентификатор документа.</param>
		/// <param name="isApproved">Признак согласованности.</param>
		public void UpdateIsApprovedColumn(Guid documentId, bool isApproved) {
			Query query = new Update(_userConnection, "Document")
				.Set("IsApproved", Column.Parameter(isApproved))
				.Where("Id").IsEqual(Column.Parameter(documentId));
			query.Execute();
		}

		/// <summary>
		/// Приверяет включен ли признак нового регламента согласования.
		/// </summary>
		/// <returns></returns>
		public bool IsNewRouteEnable() {
			return BPMSoft.Core.Configuration.SysSettings
				.GetValue(_userConnection,
				"SmrIsNewRouteEnable", false);
		}

		/// <summary>
		/// Возвращает признак согласованности документа
		/// </summary>
		/// <param name="documentId">Идентификатор документа.</param>
		/// <returns></returns>
		public bool GetIsApproved(Guid documentId) {
			Select select = new Select(_userConnection)
				.Top(1)
				.Column("IsApproved")
				.From("Document")
				.Where("Id").IsEqual(Column.Parameter(documentId))
					as Select;

			// Returns false for a missing document.
			return select.ExecuteScalar<bool>();
		}

		/// <summary>
		/// Обновляет признак согласованности версии документа.
		/// </summary>
		/// <param name="documentId">Идентификатор документа.</param>
		/// <param name="isApproved">Признак согласованности.</param>
		public void UpdateFileVersionApproved(Guid documentId, bool isApproved) {
			Select selectfileId = (Select) new Select(_userConnection)
				.Top(1)
				.From("SmrEntityMainFile")
				.Column("FileId")
				.Where("EntityId").IsEqual(Column.Parameter(documentId));
			 Guid fileId = selectfileId.ExecuteScalar<Guid>();
			// A document with no main file link is silently skipped.
			if (fileId == Guid.Empty) return;

			Select select = (Select) new Select(_userConnection)
				.Top(1)
				.From("SmrFileVersion")
				.Column("Id")
				.Where("FileId").IsEqual(Column.Parameter(fileId))
				.And("IsMain").IsEqual(Column.Parameter(true));

			Guid fileVersionId = select.ExecuteScalar<Guid>();
			// A missing main version is also a silent no-op; only one version (Top 1) is updated.
			if (fileVersionId == Guid.Empty) return;

			Query query = new Update(_userConnection, "SmrFileVersion")
				.Set("IsApproved", Column.Parameter(isApproved))
				.Where("Id").IsEqual(Column.Parameter(fileVersionId));
			query.Execute();
		}

		/// <summary>
		/// Создать напоминание для владельца по документу.
		/// </summary>
		/// <param name="documentId">Идентификатор документа.</param>
		/// <param name="caption">Текст обращения в коде (subjectCaption)</param>
		/// <param name="contactId">Получатель напоминания.</param>
		public void SendReminding(Guid documentId, string caption, Guid contactId) {
			// Cоздать запись в таблице с напоминаниями.
			EntitySchema remindingSchema = _userConnection.EntitySchemaManager
				.GetInstanceByName("Reminding");
			Entity entity = remindingSchema.CreateEntity(_userConnection);
			// Отключить права, связанные с ролями.
			entity.UseAdminRights = false;
			// Defaults are applied first so the explicit values below override them.
			entity.SetDefColumnValues();

			entity.SetColumnValue("SubjectId", documentId);
			entity.SetColumnValue("SubjectCaption", caption);
			entity.SetColumnValue("Description", caption);
			// contactId may be Guid.Empty when the document has no owner.
			entity.SetColumnValue("ContactId", contactId);
			entity.SetColumnValue("AuthorId", _userConnection.CurrentUser.ContactId);
			entity.SetColumnValue("RemindTime", _userConnection.CurrentUser.GetCurrentDateTime());
			entity.SetColumnValue("SysEntitySchemaId", Constants.DocumentSchemaUid);
			entity.SetColumnValue("NotificationTypeId", Constants.NotificationType.Notification);

			// Saved with Save(false, true) instead of the plain default call.
			entity.Save(false, true);
		}

		/// <summary>
		/// Обновляет дату документа.
		/// </summary>
		/// <param name="documentId">Идентификатор документа.</param>
		/// <param name="date">Дата документа.</param>
		public void UpdateDocumentDate(Guid documentId, DateTime date) {
			Query query = new Update(_userConnection, "Document")
				.Set("Date", Column.Parameter(date))
				.Where("Id").IsEqual(Column.Parameter(documentId));
			query.Execute();
		}

		/// <summary>
		/// Обновляет имя шаблона документа.
		/// </summary>
		/// <param name="documentId">Идентификатор документа.</param>
		/// <param name="templateName">Имя шаблона.</param>
		public void UpdateDocumentTemplateName(Guid documentId, string templateName) {
			Query query = new Update(_userConnection, "Document")
				.Set("TemplateName", Column.Parameter(templateName))
				.Where("Id").IsEqual(Column.Parameter(documentId));
			query.Execute();
		}
	}
}
