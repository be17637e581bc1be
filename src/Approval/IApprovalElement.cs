namespace Talneren.Approval
{
	using System;

	/// <summary>
	/// A step of an approval route: who approves, how, and by when.
	/// </summary>
	public interface IApprovalElement : INode
	{
		Guid Id { get; }

		/// <summary>
		/// Steps with the same index run in parallel.
		/// </summary>
		int Index { get; }

		IContact Contact { get; set; }

		IContact Substituted { get; set; }

		IGroup Group { get; }

		IRole Role { get; }

		int Duration { get; }

		int Days { get; }

		string Title { get; }

		Guid ActivityCategoryId { get; set; }

		ApprovalStatus Status { get; set; }

		ElementType ElementType { get; set; }

		string Comment { get; set; }

		DateTime Deadline { get; set; }

		DateTime FactDate { get; set; }

		bool IsProcess { get; set; }

		Guid ProcessUId { get; set; }

		/// <summary>
		/// A rejection waits for the other steps of its parallel step to finish.
		/// </summary>
		bool WaitAllBeforeStop { get; set; }

		/// <summary>
		/// A group step waits for every member to answer.
		/// </summary>
		bool WaitAllGroupMembers { get; set; }

		void Save();
	}
}
