/*
 * Rebuilds an activity object from its Activity table row. It reads the linked document, approval
 * element, owner and result text, resolves the document through the class factory, and finds the
 * element in an approval path built for that document.
 */
namespace Talneren.Approval.Bpm
{
	using System;
	using System.Data;
	using System.Linq;

	using BPMSoft.Common;
	using BPMSoft.Core;
	using BPMSoft.Core.DB;
	using BPMSoft.Core.Factories;
	using Talneren.Approval.Bpm;

	public class ActivityStorage
	{
		private readonly UserConnection _userConnection;

		public ActivityStorage(UserConnection userConnection)
		{
			_userConnection = userConnection;
		}

		public IActivity Load(Guid id)
		{
			// These defaults stay when no row matches id, so a missing activity still yields an
			// object built on Guid.Empty ids and empty strings.
			var documentId = Guid.Empty;
			var approvalElementId = Guid.Empty;
			var resultPersonId = Guid.Empty;
			var resultDetails = "";
			var templateName = "";

			var select = new Select(_userConnection)
				.From("Activity")
				.Column("DocumentId")
				.Column("ApprovalElementId")
				.Column("OwnerId")
				.Column("DetailedResult")
				.Column("TemplateName")
				.Where("Id").IsEqual(Column.Parameter(id)) as Select;

			using (var dbExecutor = _userConnection.EnsureDBConnection())
			{
				using (IDataReader reader = select.ExecuteReader(dbExecutor))
				{
					if (reader.Read())
					{
						// A null foreign key becomes Guid.Empty instead of being passed to
						// GetGuid.
						documentId = reader.IsDBNull(0) 
							? Guid.Empty 
							: reader.GetGuid(0);

						approvalElementId = reader.IsDBNull(1)
							? Guid.Empty
							: reader.GetGuid(1);

						resultPersonId = reader.IsDBNull(2)
							? Guid.Empty
							: reader.GetGuid(2);

						resultDetails = reader.GetString(3);

						templateName = reader.GetString(4);
					}
				}
			}

			var document = ClassFactory.Get<Document>(
				new ConstructorArgument("userConnection", _userConnection),
				new ConstructorArgument("id", documentId));

			var path = new ApprovalPathConstructor(_userConnection, document);

			// The person is built from OwnerId, read into resultPersonId, so the activity's owner
			// is its result person.
			var person = new Contact(resultPersonId);
			var approvalElement = path.GetElementById(approvalElementId);

			var result = new Activity(id, document, person, templateName, resultDetails, approvalElement);

			return result;
		}
	}
}
