namespace Talneren.Approval.Bpm
{
	using System;
	using BPMSoft.Core;
	using BPMSoft.Core.DB;

	/// <summary>
	/// Утилиты работы с социальной лентой.
	/// </summary>
	public class SocialUtils : ISocialUtils
	{
		/// <summary>
		/// Пользовательское соединение с БД.
		/// </summary>
		readonly UserConnection _userConnection;

		/// <summary>
		/// Создает экземпляр класса.
		/// </summary>
		/// <param name="userConnection">Пользовательское соединение с БД.</param>
		public SocialUtils(UserConnection userConnection)
		{
			// Writes feed rows directly through SQL rather than entity events.
			_userConnection = userConnection;
		}

		/// <summary>
		/// Добавить сообщение в социальную ленту.
		/// </summary>
		/// <param name="text">Текст сообщения.</param>
		/// <param name="document">Согласуемый документ.</param>
		/// <param name="contactId">Идентификатор контакта.</param>
		public void AddMessage(string text, IDocument document, Guid contactId) {
			// Text is wrapped in a paragraph without escaping; it is stored as HTML markup.
			string message = "<p>" + text + "</p>";
			Insert insert = new Insert(_userConnection)
				.Into("SocialMessage")
				.Set("EntitySchemaUId", Column.Parameter(Constants.DocumentSchemaUid))
				.Set("EntityId", Column.Parameter(document.Id))
				.Set("CreatedById", Column.Parameter(contactId))
				.Set("ModifiedById", Column.Parameter(contactId))
				.Set("Message", Column.Parameter(message));
			// Raw insert: only the listed columns are set, and the author is the contactId passed
			// in, not the current user.
			insert.Execute();
		}
	}
}
