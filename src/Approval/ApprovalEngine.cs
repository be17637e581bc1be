namespace Talneren.Approval.Impl
{
	using System;
	using System.Globalization;
	using System.Linq;
	using BPMSoft.Core.Entities;
	using Talneren.Approval.Bpm;

	/// <summary>
	/// Moves a document's approval route on. It keeps no state between calls: the route's steps and
	/// their tasks are the state.
	/// </summary>
	public class ApprovalEngine
	{
		private readonly IDocument _document;
		private readonly IActivityFactory _activityFactory;
		private readonly IApprovalHistoryUtils _historyUtils;
		private readonly ISocialUtils _socialUtils;

		public ApprovalEngine(IDocument document, IActivityFactory activityFactory,
			IApprovalHistoryUtils historyUtils, ISocialUtils socialUtils)
		{
			_document = document;
			_activityFactory = activityFactory;
			_historyUtils = historyUtils;
			_socialUtils = socialUtils;
		}

		/// <summary>
		/// Cancels the document's open tasks and sets its live route back to NotStarted.
		/// </summary>
		public void Stop()
		{
			_historyUtils.StopApproval(_document);
		}

		/// <summary>
		/// Runs the route from the node; unless it continues, the live steps start a new cycle.
		/// </summary>
		public void StartFrom(INode node, bool isProcess, bool isContinue)
		{
			if (!isContinue) {
				_historyUtils.UpdateApprovalElementsCycle(_document);
			}
			_document.Status = DocumentStatus.InApproving;
			Run(node, isProcess, null);
		}

		public void Approve(IActivity activity, string detailedResult, IActivity prevActivity,
			bool hasNotApproved, bool hasNotCompleted)
		{
			HandleAnswer(activity, detailedResult, prevActivity, hasNotApproved, hasNotCompleted, true);
		}

		public void NotApprove(IActivity activity, string detailedResult, IActivity prevActivity,
			bool hasNotApproved, bool hasNotCompleted)
		{
			HandleAnswer(activity, detailedResult, prevActivity, hasNotApproved, hasNotCompleted, false);
		}

		/// <summary>
		/// Closes the task, gives its step the outcome, and moves the route on from that step.
		/// </summary>
		private void HandleAnswer(IActivity activity, string detailedResult, IActivity prevActivity,
			bool hasNotApproved, bool hasNotCompleted, bool isApproved)
		{
			var element = activity.ApprovalElement;
			_activityFactory.CompleteActivity(activity.Id, Constants.ActivityStatus.Completed, element.ElementType, isApproved);
			if (element.WaitAllGroupMembers && prevActivity != null) {
				// The group's parent task closes when the last member has answered; one rejection
				// rejects the step.
				if (hasNotCompleted) {
					return;
				}
				isApproved = !hasNotApproved;
				_activityFactory.CompleteActivity(prevActivity.Id, Constants.ActivityStatus.Completed, element.ElementType, isApproved);
			} else if (element.Group.Id != Guid.Empty) {
				_historyUtils.CancelGroupActivities(activity.Id, element.Id);
			}
			element.Status = GetResultStatus(element.ElementType, isApproved);
			element.FactDate = DateTime.Now;
			element.Comment = detailedResult;
			element.Save();
			_socialUtils.AddMessage(GetResultMessage(element.Status, detailedResult), _document, activity.Owner.Id);
			if (isApproved) {
				GoOn(element);
				return;
			}
			var parallelElements = GetParallelElements(element);
			bool hasParallelInWork = parallelElements.Any(e => e.Status == ApprovalStatus.InWork);
			if (element.WaitAllBeforeStop && hasParallelInWork) {
				return;
			}
			if (hasParallelInWork) {
				_historyUtils.StopApprovalByIndex(_document.Id, element.Index);
			}
			EndRoute(false, element, detailedResult);
		}

		/// <summary>
		/// Starts an element, passes on through the start node and the joins, and ends the route at
		/// the end node.
		/// </summary>
		private void Run(INode node, bool isProcess, IApprovalElement lastElement)
		{
			switch (node.Type) {
				case NodeType.Element:
					StartElement((IApprovalElement)node, isProcess);
					break;
				case NodeType.End:
					EndRoute(true, lastElement, "");
					break;
				default:
					foreach (var transition in node.Outputs.ToList()) {
						Run(transition.To, isProcess, lastElement);
					}
					break;
			}
		}

		private void StartElement(IApprovalElement element, bool isProcess)
		{
			element.Status = ApprovalStatus.InWork;
			var activities = _activityFactory.CreateRouteActivities(element, isProcess);
			if (activities.Any()) {
				element.Deadline = activities.Max(a => a.GetTypedColumnValue<DateTime>("DueDate"));
			}
			element.Save();
		}

		/// <summary>
		/// Goes on from a finished element. A join waits while any element joined there is in work,
		/// and ends the route rejected if any of them was rejected.
		/// </summary>
		private void GoOn(IApprovalElement element)
		{
			foreach (var transition in element.Outputs) {
				var next = transition.To;
				if (next.Type == NodeType.Logical) {
					var joined = next.Inputs.Select(i => i.From).OfType<IApprovalElement>().ToList();
					if (joined.Any(e => e.Status == ApprovalStatus.InWork || e.Status == ApprovalStatus.NotStarted)) {
						continue;
					}
					var rejected = joined.FirstOrDefault(e => !IsPositive(e.Status));
					if (rejected != null) {
						EndRoute(false, element, rejected.Comment);
						continue;
					}
				}
				Run(next, false, element);
			}
		}

		/// <summary>
		/// The other elements of the element's parallel step.
		/// </summary>
		private static IApprovalElement[] GetParallelElements(IApprovalElement element)
		{
			return element.Outputs
				.Where(o => o.To.Type == NodeType.Logical)
				.SelectMany(o => o.To.Inputs.Select(i => i.From))
				.OfType<IApprovalElement>()
				.Where(e => e != element)
				.ToArray();
		}

		/// <summary>
		/// Puts the route in history and gives the document its outcome. IsApproved is set last,
		/// because under the route diagram it moves the diagram on.
		/// </summary>
		private void EndRoute(bool isApproved, IApprovalElement element, string detailedResult)
		{
			if (!isApproved) {
				_historyUtils.CancelActivities(_document, false);
			}
			if (element != null) {
				int cycle = _historyUtils.GetCurrentCycle(_document);
				if (_document.IsNewRoute) {
					_historyUtils.MoveApprovalElementsToHistory(cycle, _document, element);
				} else {
					_historyUtils.CopyApprovalElementsToHistory(cycle, _document, element);
					_historyUtils.CancelApprovalPath(_document);
				}
			}
			if (isApproved) {
				_document.Status = DocumentStatus.Approved;
			} else {
				_document.Status = DocumentStatus.NeedWork;
				_activityFactory.CreateToWorkActivity(detailedResult);
			}
			_document.IsApproved = isApproved;
		}

		private static bool IsPositive(ApprovalStatus status)
		{
			return status == ApprovalStatus.Approved || status == ApprovalStatus.Familiarized ||
				status == ApprovalStatus.Signed || status == ApprovalStatus.Completed;
		}

		private static ApprovalStatus GetResultStatus(ElementType elementType, bool isApproved)
		{
			switch (elementType) {
				case ElementType.Approval:
					return isApproved ? ApprovalStatus.Approved : ApprovalStatus.NotApproved;
				case ElementType.Reading:
					return isApproved ? ApprovalStatus.Familiarized : ApprovalStatus.NotFamiliarized;
				case ElementType.Signing:
					return isApproved ? ApprovalStatus.Signed : ApprovalStatus.NotSigned;
				default:
					return isApproved ? ApprovalStatus.Completed : ApprovalStatus.NotCompleted;
			}
		}

		/// <summary>
		/// The feed message of an answer: its outcome and its comment, in Russian for a Russian
		/// culture and in English otherwise.
		/// </summary>
		private static string GetResultMessage(ApprovalStatus status, string comment)
		{
			bool isRussian = CultureInfo.CurrentCulture.TwoLetterISOLanguageName == "ru";
			string outcome;
			switch (status) {
				case ApprovalStatus.Approved:
					outcome = isRussian ? "Согласовано" : "Approved";
					break;
				case ApprovalStatus.NotApproved:
					outcome = isRussian ? "Не согласовано" : "Not approved";
					break;
				case ApprovalStatus.Familiarized:
					outcome = isRussian ? "Ознакомлен" : "Read";
					break;
				case ApprovalStatus.NotFamiliarized:
					outcome = isRussian ? "Не ознакомлен" : "Not read";
					break;
				case ApprovalStatus.Signed:
					outcome = isRussian ? "Подписано" : "Signed";
					break;
				case ApprovalStatus.NotSigned:
					outcome = isRussian ? "Не подписано" : "Not signed";
					break;
				case ApprovalStatus.Completed:
					outcome = isRussian ? "Выполнено" : "Completed";
					break;
				default:
					outcome = isRussian ? "Не выполнено" : "Not completed";
					break;
			}
			return string.IsNullOrEmpty(comment) ? outcome : outcome + ": " + comment;
		}
	}
}
