/*
 * Declares the operations over a document's approval cycles: stopping approval, reading and
 * advancing the cycle number, moving or copying route elements into history, and cancelling
 * activities, group tasks and the path.
 */
namespace Talneren.Approval
{
	using System;

	/// <summary>
	/// Keeps a document's route, its cycles and its history.
	/// </summary>
	public interface IApprovalHistoryUtils
	{
		void StopApproval(IDocument document);

		void StopApprovalByIndex(Guid documentId, int index);

		void UpdateApprovalElementsCycle(IDocument doc);

		int GetCurrentCycle(IDocument doc);

		void MoveApprovalElementsToHistory(int cycle, IDocument doc, IApprovalElement element);

		void CopyApprovalElementsToHistory(int cycle, IDocument doc, IApprovalElement element);

		void CancelActivities(IDocument document, bool all = true);

		void CancelApprovalPath(IDocument document);

		void CancelGroupActivities(Guid activityId, Guid approvalElementId);
	}
}
