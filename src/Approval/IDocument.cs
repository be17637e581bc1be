namespace Talneren.Approval
{
	using System;

	/// <summary>
	/// The document being approved.
	/// </summary>
	public interface IDocument : IEntity
	{
		string Number { get; }

		IContact Owner { get; }

		IEntity Account { get; }

		Guid TemplateId { get; set; }

		DocumentStatus Status { get; set; }

		bool IsApproved { get; set; }

		/// <summary>
		/// The route diagram drives the approval.
		/// </summary>
		bool IsNewRoute { get; set; }
	}
}
