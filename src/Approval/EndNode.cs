namespace Talneren.Approval
{
	using System.Collections.Generic;

	/// <summary>
	/// The end of a route: reaching it approves the document.
	/// </summary>
	public class EndNode : INode
	{
		public IList<ITransition> Inputs { get; } = new List<ITransition>();

		public IList<ITransition> Outputs { get; } = new List<ITransition>();

		public NodeType Type => NodeType.End;
	}
}
