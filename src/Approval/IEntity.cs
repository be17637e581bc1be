namespace Talneren.Approval
{
	using System;

	/// <summary>
	/// A record of the approval core, known by its identifier.
	/// </summary>
	public interface IEntity
	{
		Guid Id { get; }
	}
}
