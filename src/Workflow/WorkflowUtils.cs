namespace Talneren.Approval.Bpm.Workflow
{
	using System;
	using System.Collections.Generic;
	using System.Linq;

	using BPMSoft.Core;
	using BPMSoft.Core.DB;
	using BPMSoft.Core.Entities;
	using BPMSoft.Core.Factories;
	using BPMSoft.Nui.ServiceModel.DataContract;
	using BPMSoft.Nui.ServiceModel.Extensions;

	using Newtonsoft.Json;
	using static Talneren.Approval.Bpm.Constants;

	using BPMSoft.Common.Json;

	/// <summary>
	/// Класс, предоставляющий функциональность для анализа и работы с конфигурацией маршрута согласования
	/// на утверждение документа в процессе согласования.
	/// </summary>
	public class WorkflowUtils
	{
		private readonly UserConnection _userConnection;
		private readonly Guid _documentId;
		private Dictionary<string, Block> _blockLookup;
		private Dictionary<string, List<Connection>> _outgoingConnections;
		private Dictionary<string, List<Connection>> _incomingConnections;

		/// <summary>
		/// Создает экземпляр утилиты для работы с маршрутом
		///<para/>	<see cref="WorkflowUtils"/>
		/// </summary>
		/// <param name="userConnection">Подключение пользователя к системе.</param>
		/// <param name="documentId">Идентификатор утверждаемого документа.</param>
		public WorkflowUtils(UserConnection userConnection, Guid documentId)
		{
			_userConnection = userConnection;
			_documentId = documentId;
		}

		/// <summary>
		/// Подготовка справочников блоков <see cref="Workflow.Blocks"/>
		/// <para/>и связей <see cref="Workflow.Connections"/> маршрута
		/// </summary>
		/// <param name="workflow">Объект маршрута</param>
		public void PrepareWorkflow(Workflow workflow)
		{
			InitializeLookups(workflow);
		}

		private void RemoveElements(List<Element> elements)
		{
			foreach (var element in elements)
			{
				new Delete(_userConnection)
					.From("SmrApprovalPath")
					.Where("Id").IsEqual(Column.Parameter(element.BpmId))
					.Execute();
			}
		}

		private void UpdateElements(List<Element> elements)
		{
			foreach (var element in elements)
			{
				// Guid.Parse throws if ApprovalType is not a GUID, which stops the loop part-way.
				// Rows already updated stay changed.
				Update update = new Update(_userConnection, "SmrApprovalPath")
					.Set("Duration", Column.Parameter(element.Duration))
					.Set("Days", Column.Parameter(element.Days))
					.Set("TypeId", Column.Parameter(Guid.Parse(element.ApprovalType)))
					.Set("Index", Column.Parameter(element.Index))
					.Set("StatusId", Column.Parameter(Guid.Parse(element.Status)));
				if (Guid.Parse(element.ApprovalType) == ActivityType.Task && element.ActivityName != "")
				{
					update.Set("Title", Column.Parameter(element.ActivityName));
				}
				// Null flags are left out so the stored values are kept rather than overwritten
				// with null.
				if (element.WaitAll != null)
				{
					update.Set("WaitAllBeforeStop", Column.Parameter(element.WaitAll));
				}
				if (element.WaitAllGroup != null)
				{
					update.Set("WaitAllGroupMembers", Column.Parameter(element.WaitAllGroup));
				}
				switch (element.Type)
				{
					case "Contact":
						update.Set("ContactId", Column.Parameter(Guid.Parse(element.MemberId)));
						break;
					case "SysAdminUnit":
						update.Set("GroupId", Column.Parameter(Guid.Parse(element.MemberId)));
						break;
					case "SmrRole":
						update.Set("RoleId", Column.Parameter(Guid.Parse(element.MemberId)));
						break;
				}
				update.Where("Id").IsEqual(Column.Parameter(element.BpmId))
					.Execute();
			}
		}

		private void InsertElements(List<Element> elements, string blockId)
		{
			foreach (var element in elements)
			{
				var insert = new Insert(_userConnection)
					.Into("SmrApprovalPath")
					.Set("Id", Column.Parameter(element.BpmId))
					.Set("IsHistory", Column.Parameter(false))
					.Set("Duration", Column.Parameter(element.Duration))
					.Set("Days", Column.Parameter(element.Days))
					.Set("TypeId", Column.Parameter(Guid.Parse(element.ApprovalType)))
					.Set("Index", Column.Parameter(element.Index))
					.Set("StatusId", Column.Parameter(Guid.Parse(element.Status)))
					.Set("DocumentId", Column.Parameter(_documentId))
					.Set("BlockId", Column.Parameter(blockId))
					.Set("ElementId", Column.Parameter(element.Id));
				// Category and title apply only to the task approval type. Other types ignore
				// these fields.
				if (Guid.Parse(element.ApprovalType) == ActivityType.Task)
				{
					if (element.ActivityCategory != null)
					{
						insert.Set("SmrActivityCategoryId", Column.Parameter(element.ActivityCategory.Id));
					}
					// ActivityName is compared with the empty string only, so a null name would
					// still be passed to Title.
					if (element.ActivityName != "")
					{
						insert.Set("Title", Column.Parameter(element.ActivityName));
					}
				}
				if (element.WaitAll != null)
				{
					insert.Set("WaitAllBeforeStop", Column.Parameter(element.WaitAll));
				}
				if (element.WaitAllGroup != null)
				{
					insert.Set("WaitAllGroupMembers", Column.Parameter(element.WaitAllGroup));
				}
				// The member type decides which column receives MemberId. Any other type leaves
				// all three member columns unset. Guid.Parse throws on a malformed id and aborts
				// the remaining inserts.
				switch (element.Type)
				{
					case "Contact":
						insert.Set("ContactId", Column.Parameter(Guid.Parse(element.MemberId)));
						break;
					case "SysAdminUnit":
						insert.Set("GroupId", Column.Parameter(Guid.Parse(element.MemberId)));
						break;
					case "SmrRole":
						insert.Set("RoleId", Column.Parameter(Guid.Parse(element.MemberId)));
						break;
				}
				insert.Execute();
			}
		}

		/// <summary>
		/// Загрузка конфигурации workflow процесса
		/// </summary>
		/// <returns>Конфигурация workflow в виде объекта C# класса Workflow</returns>
		public Workflow LoadWorkflow()
		{
			string config = LoadStringWorkflow();
			if (string.IsNullOrEmpty(config))
			{
				return null;
			}
			return JsonConvert.DeserializeObject<Workflow>(config);
		}

		/// <summary>
		/// Отбирает уникальные элементы
		/// Запускает функции вставки, удаления и обновления записей в таблицу
		/// </summary>
		public void FindDifferences(Block newBlock, Block oldBlock)
		{
			// If either block has no element list, nothing is synced to SmrApprovalPath.
			if (newBlock?.Parameters?.Elements == null || oldBlock?.Parameters?.Elements == null)
			{
				return;
			}

			var oldElements = oldBlock.Parameters.Elements;
			var newElements = newBlock.Parameters.Elements;

			// Находим новые элементы (добавленные)
			var insertElements = newElements
				.Where(ne => !oldElements.Any(oe => oe.Id == ne.Id))
				.ToList();
			// Elements are matched by Id, not BpmId. Inserts run before removals, and an element
			// whose Id stays the same is never reinserted.
			InsertElements(insertElements, newBlock.Id);

			// Находим удаленные элементы (удаленные)
			var removedElements = oldElements
				.Where(oe => !newElements.Any(ne => ne.Id == oe.Id))
				.ToList();
			RemoveElements(removedElements);

			// Находим измененные элементы (на основе Id, но с другими свойствами)
			var updatedElements = newElements
				.Where(ne => oldElements.Any(oe => oe.Id == ne.Id && !AreElementsEqual(oe, ne)))
				.ToList();
			UpdateElements(updatedElements);
			

			return;
		}

		private bool AreElementsEqual(Element oldElement, Element newElement)
		{
			return oldElement.Id == newElement.Id &&
				   oldElement.MemberId == newElement.MemberId &&
				   oldElement.Name == newElement.Name &&
				   oldElement.Type == newElement.Type &&
				   oldElement.Duration == newElement.Duration &&
				   oldElement.Days == newElement.Days &&
				   oldElement.Index == newElement.Index &&
				   oldElement.WaitAll == newElement.WaitAll &&
				   oldElement.WaitAllGroup == newElement.WaitAllGroup &&
				   oldElement.GroupId == newElement.GroupId &&
				   oldElement.OrderNumber == newElement.OrderNumber &&
				   oldElement.ApprovalType == newElement.ApprovalType &&
				   oldElement.Status == newElement.Status &&
				   oldElement.ActivityName == newElement.ActivityName &&
				   oldElement.BpmId == newElement.BpmId;
		}

		/// <summary>
		/// Сравнивает новую конфигурацию с сохраненной.
		/// Запускает процесс отбора изменений
		/// </summary>
		/// <param name="config">Новая конфигурация маршрута</param>
		public void ProceedChanges(string config)
		{
			Workflow old = LoadWorkflow();
			// Without a stored configuration there is nothing to compare, so no table sync
			// happens.
			if (old != null)
			{
				var oldBlocks = old.Blocks;
				var newBlocks = JsonConvert
					.DeserializeObject<Workflow>(config)
					.Blocks;
				// Only the block that was active in the stored configuration is synced. Changes in
				// any other block stay in the JSON config only.
				if (oldBlocks.Count > 0 && newBlocks.Count > 0)
				{
					var activeBlock = oldBlocks.FirstOrDefault(b => b.IsActive);
					if (activeBlock != null)
					{
						// If the active block was deleted in the new config, its path rows are
						// left as they are.
						var newActiveBlock = newBlocks.FirstOrDefault(b => b.Id == activeBlock.Id);
						if (newActiveBlock != null)
						{
							FindDifferences(newActiveBlock, activeBlock); // FUL-15183
						}
					}
				}
			}
		}

		/// <summary>
		/// Сохраняет конфигурацию маршрута <see cref="Workflow"/> в БД посредством сохранения объекта,
		/// преобразованного в <see cref="string"/>
		/// в таблицу <see cref="Constants.Table.SmrApprovalPathV2"/>
		/// </summary>
		/// <param name="config">Конфигурация маршрута в виде строки для сохранения</param>
		public void SaveWorkflowByString(string config)
		{
			// Assumes at most one non-history row per document. If there are several, only the one
			// ExecuteScalar returns is updated.
			Guid savedId = new Select(_userConnection)
				.Column("Id")
				.From("SmrApprovalPathV2")
				.Where("DocumentId").IsEqual(Column.Parameter(_documentId))
				.And("IsHistory").IsEqual(Column.Parameter(false))
				.ExecuteScalar<Guid>();

			// Guid.Empty means no current config exists yet, so a new row is inserted instead of
			// updated.
			if (savedId == Guid.Empty)
			{
				new Insert(_userConnection)
						.Into("SmrApprovalPathV2")
						.Set("Config", Column.Parameter(config))
						.Set("DocumentId", Column.Parameter(_documentId))
						.Execute();
				return;
			}

			new Update(_userConnection, "SmrApprovalPathV2")
				.Set("Config", Column.Parameter(config))
				.Where("Id").IsEqual(Column.Parameter(savedId))
				.Execute();
		}

		/// <summary>
		/// Конвертирует объект маршрута для сохранения в БД
		/// </summary>
		/// <param name="workflow">Объект маршрута <see cref="Workflow"/></param>
		public void SaveWorkflow(Workflow workflow)
		{
			string config = JsonConvert.SerializeObject(workflow);
			SaveWorkflowByString(config);
		}

		/// <summary>
		/// Разблокировка маршрута для изменения <see cref="Workflow.Blocks"/>, <see cref="Workflow.Connections"/>
		/// </summary>
		/// <param name="workflow">Конфигурации маршрута</param>
		public void UnlockWorkflow(Workflow workflow)
		{
			foreach (var block in workflow.Blocks)
			{
				if (block.Type == "task")
				{
					foreach (var element in block.Parameters.Elements)
					{
						// Fresh BpmIds make the reset route map to new SmrApprovalPath rows
						// instead of the rows of the previous pass.
						element.BpmId = Guid.NewGuid();
						element.Status = ApprovalStatus.NotStarted.ToString(); // Статус ожидает запуска
                    }
				}
				block.Enabled = true; // FUL-15183
				block.IsActive = false; // FUL-15183
				block.IsPassed = false; // FUL-15183
				block.IsStop = false; // FUL-15183
				// A stop block keeps its result through the reset. Every other block loses it.
				if (block.Type != "stop")
				{
					block.Result = null;
				}
			}
			foreach (var connection in workflow.Connections)
			{
				connection.Enabled = true;
				connection.IsPassed = false;
				connection.CanDelete = true; // FUL-15183
			}
		}

		/// <summary>
		/// Устанавливает результат выполнения блока в конфигурации workflow
		/// Используется при завершении элемента согласования для определения возможных путей дальнейшего маршрута
		/// </summary>
		public void SetBlockResult(Workflow workflow, string blockId, string result)
		{
			var block = workflow.Blocks.FirstOrDefault(b => b.Id == blockId);
			if (block != null)
			{
				// Marking the block passed together with its result is what lets the next-step
				// search treat it as finished.
				block.Result = result;
				block.IsPassed = true; //FUL-15391
			}
		}

		/// <summary>
		/// Обновляет статус конкретного элемента в конфигурации workflow
		/// </summary>
		public void UpdateElementStatus(Workflow workflow, string blockId, string elementId, string newStatus)
		{
			var block = workflow.Blocks.FirstOrDefault(b => b.Id == blockId);
			if (block?.Parameters?.Elements == null) return;

			var element = block.Parameters.Elements.FirstOrDefault(e => e.Id == elementId);
			if (element != null)
			{
				element.Status = newStatus;
				// The whole workflow is saved only when the element is found. An unknown block or
				// element changes nothing.
				SaveWorkflow(workflow);
			}
		}

		/// <summary>
		/// Проверяет, может ли элемент перейти на другой блок
		/// </summary>
		public bool CanTransition(Workflow workflow, string fromBlockId, string toBlockId)
		{
			var fromBlock = workflow.Blocks.FirstOrDefault(b => b.Id == fromBlockId);
            if (fromBlock == null || string.IsNullOrEmpty(fromBlock.Result)) return false;

			var connection = workflow.Connections.FirstOrDefault(c =>
				c.From == fromBlockId && c.To == toBlockId && c.Enabled);

            if (connection == null) return false;

			// A neutral connection is allowed after either outcome. A block with no result never
			// allows a transition.
			return (fromBlock.Result == "positive" && (connection.Type == "positive" || connection.Type == "neutral")) ||
				   (fromBlock.Result == "negative" && (connection.Type == "negative" || connection.Type == "neutral"));
		}
		/// <summary>
		/// Возвращает список блоков и связей, доступных для перехода с учетом результата текущего блока
		/// </summary>
		public IEnumerable<BlockConnectionPair> GetNextBlocksWithConnections(Workflow workflow, string blockId)
		{
			var block = workflow.Blocks.FirstOrDefault(b => b.Id == blockId);
			if (block == null) return Enumerable.Empty<BlockConnectionPair>();

			// PrepareWorkflow must run first, with this same workflow. Otherwise the lookup is
			// null, or the blockId may be missing from it and indexing throws. Only enabled
			// connections go on to the filtering below.
			var outgoingConnections = _outgoingConnections[blockId].Where(c => c.Enabled); // FUL-15183
			
            var relevantConnections = new List<Connection>();
			if (!string.IsNullOrEmpty(block.Result))
			{
				// Если блок имеет результат, фильтруем исходящие соединения
				var matchingConnections = block.Result == "positive"
					? outgoingConnections.Where(c => c.Type == "positive")
					: outgoingConnections.Where(c => c.Type == "negative");

				// Добавляем все подходящие positive/negative соединения
				relevantConnections.AddRange(FilterConnectionsByDocumentFilters(matchingConnections)); // #FUL-15622

				// Если подходящих нет, добавляем neutral соединения
				if (!relevantConnections.Any(c => _blockLookup[c.To].Enabled))
				{
					// Neutral connections are used only when no positive or negative connection of
					// the matching kind survives the document filters and leads to an enabled block.
					// Any result other than "positive" is treated as "negative" above.
					var neutralConnections = outgoingConnections.Where(c => c.Type == "neutral");
					relevantConnections.AddRange(FilterConnectionsByDocumentFilters(neutralConnections)); // #FUL-15622
				}
			}
			else
			{
				// Если блок не имеет результата, добавляем все исходящие соединения
				relevantConnections.AddRange(FilterConnectionsByDocumentFilters(outgoingConnections)); // #FUL-15622
			}

			// Disabled target blocks are dropped here. The indexer throws if a connection points to
			// a block id that is not in the lookup.
			return relevantConnections.Select(c => new BlockConnectionPair
			{
				Block = _blockLookup[c.To],
				Connection = c
			}).Where(pair => pair.Block.Enabled); // FUL-15183
		}

		/// <summary>
		/// Находит начальный блок (только для первой инициализации)
		/// </summary>
		public BlockConnectionPair GetStartBlockWithConnection(Workflow workflow)
		{
			var startBlock = workflow.Blocks.FirstOrDefault(b => b.Id == "start-block");
			if (startBlock == null)
			{
				return null;
			}

			// Only the first reachable pair is returned, even if the start block has several valid
			// exits.
			var nextBlock = GetNextBlocksWithConnections(workflow, startBlock.Id);
			return nextBlock.FirstOrDefault();
        }

		/// <summary>
		/// Получает имя контакта по его идентификатору.
		/// </summary>
		/// <param name="entityId">Идентификатор контакта.</param>
		/// <returns>Имя контакта.</returns>
		public string GetContactName(Guid entityId)
		{
			return new Select(_userConnection)
				.Column("Name")
				.From("Contact")
				.Where("Id").IsEqual(Column.Parameter(entityId))
				.ExecuteScalar<string>();
		}

		/// <summary>
		/// Фильтрует связи по фильтрам документа.
		/// </summary>
		/// <param name="connections">Список связей для фильтрации.</param>
		/// <returns>Отфильтрованный список связей.</returns>
		private IEnumerable<Connection> FilterConnectionsByDocumentFilters(IEnumerable<Connection> connections)
		{
			foreach (var connection in connections)
			{
				// A connection is gated only when its filter is enabled and has a non-empty
				// config. A missing, disabled or empty filter lets the connection through.
				if (connection.Filter?.Enabled == true && !string.IsNullOrEmpty(connection.Filter.Config))
				{
					if (CheckDocumentFilter(connection.Filter.Config))
					{
						yield return connection;
					}
				}
				else
				{
					// Если фильтр не активен или пуст, добавляем соединение
					yield return connection;
				}
			}
		}

		/// <summary>
		/// Проверяет, удовлетворяет ли документ заданному фильтру.
		/// </summary>
		/// <param name="filterConfig">Конфигурация фильтра.</param>
		/// <returns>Результат проверки.</returns>
		private bool CheckDocumentFilter(string filterConfig)
		{
			try
			{
				IEntitySchemaQueryFilterItem esqFilter = DeserializeESQFilters(filterConfig);
				var esq = new EntitySchemaQuery(_userConnection.EntitySchemaManager, "Document");
				esq.AddColumn("Id");
				esq.Filters.Add(esqFilter); // назначаем фильтр на коллекцию
				// Both filters sit in the same root group, so the query returns a row only if this
				// document itself satisfies the configured filter.
				esq.Filters.Add(esq.CreateFilterWithParameters(FilterComparisonType.Equal, "Id", _documentId));
				EntityCollection collection = esq.GetEntityCollection(_userConnection); // получаем коллекцию сущностей по фильтру из БД
				return collection.Count > 0; // проверяем пустая ли она 
			}
			catch (Exception)
			{
				// Any failure while building or running the filter counts as "no match", so the
				// connection is silently excluded.
				return false;
			}
		}

		/// <summary>
		/// Десериализует ESQ фильтры из строки.
		/// </summary>
		/// <param name="filter">Конфигурация фильтра в виде строки.</param>
		/// <returns>Объект IEntitySchemaQueryFilterItem.</returns>
		private IEntitySchemaQueryFilterItem DeserializeESQFilters(string filter)
		{
			var deserializedFilter = Json.Deserialize<Filters>(filter);
			EntitySchema schema = _userConnection.EntitySchemaManager.GetInstanceByName("Document");
			var esqFilter = deserializedFilter.BuildEsqFilter(schema.UId, _userConnection);
			return esqFilter;
        }

		private bool IsElementExist(Guid bpmId)
		{
			return new Select(_userConnection)
				.Column("Id")
				.From("SmrApprovalPath")
				.Where("Id").IsEqual(Column.Parameter(bpmId))
				.ExecuteScalar<Guid>() != Guid.Empty;
        }

		/// <summary>
		/// Конвертирует узлы объекта Workflow, которые указаны в параметре blockId в пути согласования
		/// типа <see cref="Table.SmrApprovalPath"/>
		/// </summary>
		/// <param name="workflow">Объект конфигурации workflow</param>
		/// <param name="blockId">Фильтр по конкретным узлам блоков Workflow</param>
		public void ConvertApprovalPath(Workflow workflow, string blockId, bool isNew = false)
		{
			// A new route first deletes this document's non-history path rows, so stale elements
			// from an earlier route do not linger.
			if (isNew) ClearApprovalPath();
            var elements = GetBlockElementsForConversion(workflow, blockId);

			if (elements != null)
			{
				foreach (var element in elements)
				{
					// Rows already present by BpmId are skipped, so converting the same block
					// twice adds no duplicates.
					if (IsElementExist(element.BpmId))
						continue;
						
					var insert = new Insert(_userConnection)
						.Into("SmrApprovalPath")
						.Set("Id", Column.Parameter(element.BpmId))
						.Set("IsHistory", Column.Parameter(false))
						.Set("Duration", Column.Parameter(element.Duration))
						.Set("Days", Column.Parameter(element.Days))
						.Set("TypeId", Column.Parameter(Guid.Parse(element.ApprovalType)))
						.Set("Index", Column.Parameter(element.Index))
						.Set("StatusId", Column.Parameter(Guid.Parse(element.Status)))
						.Set("DocumentId", Column.Parameter(_documentId))
						.Set("BlockId", Column.Parameter(blockId))
						.Set("ElementId", Column.Parameter(element.Id));
					if (Guid.Parse(element.ApprovalType) == ActivityType.Task)
					{
						if (element.ActivityCategory != null)
						{
							insert.Set("SmrActivityCategoryId", Column.Parameter(element.ActivityCategory.Id));
						}
						if (element.ActivityName != "")
						{
							insert.Set("Title", Column.Parameter(element.ActivityName));
						}
					}
					if (element.WaitAll != null)
					{
						insert.Set("WaitAllBeforeStop", Column.Parameter(element.WaitAll));
					}
					if (element.WaitAllGroup != null)
					{
						insert.Set("WaitAllGroupMembers", Column.Parameter(element.WaitAllGroup));
					}
					switch (element.Type)
					{
						case "Contact":
							insert.Set("ContactId", Column.Parameter(Guid.Parse(element.MemberId)));
							break;
						case "SysAdminUnit":
							insert.Set("GroupId", Column.Parameter(Guid.Parse(element.MemberId)));
							break;
						case "SmrRole":
							insert.Set("RoleId", Column.Parameter(Guid.Parse(element.MemberId)));
							break;
					}
					insert.Execute();
				}
			}
		}

		/// <summary>
		/// Устанавливает состояние роута
		/// </summary>
		public void SetRouteState(Guid stateId)
		{
			EntitySchemaQuery progressEsq = new EntitySchemaQuery(_userConnection.EntitySchemaManager, "SmrApprovalProgress");
			progressEsq.AddAllSchemaColumns(false);
			// Admin rights let the state be changed regardless of the current user's access to the
			// progress record.
			progressEsq.UseAdminRights = true;
			progressEsq.Filters.Add(progressEsq.CreateFilterWithParameters(FilterComparisonType.Equal, "SmrDocument", _documentId));
			EntityCollection ec = progressEsq.GetEntityCollection(_userConnection);
			// Exactly one progress row is updated in place. With none, or with more than one, a
			// new row is created.
			if (ec.Count == 1)
			{
				Entity result = ec[0];
				result.SetColumnValue("SmrDocumentStateId", stateId);
				result.Save(true, true);
            } else
			{
				EntitySchema entitySchema = _userConnection.EntitySchemaManager.GetInstanceByName("SmrApprovalProgress");
				Entity createApprovalProgress = entitySchema.CreateEntity(_userConnection);
				createApprovalProgress.SetDefColumnValues();
				createApprovalProgress.AddDefRights();
				createApprovalProgress.SetColumnValue("SmrDocumentStateId", stateId);
				createApprovalProgress.SetColumnValue("SmrDocumentId", _documentId);
				createApprovalProgress.Save(true, true);
			}
		}

		/// <summary>
		/// Сохраняет workflow в историю
		/// </summary>
		public void SaveWorkflowToHistory(Workflow workflow)
		{
			// The JSON round-trip makes a deep copy, so disabling blocks below leaves the caller's
			// live workflow untouched.
			var historyWorkflow = JsonConvert.DeserializeObject<Workflow>(JsonConvert.SerializeObject(workflow));
			foreach (var block in historyWorkflow.Blocks)
			{
				block.Enabled = false; // Блокируем блок от дальнейших действий
				block.IsActive = false; // Сбрасываем активность блока
			}

			foreach (var connection in historyWorkflow.Connections)
			{
				connection.CanDelete = false; // Блокируем возможность удаления связи
			}
			string historyJson = JsonConvert.SerializeObject(historyWorkflow);

			// Iterations grow per document. With history rows 1 and 2 the new row gets 3, and the
			// first archived version is meant to get 1.
			int maxIteration = new Select(_userConnection)
				.From("SmrApprovalPathV2")
				.Column(Func.Max("Iteration"))
				.Where("DocumentId").IsEqual(Column.Parameter(_documentId))
				.And("IsHistory").IsEqual(Column.Parameter(true))
				.ExecuteScalar<int>();

			new Insert(_userConnection)
				.Into("SmrApprovalPathV2")
				.Set("Config", Column.Parameter(historyJson))
				.Set("DocumentId", Column.Parameter(_documentId))
				.Set("IsHistory", Column.Parameter(true))
				.Set("Iteration", Column.Parameter(maxIteration + 1))
				.Execute();
        }

		public string LoadStringWorkflow()
		{
			return new Select(_userConnection)
				.Column("Config")
				.From("SmrApprovalPathV2")
				.Where("DocumentId").IsEqual(Column.Parameter(_documentId))
				.And("IsHistory").IsEqual(Column.Parameter(false))
				.ExecuteScalar<string>();
		}

		private void InitializeLookups(Workflow workflow)
		{
			// Duplicate block ids make ToDictionary throw.
			_blockLookup = workflow.Blocks.ToDictionary(b => b.Id);
			_outgoingConnections = new Dictionary<string, List<Connection>>();
			_incomingConnections = new Dictionary<string, List<Connection>>();

			foreach (var block in workflow.Blocks)
			{
				_outgoingConnections[block.Id] = new List<Connection>();
				_incomingConnections[block.Id] = new List<Connection>();
			}

			foreach (var connection in workflow.Connections)
			{
				// A connection whose From or To is not a block id throws here.
				_outgoingConnections[connection.From].Add(connection);
				// The incoming index is filled for symmetry with the outgoing one.
				_incomingConnections[connection.To].Add(connection);
			}
		}
		private void ClearApprovalPath()
		{
			new Delete(_userConnection)
				.From("SmrApprovalPath")
				.Where("DocumentId").IsEqual(Column.Parameter(_documentId))
.And("IsHistory").IsEqual(Column.Parameter(false))
				.Execute();
		}

		private IEnumerable<Element> GetBlockElementsForConversion(Workflow workflow, string blockId)
		{
			var block = workflow.Blocks.FirstOrDefault(b => b.Id == blockId);
            var elements = block?.Parameters?.Elements;
            // A missing block or missing element list yields an empty sequence, so the caller's
            // loop simply does nothing.
            return elements ?? Enumerable.Empty<Element>();
		}
	}
}
