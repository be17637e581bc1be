namespace Talneren.Approval.Bpm
{
	using System;

	/// <summary>
	/// Identity-only role wrapper handed to the approval core.
	/// </summary>
	public class Role : IRole
	{
		/// <summary>
		/// Уникальный идентификатор роли.
		/// </summary>
		public Guid Id { get; }

		/// <summary>
		/// Создает экземпляр класса.
		/// </summary>
		/// <param name="id">Уникальный идентификатор роли.</param>
		public Role(Guid id)
		{
			this.Id = id;
		}
	}
}
