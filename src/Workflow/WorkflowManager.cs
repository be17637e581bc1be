/*
 * Drives one document's approval route: the stored route is loaded once at construction, then an
 * active marker moves from block to block, handing task blocks to the approval engine, running
 * business processes for process blocks and passing an approve or reject flag for the document at
 * stop blocks. StartWorkflow, ContinueWorkflow and HandleBlockCompletion repeat one advance step:
 * disable the chosen connection and mark it passed, activate the next block, then branch on its
 * type. Route edits are persisted through SaveChanges, which revalidates the whole route and
 * refuses invalid state; SetBlockActive saves on each call.
 */
using Talneren.Approval;
using Talneren.Approval.Bpm;
using Talneren.Approval.Impl;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using BPMSoft.Core.DB;
using BPMSoft.Common;
using BPMSoft.Core;
using System.Text;

namespace Talneren.Approval.Bpm.Workflow
{
	public class WorkflowManager
	{
		private readonly Guid _documentId;
		private readonly UserConnection _userConnection;
		private readonly WorkflowUtils _workflowUtils;
		private readonly WorkflowValidator _validator;
		private readonly DocumentUtils _documentUtils;
		/// <summary>
		/// In-memory route shared by every method; it is mutated in place and written back through
		/// SaveChanges.
		/// </summary>
		private Workflow _workflow;

		/// <summary>
		/// Loading happens here, so constructing a manager reads the stored route; if none is
		/// stored, _workflow stays null and the methods that dereference it will throw.
		/// </summary>
		public WorkflowManager(UserConnection userConnection, Guid documentId)
		{
			_documentId = documentId;
			_userConnection = userConnection;
			_workflowUtils = new WorkflowUtils(userConnection, documentId);
			_validator = new WorkflowValidator();
			_documentUtils = new DocumentUtils(_userConnection);
			LoadWorkflow();
		}

		public void StartWorkflow()
		{
			// Validation failures are raised before the try block, so they reach the caller as a
			// plain InvalidOperationException listing route-wide errors and each block's readable
			// errors, not wrapped with a stack trace.
			var validation = _validator.Validate(_workflow);
			if (validation.HasErrors) {
				var errorMessage = new StringBuilder();
				if (validation.GlobalErrors.Count > 0) {
					foreach (var error in validation.GlobalErrors) {
						errorMessage.AppendLine("Общие ошибки: ");
						if (error == Constants.GlobalValidationError.Cycled) {
							errorMessage.AppendLine("Схема зациклена. Запуск невозможен.");
						}
						else {
							errorMessage.AppendLine("Нет подключений к стартовому блоку.");
						}
						errorMessage.AppendLine();
					}
				}
				foreach (var result in validation.Results) {
					errorMessage.AppendLine($"Блок {result.BlockName}:");
					foreach (var error in result.Errors) {
						errorMessage.AppendLine(_validator.ToReadableString(error));
					}
					errorMessage.AppendLine();
				}
				throw new InvalidOperationException(errorMessage.ToString());
			}
			try {
				// Unlock and prepare run before the start block is looked up; if no start block
				// with a connection is found, the method returns without changing the route state.
				_workflowUtils.UnlockWorkflow(_workflow);
				_workflowUtils.PrepareWorkflow(_workflow);
				var startBlock = _workflowUtils.GetStartBlockWithConnection(_workflow);
				if (startBlock != null) {
					_workflowUtils.SetRouteState(Constants.RouteState.InProgress);
					// The connection entering the start block is marked passed and disabled, and
					// the pair's own connection is disabled too, so the entry cannot be taken
					// again.
					var startConnection = _workflow.Connections.First(c => c.To == startBlock.Block.Id);
					startConnection.IsPassed = true;
					startConnection.Enabled = false;
					SetBlockActive(startBlock.Block.Id, true);
					_workflow.Connections.First(c => c.Id == startBlock.Connection.Id).Enabled = false;
					// A start that leads straight to a stop block finishes at once:
					// ApproveDocument gets true only for a Positive stop result, then the route is
					// marked Ended.
					if (startBlock.Block.Type == Constants.BlockType.Stop) {
						ApproveDocument(startBlock.Block.Result == Constants.BlockResult.Positive);
						_workflow.Blocks.First(b => b.Id == startBlock.Block.Id).IsPassed = true;
						SetBlockActive(startBlock.Block.Id, false);
						_workflowUtils.SetRouteState(Constants.RouteState.Ended);
						_workflowUtils.UnlockWorkflow(_workflow);
						SaveChanges();
						return;
					}
					// Process blocks start the named process, with a DocumentId parameter only
					// when IsParameterEnabled is set.
					if (startBlock.Block.Type == Constants.BlockType.Process) {
						IProcessEngine processEngine = _userConnection.ProcessEngine;
						Dictionary<string, string> parameters = new Dictionary<string, string>();
						if (startBlock.Block.Parameters.ProcessElement.IsParameterEnabled) {
							parameters.Add("DocumentId", _documentId.ToString());
						}
						var processDescriptor = ((ProcessEngine)processEngine).ProcessExecutor.Execute(
							startBlock.Block.Parameters.ProcessElement.Name,
							parameters);
						// A waiting block is logged and left active and not passed, so the route
						// advances only when HandleBlockCompletion is called for it.
						if (startBlock.Block.Parameters.ProcessElement.IsNeedToWait) {
							CreateLogEntity(processDescriptor.UId);
							return;
						}
						// Otherwise the process block is passed at once and completed with a
						// positive result, which advances to the next block.
						_workflow.Blocks.First(b => b.Id == startBlock.Block.Id).IsPassed = true;
						SaveChanges();
						HandleBlockCompletion(true);
					} else if (startBlock.Block.Type == Constants.BlockType.Task) {
						// Task blocks have their participants converted into the document's
						// approval path (true here, false on the later calls), then the approval
						// engine restarts from it.
						_workflowUtils.ConvertApprovalPath(_workflow, startBlock.Block.Id, true);
						StartApprovalEngine();
					}
				}
			} catch (Exception ex) {
				throw new InvalidOperationException("Ошибка запуска маршрута:" + ex.Message + "\n" + ex.StackTrace, ex);
			}
		}

		public void StopWorkflow()
		{
			// Only an active task block can be stopped; any other active type, or no active block,
			// leaves everything unchanged.
			Block activeBlock = GetActiveBlock();
			if (activeBlock != null) {
				if (activeBlock.Type == Constants.BlockType.Task) {
					activeBlock.IsActive = false;
					activeBlock.IsStop = true;
					_workflowUtils.SaveWorkflowToHistory(_workflow);
					Document document = new Document(_userConnection, _documentId);
					ActivityFactory activityFactory = new ActivityFactory(document, _userConnection);
					ApprovalHistoryUtils historyUtils = new ApprovalHistoryUtils(_userConnection);
					SocialUtils socialUtils = new SocialUtils(_userConnection);
					ApprovalEngine approvalEngine = new ApprovalEngine(document, activityFactory, historyUtils, socialUtils);
					approvalEngine.Stop();
					// After the engine stops, reminders whose subject is one of the document's
					// activities with the Canceled result are deleted.
					var select = (Select)new Select(_userConnection)
						.Column("Id")
						.From("Activity")
							.Where("DocumentId")
							.IsEqual(Column.Parameter(_documentId))
						.And("ResultId")
							.IsEqual(Column.Parameter(Talneren.Approval.Bpm.Constants.ActivityResult.Canceled));
					// Ids are collected first and the reader closed before the deletes run.
					List<Guid> guids = new List<Guid>();
					using (DBExecutor dBExecutor = _userConnection.EnsureDBConnection()) {
						using (var dr = select.ExecuteReader(dBExecutor)) {
							while (dr.Read()) {
								int idIndex = dr.GetOrdinal("Id");
								guids.Add(dr.GetGuid(idIndex));
							}
						}
					}
					foreach (var guid in guids)
					{
						Query queryDel = new Delete(_userConnection).From("Reminding")
						.Where("SubjectId").IsEqual(Column.Parameter(guid));
						queryDel.Execute();
					}
					// SaveChanges runs before the route state becomes Stoped, so a validation
					// failure leaves the state unchanged.
					SaveChanges();
					_workflowUtils.SetRouteState(Constants.RouteState.Stoped);
				}
			}
		}

		public void ContinueWorkflow() {
			// Resumes from the block flagged IsStop, set by StopWorkflow or when a completed block
			// had no next block; without such a block nothing happens.
			var stopBlock = _workflow.Blocks.FirstOrDefault(b => b.IsStop);
			if (stopBlock != null) {
				_workflowUtils.SetRouteState(Constants.RouteState.InProgress);
				stopBlock.IsStop = false;
				SetBlockActive(stopBlock.Id, true);

				// An empty Result means no result was recorded for the block, so approval restarts
				// on that same block; otherwise the route advances from it as
				// HandleBlockCompletion does.
				if (string.IsNullOrEmpty(stopBlock.Result)) {
					_workflowUtils.ConvertApprovalPath(_workflow, stopBlock.Id, false);
					StartApprovalEngine();
				} else {
					// Only the first pair returned is followed; with none, the block stays active
					// and the route stays InProgress.
					BlockConnectionPair nextBlockPair = _workflowUtils.GetNextBlocksWithConnections(_workflow, stopBlock.Id).FirstOrDefault();

					if (nextBlockPair != null) {
						var connection = _workflow.Connections.First(c => c.Id == nextBlockPair.Connection.Id);
						connection.Enabled = false;
						connection.IsPassed = true;
						SetBlockActive(nextBlockPair.Block.Id, true);

						if (nextBlockPair.Block.Type == Constants.BlockType.Stop) {
							ApproveDocument(nextBlockPair.Block.Result == Constants.BlockResult.Positive);
							_workflow.Blocks.First(b => b.Id == nextBlockPair.Block.Id).IsPassed = true;
							SetBlockActive(nextBlockPair.Block.Id, false);
							_workflowUtils.SaveWorkflowToHistory(_workflow);
							_workflowUtils.SetRouteState(Constants.RouteState.Ended);
							_workflowUtils.UnlockWorkflow(_workflow);
							SaveChanges();
							return;
						}

						if (nextBlockPair.Block.Type == Constants.BlockType.Process) {
							IProcessEngine processEngine = _userConnection.ProcessEngine;
							Dictionary<string, string> parameters = new Dictionary<string, string>();
							if (nextBlockPair.Block.Parameters.ProcessElement.IsParameterEnabled) {
								parameters.Add("DocumentId", _documentId.ToString());
							}
							var processDescriptor = ((ProcessEngine)processEngine).ProcessExecutor.Execute(
							nextBlockPair.Block.Parameters.ProcessElement.Name,
							parameters);
								if (nextBlockPair.Block.Parameters.ProcessElement.IsNeedToWait) {
								CreateLogEntity(processDescriptor.UId);
								return;
							}
							_workflow.Blocks.First(b => b.Id == nextBlockPair.Block.Id).IsPassed = true;
							SaveChanges();
							HandleBlockCompletion(true);
						} else if (nextBlockPair.Block.Type == Constants.BlockType.Task) {
							_workflowUtils.ConvertApprovalPath(_workflow, nextBlockPair.Block.Id, false);
							StartApprovalEngine();
						}
					}
				}
				SaveChanges();
			}
		}

		public ValidationResponse ValidateWorkflow()
		{
			return _validator.Validate(_workflow);
		}

		public Block GetActiveBlock()
		{
			return _workflow.Blocks.FirstOrDefault(b => b.IsActive);
		}

		public void HandleBlockCompletion(bool approved)
		{
			// Precondition: a block must be active; with none, currentBlock is null and the Id
			// access throws.
			var currentBlock = GetActiveBlock();
			// Only the finishing block is checked here; SaveChanges later checks the whole route.
			var validationErrors = _validator.ValidateBlock(_workflow.Blocks.First(b => b.Id == currentBlock.Id));
			if (validationErrors.Any())
			{
				throw new InvalidOperationException($"Cannot complete invalid block. Validation errors: {string.Join(", ", validationErrors)}");
			}

			// Example: approved = false records Negative on the block before it is deactivated and
			// the next block is chosen.
			string resultCode = approved ? Constants.BlockResult.Positive : Constants.BlockResult.Negative;
			_workflowUtils.SetBlockResult(_workflow, currentBlock.Id, resultCode);
			SetBlockActive(currentBlock.Id, false);

			// Get next block and connection
			BlockConnectionPair nextBlockPair = _workflowUtils.GetNextBlocksWithConnections(_workflow, currentBlock.Id).FirstOrDefault();
			if (nextBlockPair != null) {
				var connection = _workflow.Connections.First(c => c.Id == nextBlockPair.Connection.Id);
				connection.Enabled = false;
				connection.IsPassed = true;
				SetBlockActive(nextBlockPair.Block.Id, true);
				if (nextBlockPair.Block.Type == Constants.BlockType.Stop) {
					ApproveDocument(nextBlockPair.Block.Result == Constants.BlockResult.Positive);
					_workflow.Blocks.First(b => b.Id == nextBlockPair.Block.Id).IsPassed = true;
					SetBlockActive(nextBlockPair.Block.Id, false);
					_workflowUtils.SaveWorkflowToHistory(_workflow);
					_workflowUtils.SetRouteState(Constants.RouteState.Ended);
					_workflowUtils.UnlockWorkflow(_workflow);
					SaveChanges();
					return;
				}
				// Same process handling as in StartWorkflow; the recursive call completes this
				// process block and moves on, so consecutive non-waiting process blocks are walked
				// within one call.
				if (nextBlockPair.Block.Type == Constants.BlockType.Process) {
					IProcessEngine processEngine = _userConnection.ProcessEngine;
					Dictionary<string, string> parameters = new Dictionary<string, string>();
					if (nextBlockPair.Block.Parameters.ProcessElement.IsParameterEnabled) {
						parameters.Add("DocumentId", _documentId.ToString());
					}
					var processDescriptor = ((ProcessEngine)processEngine).ProcessExecutor.Execute(
					nextBlockPair.Block.Parameters.ProcessElement.Name,
					parameters);
						if (nextBlockPair.Block.Parameters.ProcessElement.IsNeedToWait) {
						CreateLogEntity(processDescriptor.UId);
						return;
					}
					_workflow.Blocks.First(b => b.Id == nextBlockPair.Block.Id).IsPassed = true;
					SaveChanges();
					HandleBlockCompletion(true);
				} else if (nextBlockPair.Block.Type == Constants.BlockType.Task) {
					_workflowUtils.ConvertApprovalPath(_workflow, nextBlockPair.Block.Id, false);
					StartApprovalEngine();
				}
			} else {
				// With no outgoing path, a non-stop block is flagged IsStop and the route marked
				// Stoped, which ContinueWorkflow can resume; a stop block ends and unlocks the
				// route instead.
				if (currentBlock.Type != Constants.BlockType.Stop) {
					_workflow.Blocks.First(b => b.Id == currentBlock.Id).IsStop = true;
					_workflowUtils.SaveWorkflowToHistory(_workflow);
					_workflowUtils.SetRouteState(Constants.RouteState.Stoped);
				}
				else {
					_workflowUtils.SaveWorkflowToHistory(_workflow);
					_workflowUtils.SetRouteState(Constants.RouteState.Ended);
					_workflowUtils.UnlockWorkflow(_workflow);
				}
			}
			SaveChanges();
		}

		#region Для вызовов из форм

		/// <summary>
		/// Records a process run started by the route, keyed by the process UId and the document
		/// and flagged as coming from the workflow.
		/// </summary>
		private void CreateLogEntity(Guid processUId) {
			new Insert(_userConnection)
				.Into("SmrProcessApprovalLog")
				.Set("SmrProcessUId", Column.Parameter(processUId))
				.Set("SmrDocumentId", Column.Parameter(_documentId))
				.Set("SmrIsFromWorkflow", Column.Parameter(true))
				.Execute();
		}

		/// <summary>
		/// Throws ArgumentNullException for a null or empty id and ArgumentException for an unknown
		/// one, then validates that block alone.
		/// </summary>
		public List<Constants.ValidationError> ValidateBlock(string blockId) {
			ValidateBlockId(blockId);
			var block = _workflow.Blocks.First(b => b.Id == blockId);
			return _validator.ValidateBlock(block);
		}

		public void CommitElementChanges(string columnName, string columnValue, string blockId, string elementId) {
			// An unknown blockId throws from First here, outside the try, so it is not wrapped.
			var block = _workflow.Blocks.First(b => b.Id == blockId);
			try {
				// Null Parameters or Elements yield null and hit the explicit throw; an unmatched
				// elementId throws from First; these and any parse or save failure are rewrapped
				// below.
				var element = block.Parameters?.Elements?.First(e => e.Id == elementId);
				if (element == null)
					throw new InvalidOperationException($"Element {elementId} not found in block {blockId}");

				// If SaveChanges rejects the route, the element keeps its new value in memory
				// although nothing is stored.
				UpdateElementProperty(element, columnName, columnValue);
				
				SaveChanges();
			} catch (Exception ex) {
				throw new InvalidOperationException($"Failed to commit changes for element {elementId}", ex);
			}
		}
		#endregion

		/// <summary>
		/// The whole route is validated and nothing is written if any block or route-wide error
		/// exists.
		/// </summary>
		public void SaveChanges() {
			var validationResponse = _validator.Validate(_workflow);
			if (validationResponse.HasErrors)
			{
				throw new InvalidOperationException("Cannot save invalid workflow state");
			}
			_workflowUtils.SaveWorkflow(_workflow);
		}

		/// <summary>
		/// Saves the route before building the engine objects; any running approval is stopped,
		/// then the engine starts from the node the path constructor returns for the document.
		/// </summary>
		private void StartApprovalEngine() {
			SaveChanges();
			Document document = new Document(_userConnection, _documentId);
			ActivityFactory activityFactory = new ActivityFactory(document, _userConnection);
			ApprovalHistoryUtils historyUtils = new ApprovalHistoryUtils(_userConnection);
			SocialUtils socialUtils = new SocialUtils(_userConnection);
			ApprovalEngine approvalEngine = new ApprovalEngine(document, activityFactory, historyUtils, socialUtils);
			ApprovalPathConstructor approvalPathConstructor = new ApprovalPathConstructor(_userConnection, document);
			INode startNode = approvalPathConstructor.GetStartNode();
			approvalEngine.Stop();
			approvalEngine.StartFrom(startNode, false, false);
		}

		private void ApproveDocument(bool isApproved) {
			_documentUtils.ApproveDocument(_documentId, isApproved);
		}

		private void LoadWorkflow() {
			_workflow = _workflowUtils.LoadWorkflow();
			// An invalid stored route is kept unprepared, so ValidateWorkflow can still report its
			// errors.
			if (_workflow != null) {
				var validationResponse = _validator.Validate(_workflow);
				if (!validationResponse.HasErrors)
				{
					_workflowUtils.PrepareWorkflow(_workflow);
				}
			}
		}

		private void ValidateBlockId(string blockId)
		{
			if (string.IsNullOrEmpty(blockId))
				throw new ArgumentNullException(nameof(blockId));
			
			if (!_workflow.Blocks.Any(b => b.Id == blockId))
				throw new ArgumentException($"Block with ID {blockId} not found", nameof(blockId));
		}
		private void UpdateElementProperty(Element element, string columnName, string columnValue)
		{
			// Column names are matched exactly. Example: Duration with "5" sets 5, while "5.5" or
			// an empty string throws ArgumentException.
			switch (columnName)
			{
				case "Duration":
					if (int.TryParse(columnValue, out var duration))
						element.Duration = duration;
					else
						throw new ArgumentException("Invalid duration value");
					break;
				case "Days":
					if (int.TryParse(columnValue, out var days))
						element.Days = days;
					else
						throw new ArgumentException("Invalid days value");
					break;
				case "TypeId":
					element.ApprovalType = columnValue;
					break;
				case "StatusId":
					element.Status = columnValue;
					break;
				case "Index":
					if (int.TryParse(columnValue, out var index))
						element.Index = index;
					else
						throw new ArgumentException("Invalid index value");
					break;
				case "ContactId":
					// MemberId is assigned before Guid.Parse, so a non-Guid value throws after
					// MemberId has already changed.
					element.MemberId = columnValue;
					element.Name = _workflowUtils.GetContactName(Guid.Parse(columnValue));
					break;
				default:
					throw new ArgumentException($"Unknown column name: {columnName}");
			}
		}
		private void SetBlockActive(string blockId, bool isActive)
		{
			// Unknown ids are ignored. Activating clears IsActive on every block first, so at most
			// one block is active; deactivating touches only the given block. Each call saves, so
			// it can throw on an invalid route.
			var block = _workflow.Blocks.FirstOrDefault(b => b.Id == blockId);
			if (block != null) {
				if (isActive) {
					foreach (var b in _workflow.Blocks) {
						b.IsActive = false;
					}
				}
				block.IsActive = isActive;
				SaveChanges();
			}
		}
	}
}
