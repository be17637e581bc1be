namespace Talneren.Approval
{
	/// <summary>
	/// A link from one route node to the next.
	/// </summary>
	public interface ITransition
	{
		INode From { get; }

		INode To { get; }
	}
}
