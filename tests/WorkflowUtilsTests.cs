/*
 * Drives WorkflowUtils against a real TestDatabase. One test saves a route, starts it, edits it
 * and checks that the active approval rows follow the edit. The other checks that a filtered
 * connection is followed only when the document matches. Anna owns the documents and is the
 * current user, while Boris and Vera are approvers. xUnit builds a fresh instance, and so a fresh
 * database, for each test and disposes it afterwards.
 */
namespace Talneren.Approval.Bpm.Tests
{
	using System;
	using System.Linq;
	using BPMSoft.Core;
	using Talneren.Approval.Bpm.Workflow;
	using Constants = Talneren.Approval.Bpm.Constants;

	public sealed class WorkflowUtilsTests : IDisposable
	{
		readonly TestDatabase _db = new TestDatabase();
		readonly Guid _anna, _boris, _vera;
		readonly UserConnection _userConnection;

		public WorkflowUtilsTests()
		{
			_anna = _db.AddContact("Anna");
			_boris = _db.AddContact("Boris");
			_vera = _db.AddContact("Vera");
			_userConnection = _db.Connect(_anna);
		}

		public void Dispose() => _db.Dispose();

		[Fact]
		public void SavingAChangedDiagramSyncsTheActiveBlocksSteps()
		{
			var document = _db.AddDocument(_anna);
			TestDatabase.SaveRoute(_userConnection, document, TestDatabase.Route(TestDatabase.Step("boris", _boris, 0), TestDatabase.Step("vera", _vera, 1)));
			// Starting the workflow creates the SmrApprovalPath rows that the second save then has
			// to update rather than merely insert.
			new WorkflowManager(_userConnection, document).StartWorkflow();

			var changed = new WorkflowUtils(_userConnection, document).LoadWorkflow();
			var steps = changed.Blocks.Single(b => b.Id == "task").Parameters.Elements;
			// Boris's step changes duration from 8 to 16, approver to Vera and status to
			// Postponed. Vera's step is removed, and Gleb is added at index 1 with a preset BpmId.
			steps.Single(e => e.Id == "boris").Duration = 16;
			steps.Single(e => e.Id == "boris").MemberId = _vera.ToString();
			steps.Single(e => e.Id == "boris").Status = Constants.ApprovalStatus.Postponed.ToString();
			steps.RemoveAll(e => e.Id == "vera");
			var gleb = TestDatabase.Step("gleb", _db.AddContact("Gleb"), 1);
			gleb.BpmId = Guid.NewGuid();
			steps.Add(gleb);
			TestDatabase.SaveRoute(_userConnection, document, changed);

			// Only rows with IsHistory = 0 form the active route, so the removed step must be gone
			// from them. Ordering by Index puts gleb second.
			Assert.Equal(new[] { "boris", "gleb" }, _db.Column<string>(
				"SELECT ElementId FROM SmrApprovalPath WHERE DocumentId = @p0 AND IsHistory = 0 ORDER BY \"Index\"", document));
			Assert.Equal(16, _db.Scalar<int>("SELECT Duration FROM SmrApprovalPath WHERE ElementId = 'boris'"));
			Assert.Equal(_vera, _db.Scalar<Guid>("SELECT ContactId FROM SmrApprovalPath WHERE ElementId = 'boris'"));
			Assert.Equal(Constants.ApprovalStatus.Postponed, _db.Scalar<Guid>("SELECT StatusId FROM SmrApprovalPath WHERE ElementId = 'boris'"));
			// The new step's row takes the BpmId set in the diagram as its Id.
			Assert.Equal(gleb.BpmId, _db.Scalar<Guid>("SELECT Id FROM SmrApprovalPath WHERE ElementId = 'gleb'"));
			// Reloading shows the stored diagram carries the new duration too; Blocks[1] is the
			// task block built by Route.
			Assert.Equal(16, new WorkflowUtils(_userConnection, document).LoadWorkflow().Blocks[1].Parameters.Elements[0].Duration);
		}

		[Fact]
		public void ConnectionWithAFilterIsFollowedOnlyWhenTheDocumentMatches()
		{
			var workflow = TestDatabase.Route(TestDatabase.Step("boris", _boris, 0));
			// With c3 made neutral, the expected path is the filtered c2 when the document
			// matches, otherwise c3.
			workflow.Connections.Single(c => c.Id == "c3").Type = "neutral";
			// The enabled filter compares the document's Number column with the parameter D-1.
			workflow.Connections.Single(c => c.Id == "c2").Filter = new ConnectionFilter {
				Enabled = true,
				Config = "{\"filterType\":6,\"logicalOperation\":0,\"items\":{\"number\":{\"filterType\":1,\"comparisonType\":3," +
					"\"leftExpression\":{\"columnPath\":\"Number\"},\"rightExpression\":{\"parameter\":{\"value\":\"D-1\"}}}}}"
			};
			workflow.Blocks.Single(b => b.Id == "task").Result = "positive";

			string NextBlock(string number)
			{
				// Each call adds a new document with the given number, so D-1 and D-2 are separate
				// documents under the same route.
				var utils = new WorkflowUtils(_userConnection, _db.AddDocument(_anna, number));
				utils.PrepareWorkflow(workflow);
				return utils.GetNextBlocksWithConnections(workflow, "task").Single().Block.Id;
			}

			Assert.Equal("approved", NextBlock("D-1"));
			Assert.Equal("rejected", NextBlock("D-2"));
			// Once its target block is disabled, the matching c2 is not followed, so D-1 also
			// lands on rejected.
			workflow.Blocks.Single(b => b.Id == "approved").Enabled = false;
			Assert.Equal("rejected", NextBlock("D-1"));
		}
	}
}
