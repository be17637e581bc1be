namespace Talneren.Approval
{
	/// <summary>
	/// What an approval step asks of its approvers.
	/// </summary>
	public enum ElementType
	{
		Approval,
		Reading,
		Signing,
		Execution,
		Sequential
	}
}
