/*
 * Tests ApprovalHistoryUtils on the approval cycles of one document with two live steps.
 * UpdateApprovalElementsCycle numbers each cycle. Copying to history keeps the live steps and
 * repoints running tasks to the copies; moving leaves no live steps. Stopping cancels tasks and
 * resets steps.
 */
namespace Talneren.Approval.Bpm.Tests
{
	using System;
	using BPMSoft.Core;

	public sealed class ApprovalHistoryUtilsTests : IDisposable
	{
		readonly TestDatabase _db = new TestDatabase();
		readonly Guid _documentId, _first, _second;
		readonly UserConnection _userConnection;

		public ApprovalHistoryUtilsTests()
		{
			var anna = _db.AddContact("Anna");
			_documentId = _db.AddDocument(anna);
			_first = AddStep(0);
			_second = AddStep(1);
			_userConnection = _db.Connect(anna);
		}

		public void Dispose() => _db.Dispose();

		/// <summary>
		/// Adds a live, not-started approval step at the given index for a random contact.
		/// </summary>
		Guid AddStep(int index)
		{
			var id = Guid.NewGuid();
			_db.Execute("INSERT INTO SmrApprovalPath (Id, DocumentId, \"Index\", StatusId, TypeId, ContactId) VALUES (@p0, @p1, @p2, @p3, @p4, @p5)",
				id, _documentId, index, Constants.ApprovalStatus.NotStarted, Constants.ElementType.Approval, Guid.NewGuid());
			return id;
		}

		/// <summary>
		/// Puts the step in work with a task.
		/// </summary>
		Guid RunStep(Guid stepId)
		{
			_db.Execute("UPDATE SmrApprovalPath SET StatusId = @p1 WHERE Id = @p0", stepId, Constants.ApprovalStatus.InWork);
			var id = Guid.NewGuid();
			_db.Execute("INSERT INTO Activity (Id, DocumentId, ApprovalElementId, StatusId) VALUES (@p0, @p1, @p2, @p3)",
				id, _documentId, stepId, Constants.ActivityStatus.NotStarted);
			return id;
		}

		/// <summary>
		/// Finds the history copy of the given cycle that the task now points to; the test reads
		/// Guid.Empty as no copy.
		/// </summary>
		Guid CopyOf(Guid taskId, int cycle) => _db.Scalar<Guid>(
			"SELECT P.Id FROM Activity A JOIN SmrApprovalPath P ON P.Id = A.ApprovalElementId WHERE A.Id = @p0 AND P.Cycle = @p1 AND P.IsHistory = 1",
			taskId, cycle);

		[Fact]
		public void EachCopiedCycleKeepsItsOwnTasksAndAMovedRouteLeavesNoLiveSteps()
		{
			var utils = new ApprovalHistoryUtils(_userConnection);
			var document = new Document(_userConnection, _documentId);
			var step = new ApprovalPathConstructor(_userConnection, document).GetElementById(_first);
			int Live() => _db.Scalar<int>("SELECT COUNT(*) FROM SmrApprovalPath WHERE DocumentId = @p0 AND IsHistory = 0", _documentId);

			// Each update advances the current cycle: 1 here, then 2 and 3 below.
			utils.UpdateApprovalElementsCycle(document);
			Assert.Equal(1, utils.GetCurrentCycle(document));
			var task1 = RunStep(_first);
			// Cycle 1 is copied while the first step runs, then the route is cancelled before the
			// next cycle.
			utils.CopyApprovalElementsToHistory(utils.GetCurrentCycle(document), document, step);
			utils.CancelApprovalPath(document);

			utils.UpdateApprovalElementsCycle(document);
			Assert.Equal(2, utils.GetCurrentCycle(document));
			var task2 = RunStep(_first);
			utils.CopyApprovalElementsToHistory(2, document, step);

			// Each task points to the copy of its own cycle, so a later copy does not take over an
			// earlier cycle's task.
			Assert.NotEqual(Guid.Empty, CopyOf(task1, 1));
			Assert.NotEqual(Guid.Empty, CopyOf(task2, 2));
			// Copies leave both live steps in place, and no row keeps a TempId.
			Assert.Equal(2, Live());
			Assert.Equal(0, _db.Scalar<int>("SELECT COUNT(*) FROM SmrApprovalPath WHERE TempId IS NOT NULL"));

			utils.UpdateApprovalElementsCycle(document);
			// Moving in cycle 3 leaves no live step. Both original rows remain, each with a
			// ParentId pointing to a cycle-3 history row.
			utils.MoveApprovalElementsToHistory(utils.GetCurrentCycle(document), document, step);
			Assert.Equal(0, Live());
			Assert.Equal(3, utils.GetLastCycle(document));
			Assert.Equal(2, _db.Scalar<int>("SELECT COUNT(*) FROM SmrApprovalPath P JOIN SmrApprovalPath H ON H.Id = P.ParentId WHERE P.Id IN (@p0, @p1) AND H.Cycle = 3",
				_first, _second));
		}

		[Fact]
		public void StoppingARouteCancelsItsOpenTasksAndResetsItsSteps()
		{
			var firstTask = RunStep(_first);
			var secondTask = RunStep(_second);
			// The first task is completed before the stop, and the assertion shows it is canceled
			// as well.
			_db.Execute("UPDATE Activity SET StatusId = @p1 WHERE Id = @p0", firstTask, Constants.ActivityStatus.Completed);

			new ApprovalHistoryUtils(_userConnection).StopApproval(new Document(_userConnection, _documentId));

			Assert.Equal(new[] { Constants.ActivityStatus.Canceled, Constants.ActivityStatus.Canceled },
				_db.Column<Guid>("SELECT StatusId FROM Activity WHERE Id IN (@p0, @p1)", firstTask, secondTask));
			// The task that was still open gets a completion time within the last minute.
			Assert.InRange(_db.Scalar<DateTime>("SELECT CompletionTime FROM Activity WHERE Id = @p0", secondTask),
				DateTime.Now.AddMinutes(-1), DateTime.Now);
			Assert.Equal(new[] { Constants.ApprovalStatus.NotStarted, Constants.ApprovalStatus.NotStarted },
				_db.Column<Guid>("SELECT StatusId FROM SmrApprovalPath WHERE DocumentId = @p0", _documentId));
		}
	}
}
