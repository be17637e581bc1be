namespace Talneren.Approval
{
	/// <summary>
	/// A task of an approval step.
	/// </summary>
	public interface IActivity : IEntity
	{
		IDocument Document { get; }

		IApprovalElement ApprovalElement { get; }

		IContact Owner { get; }

		string Result { get; }

		string TemplateName { get; }
	}
}
