namespace Talneren.Approval
{
	using System.Collections.Generic;

	/// <summary>
	/// The start of a route.
	/// </summary>
	public class StartNode : INode
	{
		public IList<ITransition> Inputs { get; } = new List<ITransition>();

		public IList<ITransition> Outputs { get; } = new List<ITransition>();

		public NodeType Type => NodeType.Start;
	}
}
