namespace Talneren.Approval
{
	using System.Collections.Generic;

	/// <summary>
	/// The join after a parallel step: the route goes on once every element joined here has finished.
	/// </summary>
	public class LogicalElement : INode
	{
		public IList<ITransition> Inputs { get; } = new List<ITransition>();

		public IList<ITransition> Outputs { get; } = new List<ITransition>();

		public NodeType Type => NodeType.Logical;
	}
}
