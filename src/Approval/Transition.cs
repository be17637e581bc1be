namespace Talneren.Approval
{
	public class Transition : ITransition
	{
		public Transition(INode from, INode to)
		{
			From = from;
			To = to;
		}

		public INode From { get; }

		public INode To { get; }

		/// <summary>
		/// Adds one transition to the outputs of the first node and the inputs of the second.
		/// </summary>
		public static void LinkNodes(INode from, INode to)
		{
			var transition = new Transition(from, to);
			from.Outputs.Add(transition);
			to.Inputs.Add(transition);
		}
	}
}
