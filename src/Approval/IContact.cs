namespace Talneren.Approval
{
	/// <summary>
	/// A contact that approval steps are given to.
	/// </summary>
	public interface IContact : IEntity
	{
	}
}
