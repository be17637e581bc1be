/*
 * Four node kinds numbered 0 to 3: Start, Element, Logical, End.
 */
namespace Talneren.Approval
{
	public enum NodeType
	{
		Start,
		Element,
		Logical,
		End
	}
}
