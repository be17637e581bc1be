namespace Talneren.Approval
{
	using System;

	/// <summary>
	/// Writes to a document's feed.
	/// </summary>
	public interface ISocialUtils
	{
		void AddMessage(string text, IDocument document, Guid contactId);
	}
}
