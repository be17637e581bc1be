namespace Talneren.Approval
{
	using System.Collections.Generic;

	/// <summary>
	/// A node of an approval route, linked to the others by transitions.
	/// </summary>
	public interface INode
	{
		IList<ITransition> Inputs { get; }

		IList<ITransition> Outputs { get; }

		NodeType Type { get; }
	}
}
