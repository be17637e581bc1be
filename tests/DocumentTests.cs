/*
 * Tests Document's writes: status and approval flags with the owner's reminder, the reset of the
 * card's approval, and the date and template fields. The constructor turns SmrIsNewRouteEnable off
 * and links a main file to a main version, whose IsApproved flag is expected to follow the
 * document's.
 */
namespace Talneren.Approval.Bpm.Tests
{
	using System;
	using BPMSoft.Core;

	public sealed class DocumentTests : IDisposable
	{
		readonly TestDatabase _db = new TestDatabase();
		readonly Guid _anna, _documentId, _versionId;
		readonly UserConnection _userConnection;

		public DocumentTests()
		{
			_db.SetSetting("SmrIsNewRouteEnable", false);
			_anna = _db.AddContact("Anna");
			_documentId = _db.AddDocument(_anna);
			var fileId = Guid.NewGuid();
			_versionId = Guid.NewGuid();
			_db.Execute("INSERT INTO SmrEntityMainFile (EntityId, FileId) VALUES (@p0, @p1)", _documentId, fileId);
			_db.Execute("INSERT INTO SmrFileVersion (Id, FileId, IsMain) VALUES (@p0, @p1, 1)", _versionId, fileId);
			_userConnection = _db.Connect(_anna);
		}

		public void Dispose() => _db.Dispose();

		int Flag(string sql, Guid id) => _db.Scalar<int>(sql, id);

		[Fact]
		public void StatusAndApprovalWriteTheStateTheFlagsAndTheReminder()
		{
			var document = new Document(_userConnection, _documentId);
			document.Status = DocumentStatus.InApproving;
			// Setting the status writes the matching document state at once.
			Assert.Equal(Constants.DocumentState.Approving, _db.DocumentState(_documentId));

			document.Status = DocumentStatus.Approved;
			document.IsApproved = true;
			Assert.True(document.IsApproved);
			// Approving also flags the main file version and sends the owner a reminder.
			Assert.Equal(1, Flag("SELECT IsApproved FROM SmrFileVersion WHERE Id = @p0", _versionId));
			Assert.Equal("Document D-1 approved", _db.Scalar<string>("SELECT SubjectCaption FROM Reminding WHERE ContactId = @p0", _anna));

			// A fresh Document on a new connection resets the state to Changes and clears both
			// flags.
			new Document(_db.Connect(_anna), _documentId).ResetDocumentCardApproveState();
			Assert.Equal(Constants.DocumentState.Changes, _db.DocumentState(_documentId));
			Assert.Equal(0, Flag("SELECT IsApproved FROM Document WHERE Id = @p0", _documentId));
			Assert.Equal(0, Flag("SELECT IsApproved FROM SmrFileVersion WHERE Id = @p0", _versionId));

			// With ru-RU the reminder caption comes in Russian. Contains is used because the
			// earlier reminder row is still there.
			new Document(_db.Connect(_anna, "ru-RU"), _documentId).SendRemindingToOwner(false);
			Assert.Contains("Документ D-1 не согласован", _db.Column<string>("SELECT SubjectCaption FROM Reminding WHERE ContactId = @p0", _anna));
		}

		[Fact]
		public void DateTemplateAndTemplateNameAreWritten()
		{
			var document = new Document(_userConnection, _documentId);
			var date = new DateTime(2026, 12, 1);
			var template = Guid.NewGuid();
			document.Date = date;
			document.TemplateId = template;
			// Setting TemplateId to Guid.Empty afterwards leaves the earlier template in the row,
			// as the assertion below expects.
			document.TemplateId = Guid.Empty;
			new DocumentUtils(_userConnection).UpdateDocumentTemplateName(_documentId, "Contract");

			Assert.Equal(date, _db.Scalar<DateTime>("SELECT Date FROM Document WHERE Id = @p0", _documentId));
			Assert.Equal(template, _db.Scalar<Guid>("SELECT TemplatePathId FROM Document WHERE Id = @p0", _documentId));
			Assert.Equal("Contract", _db.Scalar<string>("SELECT TemplateName FROM Document WHERE Id = @p0", _documentId));
			// Constructing a Document for an unknown id throws.
			Assert.Throws<Exception>(() => new Document(_userConnection, Guid.NewGuid()));
		}
	}
}
