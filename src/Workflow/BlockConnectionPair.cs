/*
 * Holds one Block together with one Connection.
 */
namespace Talneren.Approval.Bpm.Workflow
{
	public class BlockConnectionPair
	{
		public Block Block { get;  set; }
		public Connection Connection { get; set; }
	}
}
