/*
 * A plain pair of a string Id and a Name.
 */
namespace Talneren.Approval.Bpm.Workflow
{
	public class ActivityCategory
	{
		public string Id { get; set; }
		public string Name { get; set; }
	}
}
