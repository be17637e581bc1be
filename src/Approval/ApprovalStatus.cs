namespace Talneren.Approval
{
	/// <summary>
	/// The state of an approval step.
	/// </summary>
	public enum ApprovalStatus
	{
		NotStarted,
		InWork,
		Approved,
		NotApproved,
		Postponed,
		Completed,
		NotCompleted,
		Familiarized,
		NotFamiliarized,
		Signed,
		NotSigned
	}
}
