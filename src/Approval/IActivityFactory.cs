namespace Talneren.Approval
{
	using System;
	using System.Collections.Generic;
	using BPMSoft.Core.Entities;

	/// <summary>
	/// Makes and closes the tasks of a route.
	/// </summary>
	public interface IActivityFactory
	{
		ICollection<Entity> CreateRouteActivities(IApprovalElement element, bool isProcess = false);

		void CompleteActivity(Guid activityId, Guid activityStatus, ElementType elementType, bool isApprove);

		IActivity CreateToWorkActivity(string comment);
	}
}
