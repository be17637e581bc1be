namespace Talneren.Approval.Bpm
{
	using System;

	/// <summary>
	/// Данные документа для согласования.
	/// </summary>
	public class DocumentData
	{
		/// <summary>
		/// Уникальный идентификатор записи.
		/// </summary>
		public Guid Id { get; set; }

		/// <summary>
		/// Номер документа.
		/// </summary>
		public string Number { get; set; }

		/// <summary>
		/// Ответственный за документ (UId).
		/// </summary>
		public Guid OwnerId { get; set; }

		/// <summary>
		/// Контрагент (связанный с документом).
		/// </summary>
		public Guid AccountId { get; set; }

		/// <summary>
		/// Имя файла процесса согласования.
		/// </summary>
		public string TemplateName { get; set; }
	}
}
