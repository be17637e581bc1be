namespace Talneren.Approval.Bpm
{
	using System;

	/// <summary>
	/// Identity-only contact wrapper handed to the approval core.
	/// </summary>
	public class Contact : IContact
	{
		public Guid Id { get; }

		/// <summary>
		/// Создает экземпляр класса.
		/// </summary>
		/// <param name="id">Уникальный идентификатор контакта.</param>
		public Contact(Guid id)
		{
			this.Id = id;
		}
	}
}
