namespace Talneren.Approval
{
	/// <summary>
	/// A group that approval steps are given to.
	/// </summary>
	public interface IGroup : IEntity
	{
	}
}
