/*
 * Runs approval routes end to end on a fresh test database per test. A diagram built by
 * TestDatabase.Route and Step is saved for a document and started through WorkflowManager under
 * the owner's connection. Each open task is then completed under its assignee's own connection.
 * Steps with the same index run in parallel, and the next index waits for them. Assertions read
 * back document state, tasks, history rows, feed messages, reminders and the SmrApprovalProgress
 * state; some tests add a second document to check a variant without disturbing the first.
 */
namespace Talneren.Approval.Bpm.Tests
{
	using System;
	using System.Linq;
	using System.Threading.Tasks;
	using BPMSoft.Core;
	using Newtonsoft.Json;
	using Talneren.Approval.Bpm.Workflow;
	using Constants = Talneren.Approval.Bpm.Constants;

	/// <summary>
	/// Routes run as the host runs them: the route diagram started through WorkflowManager, and
	/// each task saved by its owner through ApprovalUtils.
	/// </summary>
	public sealed class RouteTests : IDisposable
	{
		readonly TestDatabase _db = new TestDatabase();
		/// <summary>
		/// The owner and two approvers. _owner is the owner's connection, used to save, start, stop
		/// and continue routes.
		/// </summary>
		readonly Guid _anna, _boris, _vera, _document;
		readonly UserConnection _owner;

		public RouteTests()
		{
			_anna = _db.AddContact("Anna");
			_boris = _db.AddContact("Boris");
			_vera = _db.AddContact("Vera");
			_document = _db.AddDocument(_anna);
			_owner = _db.Connect(_anna);
		}

		public void Dispose() => _db.Dispose();

		/// <summary>
		/// Saving comes first; the start works on the stored route of the document.
		/// </summary>
		void Start(Workflow workflow)
		{
			TestDatabase.SaveRoute(_owner, _document, workflow);
			new WorkflowManager(_owner, _document).StartWorkflow();
		}

		/// <summary>
		/// Completes the contact's open task under that contact's own connection, since only the
		/// assignee or the controller may close it.
		/// </summary>
		void Answer(Guid contactId, Guid resultId, string comment = "") =>
			TestDatabase.Complete(_db.Connect(contactId), _db.OpenTask(_document, contactId), resultId, comment);

		Workflow SavedRoute() => new WorkflowUtils(_owner, _document).LoadWorkflow();

		/// <summary>
		/// The diagram as it was put in history last; an ended route's live diagram is unlocked.
		/// </summary>
		Workflow HistoryRoute() => JsonConvert.DeserializeObject<Workflow>(_db.Scalar<string>(
			"SELECT Config FROM SmrApprovalPathV2 WHERE DocumentId = @p0 AND IsHistory = 1 ORDER BY Iteration DESC LIMIT 1", _document));

		/// <summary>
		/// Reads the route's progress state. documentId defaults to the main document, so
		/// second-document cases can pass their own.
		/// </summary>
		Guid RouteState(Guid? documentId = null) =>
			_db.Scalar<Guid>("SELECT SmrDocumentStateId FROM SmrApprovalProgress WHERE SmrDocumentId = @p0", documentId ?? _document);

		/// <summary>
		/// Counts the document's tasks still in NotStarted status, which is how these rows hold
		/// open tasks.
		/// </summary>
		int OpenTasks() => _db.Scalar<int>("SELECT COUNT(*) FROM Activity WHERE DocumentId = @p0 AND StatusId = @p1",
			_document, Constants.ActivityStatus.NotStarted);

		[Fact]
		public void SequentialStepsApprovedToTheEnd()
		{
			// Indexes 0 and 1 make two sequential steps.
			Start(TestDatabase.Route(TestDatabase.Step("boris", _boris, 0), TestDatabase.Step("vera", _vera, 1)));

			var task = _db.OpenTask(_document, _boris);
			Assert.Equal("Approve the document D-1", _db.Scalar<string>("SELECT Title FROM Activity WHERE Id = @p0", task));
			// The start is read back and the due date is compared against it, so only the start
			// needs a clock tolerance; the due time must be exactly 8 hours later.
			var start = _db.Scalar<DateTime>("SELECT StartDate FROM Activity WHERE Id = @p0", task);
			Assert.True((DateTime.Now - start).Duration() < TimeSpan.FromMinutes(1));
			Assert.Equal(start.AddHours(8), _db.Scalar<DateTime>("SELECT DueDate FROM Activity WHERE Id = @p0", task));
			Assert.Equal(Constants.DocumentState.Approving, _db.DocumentState(_document));
			// The second step has no task until the first is answered; Guid.Empty means none.
			Assert.Equal(Guid.Empty, _db.OpenTask(_document, _vera));

			Answer(_boris, Constants.ActivityResult.Approved, "Fine");
			Assert.Equal(Constants.ActivityResult.Approved, _db.Scalar<Guid>("SELECT ResultId FROM Activity WHERE Id = @p0", task));
			Answer(_vera, Constants.ActivityResult.Approved, "Agreed");

			Assert.Equal(Constants.DocumentState.Approved, _db.DocumentState(_document));
			Assert.Equal(1, _db.Scalar<int>("SELECT IsApproved FROM Document WHERE Id = @p0", _document));
			Assert.Equal("Document D-1 approved", _db.Scalar<string>("SELECT SubjectCaption FROM Reminding WHERE ContactId = @p0", _anna));
			// Each answer leaves one feed message with its result and comment, and rowid gives
			// their insertion order.
			Assert.Equal(new[] { "<p>Approved: Fine</p>", "<p>Approved: Agreed</p>" },
				_db.Column<string>("SELECT Message FROM SocialMessage WHERE EntityId = @p0 ORDER BY rowid", _document));
			// Ended steps are kept as history rows with Approved status, and no live rows remain.
			Assert.Equal(new[] { "boris", "vera" }, _db.Column<string>(
				"SELECT ElementId FROM SmrApprovalPath WHERE DocumentId = @p0 AND IsHistory = 1 AND StatusId = @p1 ORDER BY \"Index\"",
				_document, Constants.ApprovalStatus.Approved));
			Assert.Equal(0, _db.Scalar<int>("SELECT COUNT(*) FROM SmrApprovalPath WHERE DocumentId = @p0 AND IsHistory = 0", _document));
			var route = HistoryRoute();
			// The stop block "approved" and the connection "c2" of the built diagram are marked
			// passed in the diagram put in history.
			Assert.True(route.Blocks.Single(b => b.Id == "approved").IsPassed);
			Assert.True(route.Connections.Single(c => c.Id == "c2").IsPassed);
			Assert.Equal(Talneren.Approval.Bpm.Workflow.Constants.RouteState.Ended, RouteState());
		}

		[Fact]
		public void RejectionFollowsTheNegativeConnectionAndGivesTheOwnerRework()
		{
			Start(TestDatabase.Route(TestDatabase.Step("boris", _boris, 0), TestDatabase.Step("vera", _vera, 1)));

			// A rejection by the first step ends approval at once.
			Answer(_boris, Constants.ActivityResult.NotApproved, "Redo the figures");

			Assert.Equal(Constants.DocumentState.NeedWork, _db.DocumentState(_document));
			Assert.Equal(0, _db.Scalar<int>("SELECT IsApproved FROM Document WHERE Id = @p0", _document));
			// The owner gets a rework task whose description is the rejecting comment; the later
			// step never gets a task.
			var rework = _db.OpenTask(_document, _anna);
			Assert.Equal("Process comments on document D-1", _db.Scalar<string>("SELECT Title FROM Activity WHERE Id = @p0", rework));
			Assert.Equal("Redo the figures", _db.Scalar<string>("SELECT Description FROM Activity WHERE Id = @p0", rework));
			Assert.Equal(Guid.Empty, _db.OpenTask(_document, _vera));
			// The history diagram marks the negative stop block passed and the positive one not.
			Assert.True(HistoryRoute().Blocks.Single(b => b.Id == "rejected").IsPassed);
			Assert.False(HistoryRoute().Blocks.Single(b => b.Id == "approved").IsPassed);
			Assert.Equal("Document D-1 not approved", _db.Scalar<string>("SELECT SubjectCaption FROM Reminding WHERE ContactId = @p0", _anna));
		}

		[Fact]
		public void ParallelStepJoinsAndStopsOnARejectionThatDoesNotWait()
		{
			var gleb = _db.AddContact("Gleb");
			// Two steps at index 0 run together; the step at index 1 opens only after both have
			// approved.
			Start(TestDatabase.Route(TestDatabase.Step("boris", _boris, 0), TestDatabase.Step("vera", _vera, 0), TestDatabase.Step("gleb", gleb, 1)));
			Assert.NotEqual(Guid.Empty, _db.OpenTask(_document, _vera));

			Answer(_boris, Constants.ActivityResult.Approved);
			Assert.Equal(Guid.Empty, _db.OpenTask(_document, gleb));
			Answer(_vera, Constants.ActivityResult.Approved);
			Assert.NotEqual(Guid.Empty, _db.OpenTask(_document, gleb));

			// On a second document, a parallel rejection without WaitAll sends the document to
			// rework and cancels the other parallel task.
			var second = _db.AddDocument(_anna, "D-2");
			TestDatabase.SaveRoute(_owner, second, TestDatabase.Route(TestDatabase.Step("boris", _boris, 0), TestDatabase.Step("vera", _vera, 0)));
			new WorkflowManager(_owner, second).StartWorkflow();
			var veraTask = _db.OpenTask(second, _vera);
			TestDatabase.Complete(_db.Connect(_boris), _db.OpenTask(second, _boris), Constants.ActivityResult.NotApproved);

			Assert.Equal(Constants.DocumentState.NeedWork, _db.DocumentState(second));
			Assert.Equal(Constants.ActivityStatus.Canceled, _db.Scalar<Guid>("SELECT StatusId FROM Activity WHERE Id = @p0", veraTask));
		}

		[Fact]
		public void ParallelRejectionThatWaitsLetsTheJoinDecide()
		{
			var boris = TestDatabase.Step("boris", _boris, 0);
			// WaitAll on the rejecting step keeps the route waiting for its parallel partner.
			boris.WaitAll = true;
			Start(TestDatabase.Route(boris, TestDatabase.Step("vera", _vera, 0)));

			Answer(_boris, Constants.ActivityResult.NotApproved, "No");
			// After the rejection the document stays in approval and the partner's task stays
			// open.
			Assert.Equal(Constants.DocumentState.Approving, _db.DocumentState(_document));
			Assert.NotEqual(Guid.Empty, _db.OpenTask(_document, _vera));

			Answer(_vera, Constants.ActivityResult.Approved);
			// Once the partner approves, the join still ends in rework, and the owner's rework
			// task carries the rejection comment.
			Assert.Equal(Constants.DocumentState.NeedWork, _db.DocumentState(_document));
			Assert.Equal("No", _db.Scalar<string>("SELECT Description FROM Activity WHERE OwnerId = @p0", _anna));
		}

		/// <summary>
		/// Creates a team unit with one user unit per contact joined to it; with no contacts the
		/// team is empty.
		/// </summary>
		Guid AddGroup(params Guid[] contacts)
		{
			var group = _db.AddUnit("Lawyers", SysAdminUnitType.Team);
			foreach (var contact in contacts) {
				_db.AddToRole(_db.AddUnit("user", SysAdminUnitType.User, contactId: contact), group);
			}
			return group;
		}

		[Fact]
		public void GroupThatWaitsForAllClosesItsParentTaskOnTheLastAnswer()
		{
			// "SysAdminUnit" makes the step target a group. With WaitAllGroup, each member's task
			// hangs under one shared parent task.
			var step = TestDatabase.Step("lawyers", AddGroup(_boris, _vera), 0, "SysAdminUnit");
			step.WaitAllGroup = true;
			Start(TestDatabase.Route(step));
			var parent = _db.Scalar<Guid>("SELECT ParentId FROM Activity WHERE OwnerId = @p0", _boris);
			Assert.Equal(parent, _db.Scalar<Guid>("SELECT ParentId FROM Activity WHERE OwnerId = @p0", _vera));

			// The first answer, a rejection, leaves the parent open and the route in approval.
			Answer(_boris, Constants.ActivityResult.NotApproved);
			Assert.Equal(Constants.ActivityStatus.NotStarted, _db.Scalar<Guid>("SELECT StatusId FROM Activity WHERE Id = @p0", parent));
			Assert.Equal(Constants.DocumentState.Approving, _db.DocumentState(_document));

			// The last answer closes the parent with the rejected result, and the document goes to
			// rework.
			Answer(_vera, Constants.ActivityResult.Approved);
			Assert.Equal(Constants.ActivityResult.NotApproved, _db.Scalar<Guid>("SELECT ResultId FROM Activity WHERE Id = @p0", parent));
			Assert.Equal(Constants.DocumentState.NeedWork, _db.DocumentState(_document));

			// A WaitAllGroup step on an empty team is expected to leave the document in approval
			// with exactly one task row.
			var empty = TestDatabase.Step("nobody", AddGroup(), 0, "SysAdminUnit");
			empty.WaitAllGroup = true;
			var second = _db.AddDocument(_anna, "D-2");
			TestDatabase.SaveRoute(_owner, second, TestDatabase.Route(empty));
			new WorkflowManager(_owner, second).StartWorkflow();
			Assert.Equal(Constants.DocumentState.Approving, _db.DocumentState(second));
			Assert.Equal(1, _db.Scalar<int>("SELECT COUNT(*) FROM Activity WHERE DocumentId = @p0", second));
		}

		[Fact]
		public void GroupThatTakesTheFirstAnswerCancelsTheOthers()
		{
			// Without WaitAllGroup the first answer decides the step.
			Start(TestDatabase.Route(TestDatabase.Step("lawyers", AddGroup(_boris, _vera), 0, "SysAdminUnit")));
			var veraTask = _db.OpenTask(_document, _vera);

			Answer(_boris, Constants.ActivityResult.Approved);

			// The other member's task is canceled and stamped with a completion time within the
			// last minute.
			Assert.Equal(Constants.ActivityStatus.Canceled, _db.Scalar<Guid>("SELECT StatusId FROM Activity WHERE Id = @p0", veraTask));
			Assert.InRange(_db.Scalar<DateTime>("SELECT CompletionTime FROM Activity WHERE Id = @p0", veraTask),
				DateTime.Now.AddMinutes(-1), DateTime.Now);
			// The step row takes the answering member as its contact.
			Assert.Equal(_boris, _db.Scalar<Guid>("SELECT ContactId FROM SmrApprovalPath WHERE ElementId = 'lawyers'"));
			Assert.Equal(Constants.DocumentState.Approved, _db.DocumentState(_document));
		}

		[Fact]
		public void RoleStepGoesToTheHeadsOfTheRolesUser()
		{
			// The owner's user sits in a department whose manager unit holds another approver's
			// user, and the role maps to the document's Owner column.
			var department = _db.AddUnit("Sales", SysAdminUnitType.Department);
			_db.AddToRole(_db.AddUnit("anna", SysAdminUnitType.User, contactId: _anna), department);
			var heads = _db.AddUnit("Sales heads", SysAdminUnitType.Manager, department);
			_db.AddToRole(_db.AddUnit("vera", SysAdminUnitType.User, contactId: _vera), heads);
			var ownerRole = Guid.NewGuid();
			_db.Execute("INSERT INTO SmrRole (Id, Name, ColumnName) VALUES (@p0, 'Owner', 'Owner')", ownerRole);

			Start(TestDatabase.Route(TestDatabase.Step("head", ownerRole, 0, "SmrRole")));
			// The role step goes to the head found through the owner's department.
			Assert.NotEqual(Guid.Empty, _db.OpenTask(_document, _vera));

			// This document's owner has a user in no unit, so there are no heads, and starting its
			// route throws InvalidOperationException mentioning NoLeaders.
			var other = _db.AddDocument(_boris, "D-2");
			_db.AddUnit("boris", SysAdminUnitType.User, contactId: _boris);
			TestDatabase.SaveRoute(_owner, other, TestDatabase.Route(TestDatabase.Step("head", ownerRole, 0, "SmrRole")));
			var error = Assert.Throws<InvalidOperationException>(() => new WorkflowManager(_owner, other).StartWorkflow());
			Assert.Contains("NoLeaders", error.Message);
		}

		[Fact]
		public async Task AbsentApproversTaskGoesToTheDeputy()
		{
			// A calendar open around the clock every day, plus an absence from yesterday to
			// tomorrow in UTC with a deputy, makes the approver absent now.
			var calendar = _db.AddCalendar(Enum.GetValues<DayOfWeek>(), ("00:00", "23:59"));
			_db.Execute("UPDATE Contact SET CalendarId = @p0 WHERE Id = @p1", calendar, _boris);
			_db.Execute("INSERT INTO SmrAbsence (CalendarId, DeputyId, StartDate, EndDate) VALUES (@p0, @p1, @p2, @p3)",
				calendar, _vera, DateTime.UtcNow.AddDays(-1).ToString("yyyy-MM-dd HH:mm:ss"), DateTime.UtcNow.AddDays(1).ToString("yyyy-MM-dd HH:mm:ss"));

			Start(TestDatabase.Route(TestDatabase.Step("boris", _boris, 0)));

			// The deputy gets the task with SubstitutedId set to the absent approver, and the
			// deputy's answer approves the document.
			var task = _db.OpenTask(_document, _vera);
			Assert.Equal(_boris, _db.Scalar<Guid>("SELECT SubstitutedId FROM Activity WHERE Id = @p0", task));
			Answer(_vera, Constants.ActivityResult.Approved);
			Assert.Equal(Constants.DocumentState.Approved, _db.DocumentState(_document));

			// Now the deputy is absent too, with the first approver as deputy, so each deputizes
			// for the other.
			var veraCalendar = _db.AddCalendar(Enum.GetValues<DayOfWeek>(), ("00:00", "23:59"));
			_db.Execute("UPDATE Contact SET CalendarId = @p0 WHERE Id = @p1", veraCalendar, _vera);
			_db.Execute("INSERT INTO SmrAbsence (CalendarId, DeputyId, StartDate, EndDate) VALUES (@p0, @p1, @p2, @p3)",
				veraCalendar, _boris, DateTime.UtcNow.AddDays(-1).ToString("yyyy-MM-dd HH:mm:ss"), DateTime.UtcNow.AddDays(1).ToString("yyyy-MM-dd HH:mm:ss"));
			var second = _db.AddDocument(_anna, "D-2");
			TestDatabase.SaveRoute(_owner, second, TestDatabase.Route(TestDatabase.Step("boris", _boris, 0)));
			// The start runs on a pool thread with a one-minute limit. A substitution that never
			// settles then fails the test with a TimeoutException instead of hanging it.
			await Task.Run(() => new WorkflowManager(_owner, second).StartWorkflow()).WaitAsync(TimeSpan.FromMinutes(1));
			// The task is expected to stay with the deputy after one substitution, not be passed
			// back.
			Assert.Equal(_boris, _db.Scalar<Guid>("SELECT SubstitutedId FROM Activity WHERE Id = @p0", _db.OpenTask(second, _vera)));
		}

		[Fact]
		public void OnlyTheOwnerOrTheControllerClosesATask()
		{
			Start(TestDatabase.Route(TestDatabase.Step("boris", _boris, 0)));
			var task = _db.OpenTask(_document, _boris);

			// Another contact's connection is refused with an exception, and the task stays open.
			var error = Assert.Throws<Exception>(() => TestDatabase.Complete(_db.Connect(_vera), task, Constants.ActivityResult.Approved));
			Assert.Equal("Только ответственный может завершить активность по согласованию.", error.Message);
			Assert.Equal(task, _db.OpenTask(_document, _boris));

			// Naming that contact as the task's controller lets the same call complete it.
			_db.Execute("UPDATE Activity SET ControllerId = @p0 WHERE Id = @p1", _vera, task);
			TestDatabase.Complete(_db.Connect(_vera), task, Constants.ActivityResult.Approved);
			Assert.Equal(Constants.DocumentState.Approved, _db.DocumentState(_document));
		}

		[Fact]
		public void StoppedRouteContinuesWithNewTasks()
		{
			Start(TestDatabase.Route(TestDatabase.Step("boris", _boris, 0)));
			var first = _db.OpenTask(_document, _boris);

			// Stopping cancels the open task, sets the progress state to Stoped and marks the task
			// block IsStop in the saved diagram.
			new WorkflowManager(_owner, _document).StopWorkflow();
			Assert.Equal(Constants.ActivityStatus.Canceled, _db.Scalar<Guid>("SELECT StatusId FROM Activity WHERE Id = @p0", first));
			Assert.Equal(Talneren.Approval.Bpm.Workflow.Constants.RouteState.Stoped, RouteState());
			Assert.True(SavedRoute().Blocks.Single(b => b.Id == "task").IsStop);

			// Continuing creates a new task rather than reopening the canceled one, and returns
			// the state to InProgress.
			new WorkflowManager(_owner, _document).ContinueWorkflow();
			var second = _db.OpenTask(_document, _boris);
			Assert.NotEqual(Guid.Empty, second);
			Assert.NotEqual(first, second);
			Assert.Equal(Talneren.Approval.Bpm.Workflow.Constants.RouteState.InProgress, RouteState());
			Answer(_boris, Constants.ActivityResult.Approved);
			Assert.Equal(Constants.DocumentState.Approved, _db.DocumentState(_document));

			// On a second document, a false completion of the waited process block leaves "sign"
			// stopped.
			var other = _db.AddDocument(_anna, "D-2");
			TestDatabase.SaveRoute(_owner, other, ProcessRoute(true));
			new WorkflowManager(_owner, other).StartWorkflow();
			new WorkflowManager(_owner, other).HandleBlockCompletion(false);
			var stopped = new WorkflowUtils(_owner, other).LoadWorkflow();
			Assert.True(stopped.Blocks.Single(b => b.Id == "sign").IsStop);
			// A negative stop block with a connection from "sign" is added and saved.
			// ContinueWorkflow then ends the route, and "sign" is not marked passed in the live
			// diagram.
			stopped.Blocks.Add(new Block { Id = "rejected", Name = "Rejected", Type = "stop", Enabled = true, Result = "negative" });
			stopped.Connections.Add(new Connection { Id = "c3", From = "sign", To = "rejected", Type = "negative", Enabled = true });
			new WorkflowUtils(_owner, other).SaveWorkflow(stopped);
			new WorkflowManager(_owner, other).ContinueWorkflow();
			Assert.Equal(Talneren.Approval.Bpm.Workflow.Constants.RouteState.Ended, RouteState(other));
			Assert.False(new WorkflowUtils(_owner, other).LoadWorkflow().Blocks.Single(b => b.Id == "sign").IsPassed);
		}

		/// <summary>
		/// Start block, one process block running SignProcess, and a positive stop block;
		/// isNeedToWait decides whether the route waits for the process to report back.
		/// </summary>
		static Workflow ProcessRoute(bool isNeedToWait) => new Workflow {
			Blocks = new[] {
				new Block { Id = "start-block", Name = "Start", Type = "start", Enabled = true },
				new Block {
					Id = "sign", Name = "Sign", Type = "process", Enabled = true,
					Parameters = new Parameters { ProcessElement = new ProcessElement { Id = "p", Name = "SignProcess", IsParameterEnabled = true, IsNeedToWait = isNeedToWait } }
				},
				new Block { Id = "approved", Name = "Approved", Type = "stop", Enabled = true, Result = "positive" }
			}.ToList(),
			Connections = new[] {
				new Connection { Id = "c1", From = "start-block", To = "sign", Type = "neutral", Enabled = true },
				new Connection { Id = "c2", From = "sign", To = "approved", Type = "positive", Enabled = true }
			}.ToList()
		};

		[Fact]
		public void ProcessBlockThatIsWaitedForGoesOnWhenItEnds()
		{
			Start(ProcessRoute(true));

			// The test connection's process engine records each started run, and the cast reaches
			// that list of runs.
			var run = ((ProcessEngine)_owner.ProcessEngine).ProcessExecutor.Runs.Single();
			Assert.Equal("SignProcess", run.Name);
			// The document id reaches the process as a string parameter, and the run's UId is
			// logged against the document.
			Assert.Equal(_document.ToString(), run.Parameters["DocumentId"]);
			Assert.Equal(run.UId, _db.Scalar<Guid>("SELECT SmrProcessUId FROM SmrProcessApprovalLog WHERE SmrDocumentId = @p0", _document));
			Assert.Equal(0, _db.Scalar<int>("SELECT IsApproved FROM Document WHERE Id = @p0", _document));

			// HandleBlockCompletion(true) reports the process done, which approves the document
			// and ends the route.
			new WorkflowManager(_owner, _document).HandleBlockCompletion(true);
			Assert.Equal(1, _db.Scalar<int>("SELECT IsApproved FROM Document WHERE Id = @p0", _document));
			Assert.Equal(Talneren.Approval.Bpm.Workflow.Constants.RouteState.Ended, RouteState());
		}

		[Fact]
		public void ProcessBlockThatIsNotWaitedForGoesOnAtOnce()
		{
			Start(ProcessRoute(false));

			// Without waiting, nothing is logged, the route goes on at once, and the process
			// block's result is positive.
			Assert.Equal(0, _db.Scalar<int>("SELECT COUNT(*) FROM SmrProcessApprovalLog"));
			Assert.Equal(1, _db.Scalar<int>("SELECT IsApproved FROM Document WHERE Id = @p0", _document));
			Assert.Equal("positive", HistoryRoute().Blocks.Single(b => b.Id == "sign").Result);
		}

		[Fact]
		public void StopBlockFirstEndsTheRouteAndAnInvalidDiagramIsRefused()
		{
			var route = TestDatabase.Route(TestDatabase.Step("boris", _boris, 0));
			// The first connection is redirected to the "rejected" stop block, the third is
			// removed, and a connection c4 from the start block to the task is added.
			route.Connections[0].To = "rejected";
			route.Connections.RemoveAt(2);
			route.Connections.Add(new Connection { Id = "c4", From = "start-block", To = "task", Type = "neutral", Enabled = true });
			Start(route);
			// The route is expected to end unapproved at the stop block, leaving no open task.
			Assert.Equal(0, _db.Scalar<int>("SELECT IsApproved FROM Document WHERE Id = @p0", _document));
			Assert.Equal(Talneren.Approval.Bpm.Workflow.Constants.RouteState.Ended, RouteState());
			Assert.Equal(0, OpenTasks());

			// A step with an empty element id makes the diagram invalid.
			var invalid = TestDatabase.Route(TestDatabase.Step("", _boris, 0));
			TestDatabase.SaveRoute(_owner, _document, invalid);
			var manager = new WorkflowManager(_owner, _document);
			// ValidateWorkflow reports errors while ValidateBlock("task") returns none; an unknown
			// block id throws ArgumentException.
			Assert.True(manager.ValidateWorkflow().HasErrors);
			Assert.Empty(manager.ValidateBlock("task"));
			Assert.Throws<ArgumentException>(() => manager.ValidateBlock("nowhere"));
			// StartWorkflow refuses the invalid diagram with InvalidOperationException, whose
			// message carries the block and the element error.
			var error = Assert.Throws<InvalidOperationException>(() => manager.StartWorkflow());
			Assert.Contains("Блок Task:", error.Message);
			Assert.Contains("Не указано имя элемента.", error.Message);
		}

		[Fact]
		public void EditedStepKeepsItsRowAndTheDiagramInStep()
		{
			Start(TestDatabase.Route(TestDatabase.Step("boris", _boris, 0)));
			var manager = new WorkflowManager(_owner, _document);
			// CommitElementChanges sets the element's contact, so the diagram element takes the
			// new contact's id and name. An unknown field name throws InvalidOperationException.
			manager.CommitElementChanges("ContactId", _vera.ToString(), "task", "boris");
			var edited = SavedRoute().Blocks.Single(b => b.Id == "task").Parameters.Elements.Single();
			Assert.Equal(_vera.ToString(), edited.MemberId);
			Assert.Equal("Vera", edited.Name);
			Assert.Throws<InvalidOperationException>(() => manager.CommitElementChanges("Colour", "red", "task", "boris"));

			var stepId = _db.Scalar<Guid>("SELECT Id FROM SmrApprovalPath WHERE ElementId = 'boris' AND IsHistory = 0");
			// The live step row is loaded as an element through ApprovalPathConstructor.
			var step = new ApprovalPathConstructor(_owner, new Document(_owner, _document)).GetElementById(stepId);
			step.Status = ApprovalStatus.Postponed;
			// Saving a status writes it to the step row and, as the Guid's string, to the element
			// in the saved diagram.
			step.Save();
			Assert.Equal(Constants.ApprovalStatus.Postponed, _db.Scalar<Guid>("SELECT StatusId FROM SmrApprovalPath WHERE Id = @p0", stepId));
			Assert.Equal(Constants.ApprovalStatus.Postponed.ToString(),
				SavedRoute().Blocks.Single(b => b.Id == "task").Parameters.Elements.Single().Status);

			// Deleting the step removes its row and sets the task's ApprovalElementId to null.
			var task = _db.OpenTask(_document, _boris);
			((ApprovalElement)step).Delete();
			Assert.Equal(0, _db.Scalar<int>("SELECT COUNT(*) FROM SmrApprovalPath WHERE Id = @p0", stepId));
			Assert.Null(_db.Scalar<string>("SELECT ApprovalElementId FROM Activity WHERE Id = @p0", task));
		}
	}
}
