// The start: a short program that does the host platform's part. It opens the database and a user
// connection for the acting contact and makes the host's calls into the package, one command each.
using System;
using System.Globalization;
using System.IO;
using BPMSoft.Core;
using BPMSoft.Core.DB;
using BPMSoft.Core.Entities;
using Talneren.Approval.Bpm;
using Talneren.Approval.Bpm.Workflow;
using Constants = Talneren.Approval.Bpm.Constants;

// Four arguments are the minimum: database, contact id, command and the command's first argument;
// exit code 2 means bad usage, 1 a thrown error or an invalid route, 0 success.
if (args.Length < 4) {
	Console.Error.WriteLine("Usage: DATABASE CONTACT COMMAND ARGS\n" +
		"  save-route DOC FILE | validate DOC | start DOC | stop DOC | continue DOC\n" +
		"  process-done DOC true|false | edit-step DOC BLOCK ELEMENT COLUMN VALUE\n" +
		"  complete ACTIVITY RESULT [COMMENT] | child-units UNIT");
	return 2;
}
// The connection is opened before the try block and disposed when the program ends, after
// whichever return runs.
using var userConnection = new UserConnection(args[0], Guid.Parse(args[1]), CultureInfo.CurrentCulture);
try {
	string command = args[2];
	// child-units takes a unit rather than a document, so it returns before any document id is
	// parsed and prints no document at the end.
	if (command == "child-units") {
		foreach (var id in new AdministrationService(userConnection).GetChildAdminUnits(args[3])) {
			Console.WriteLine(id);
		}
		return 0;
	}
	// For complete, args[3] is the activity, args[4] the result and args[5] an optional comment
	// (empty when absent). The task is finished here, before the switch, and its DocumentId
	// becomes the document printed at the end. Every other command reads the document id from
	// args[3]; an argument that is not a Guid throws and ends with exit code 1.
	Guid documentId = command == "complete" ? CompleteActivity(userConnection, Guid.Parse(args[3]), Guid.Parse(args[4]),
		args.Length > 5 ? args[5] : "") : Guid.Parse(args[3]);
	switch (command) {
		case "save-route":
			string json = File.ReadAllText(args[4]);
			var workflowUtils = new WorkflowUtils(userConnection, documentId);
			workflowUtils.ProceedChanges(json);
			workflowUtils.SaveWorkflowByString(json);
			break;
		case "validate":
			var manager = new WorkflowManager(userConnection, documentId);
			var validation = manager.ValidateWorkflow();
			foreach (var error in validation.GlobalErrors) {
				Console.WriteLine(error);
			}
			foreach (var result in validation.Results) {
				foreach (var error in result.Errors) {
					// A new WorkflowValidator is made for each error only to turn that error into
					// readable text.
					Console.WriteLine($"{result.BlockName}: {new WorkflowValidator().ToReadableString(error)}");
				}
			}
			Console.WriteLine(validation.HasErrors ? "invalid" : "valid");
			return validation.HasErrors ? 1 : 0;
		case "start":
			new WorkflowManager(userConnection, documentId).StartWorkflow();
			break;
		case "stop":
			new WorkflowManager(userConnection, documentId).StopWorkflow();
			break;
		case "continue":
			new WorkflowManager(userConnection, documentId).ContinueWorkflow();
			break;
		case "process-done":
			// bool.Parse accepts only true or false, ignoring case; any other text throws and
			// gives exit code 1.
			new WorkflowManager(userConnection, documentId).HandleBlockCompletion(bool.Parse(args[4]));
			break;
		case "edit-step":
			// The arguments are BLOCK in args[4], ELEMENT in args[5], COLUMN in args[6] and VALUE
			// in args[7]. CommitElementChanges takes column and value first, then block and
			// element. The value is always passed as text.
			new WorkflowManager(userConnection, documentId).CommitElementChanges(args[6], args[7], args[4], args[5]);
			// The route form's save of the step's live row.
			var step = (Update)new Update(userConnection, "SmrApprovalPath")
				.Set(args[6], Column.Parameter(args[7]))
				.Where("DocumentId").IsEqual(Column.Parameter(documentId))
				.And("BlockId").IsEqual(Column.Parameter(args[4]))
				.And("ElementId").IsEqual(Column.Parameter(args[5]))
				.And("IsHistory").IsEqual(Column.Parameter(false));
			// The chain is cast to Update because the last And returns Query. Only the row with
			// IsHistory false for this document, block and element is changed, so history rows
			// keep their values.
			step.Execute();
			break;
		case "complete":
			// The work was done in CompleteActivity before the switch, so only the final print
			// remains.
			break;
		default:
			Console.Error.WriteLine($"Unknown command {command}");
			return 2;
	}
	PrintDocument(userConnection, documentId);
	return 0;
} catch (Exception exception) {
	Console.Error.WriteLine(exception.Message);
	return 1;
}

// The task card's save: the task completed with its result and comment.
static Guid CompleteActivity(UserConnection userConnection, Guid activityId, Guid resultId, string comment)
{
	// GetEntity gives null when no task has this id; that becomes an exception, which the caller's
	// catch turns into exit code 1.
	var activity = new EntitySchemaQuery(userConnection.EntitySchemaManager, "Activity").GetEntity(userConnection, activityId)
		?? throw new InvalidOperationException($"Activity {activityId} not found.");
	// Status, result and comment are set before CheckOwner and the save, so both receive the task
	// with these values.
	activity.SetColumnValue("StatusId", Constants.ActivityStatus.Completed);
	activity.SetColumnValue("ResultId", resultId);
	activity.SetColumnValue("DetailedResult", comment);
	ApprovalUtils.CheckOwner(activity);
	activity.Save(false, true);
	// Runs only after the save, with the task as just written.
	ApprovalUtils.ApproveOnActivitySaved(activity);
	return activity.GetTypedColumnValue<Guid>("DocumentId");
}

// The document's state and its tasks.
static void PrintDocument(UserConnection userConnection, Guid documentId)
{
	var document = new Select(userConnection).Column("Number").Column("StateId").Column("IsApproved")
		.From("Document").Where("Id").IsEqual(Column.Parameter(documentId));
	using (var dbExecutor = userConnection.EnsureDBConnection())
	using (var reader = document.ExecuteReader(dbExecutor)) {
		// If no document row exists, Read returns false and the GetString after it throws, so the
		// program ends with exit code 1.
		reader.Read();
		// A null StateId is passed to NameOf as Guid.Empty.
		Console.WriteLine($"Document {reader.GetString(0)}: {NameOf(typeof(Constants.DocumentState), reader.IsDBNull(1) ? Guid.Empty : reader.GetGuid(1))}, " +
			$"approved: {reader.GetBoolean(2)}");
	}
	// The left outer join keeps tasks that have no owner contact; for those, the owner name prints
	// as empty text.
	var tasks = new Select(userConnection).Column("A", "Id").Column("C", "Name").Column("A", "Title").Column("A", "StatusId")
		.Column("A", "StartDate").Column("A", "DueDate")
		.From("Activity").As("A")
		.Join(JoinType.LeftOuter, "Contact").As("C").On("A", "OwnerId").IsEqual("C", "Id")
		.Where("A", "DocumentId").IsEqual(Column.Parameter(documentId));
	using (var dbExecutor = userConnection.EnsureDBConnection())
	using (var reader = tasks.ExecuteReader(dbExecutor)) {
		while (reader.Read()) {
			// Start and due dates are printed with GetValue, as they are stored, without
			// formatting.
			Console.WriteLine($"  {reader.GetGuid(0)}  {(reader.IsDBNull(1) ? "" : reader.GetString(1))}  {reader.GetString(2)}  " +
				$"{NameOf(typeof(Constants.ActivityStatus), reader.GetGuid(3))}  {reader.GetValue(4)}  {reader.GetValue(5)}");
		}
	}
}

// The name of a constant id in one of the package's sets.
static string NameOf(Type set, Guid id)
{
	// Reads the public fields of the constants class by reflection and returns the name of the
	// first field whose value equals the id. With no match the Guid text is printed instead, so an
	// unknown status still shows.
	foreach (var field in set.GetFields()) {
		if (field.GetValue(null) is Guid value && value == id) {
			return field.Name;
		}
	}
	return id.ToString();
}
