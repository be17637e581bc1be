/*
 * Checks WorkflowValidator on the four-block route from TestDatabase.Route, without any database.
 * Each case changes one thing and asserts the exact errors reported, either globally or against
 * one block. ValidateConnection is checked for the three accepted connection types, an unknown
 * type and a missing target block.
 */
namespace Talneren.Approval.Bpm.Tests
{
	using System;
	using System.Linq;
	using Talneren.Approval.Bpm.Workflow;
	using static Talneren.Approval.Bpm.Workflow.Constants;

	public class WorkflowValidatorTests
	{
		/// <summary>
		/// Each call builds a fresh route, so changes never leak between cases. The step's member
		/// id is random.
		/// </summary>
		static ValidationResponse Validate(Action<Workflow> change)
		{
			var workflow = TestDatabase.Route(TestDatabase.Step("boris", Guid.NewGuid(), 0));
			change(workflow);
			return new WorkflowValidator().Validate(workflow);
		}

		/// <summary>
		/// Gathers the errors of every result for one block, flattened in reported order, so
		/// assertions compare exact sequences.
		/// </summary>
		static ValidationError[] BlockErrors(ValidationResponse response, string blockId) =>
			response.Results.Where(r => r.BlockId == blockId).SelectMany(r => r.Errors).ToArray();

		[Fact]
		public void ValidateFindsEachFaultOfADiagram()
		{
			// The untouched route must pass without errors, which is the baseline every later case
			// changes.
			Assert.False(Validate(w => { }).HasErrors);

			// An edge from the positive stop block back to start closes a loop.
			var cycled = Validate(w => w.Connections.Add(new Connection { Id = "back", From = "approved", To = "start-block", Type = "neutral" }));
			Assert.Contains(GlobalValidationError.Cycled, cycled.GlobalErrors);

			var noStart = Validate(w => w.Connections.RemoveAll(c => c.From == "start-block"));
			Assert.Contains(GlobalValidationError.NoStartConnection, noStart.GlobalErrors);

			var isolated = Validate(w => w.Blocks.Add(new Block { Id = "lonely", Name = "Lonely", Type = "stop", Result = "positive" }));
			Assert.Equal(new[] { ValidationError.Isolated }, BlockErrors(isolated, "lonely"));

			// A connection to an unknown block id is reported against its source block as
			// Isolated.
			var dangling = Validate(w => w.Connections.Add(new Connection { Id = "lost", From = "task", To = "nowhere", Type = "neutral" }));
			Assert.Equal(new[] { ValidationError.Isolated }, BlockErrors(dangling, "task"));

			var noSteps = Validate(w => w.Blocks[1].Parameters.Elements.Clear());
			Assert.Equal(new[] { ValidationError.NoElements }, BlockErrors(noSteps, "task"));

			var badStep = Validate(w => {
				w.Blocks[1].Parameters.Elements[0].Name = "";
				w.Blocks[1].Parameters.Elements[0].Duration = 0;
			});
			// Both faults of one step are reported in this order: name first, then duration.
			Assert.Equal(new[] { ValidationError.NoName, ValidationError.WrongDuration }, BlockErrors(badStep, "task"));
			Assert.Equal("Значение продолжительности некорректно.", new WorkflowValidator().ToReadableString(ValidationError.WrongDuration));

			// Blocks[3] is the negative stop block "rejected".
			var noResult = Validate(w => w.Blocks[3].Result = null);
			Assert.Equal(new[] { ValidationError.NoResult }, BlockErrors(noResult, "rejected"));
			Assert.True(noResult.HasErrors);
		}

		[Fact]
		public void ValidateConnectionTakesTheThreeTypesBetweenExistingBlocks()
		{
			var workflow = TestDatabase.Route(TestDatabase.Step("boris", Guid.NewGuid(), 0));
			var validator = new WorkflowValidator();
			foreach (var type in new[] { "positive", "negative", "neutral" }) {
				Assert.True(validator.ValidateConnection(workflow, new Connection { From = "task", To = "approved", Type = type }));
			}
			// An unknown type fails even between existing blocks, and an unknown target fails even
			// with a valid type.
			Assert.False(validator.ValidateConnection(workflow, new Connection { From = "task", To = "approved", Type = "maybe" }));
			Assert.False(validator.ValidateConnection(workflow, new Connection { From = "task", To = "nowhere", Type = "positive" }));
		}
	}
}
