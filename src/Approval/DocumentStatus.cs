/*
 * Four document states numbered 0 to 3: Draft, InApproving, NeedWork, Approved.
 */
namespace Talneren.Approval
{
	public enum DocumentStatus
	{
		Draft,
		InApproving,
		NeedWork,
		Approved
	}
}
