namespace Talneren.Approval.Bpm
{
	using System;

	/// <summary>
	/// Identity-only group wrapper handed to the approval core.
	/// </summary>
	public class Group : IGroup
	{
		/// <summary>
		/// Уникальный идентификатор записи.
		/// </summary>
		public Guid Id { get; }

		/// <summary>
		/// Создает экземпляр класса.
		/// </summary>
		/// <param name="id">Уникальный идентификатор группы.</param>
		public Group(Guid id)
		{
			this.Id = id;
		}
	}
}
