namespace Talneren.Approval
{
	/// <summary>
	/// A role that approval steps are given to.
	/// </summary>
	public interface IRole : IEntity
	{
	}
}
