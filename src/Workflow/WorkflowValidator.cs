/*
 * Checks a workflow graph of typed blocks and connections, and gathers error codes for each block
 * plus errors for the whole graph. Validate drives the run: it creates an empty result for each
 * block id, builds a map of incoming and outgoing neighbour ids, and then runs the connectivity,
 * start, per-type and cycle checks that add codes to those results. The neighbour map is kept in a
 * field and rebuilt on each Validate call. The connectivity, start, event and cycle checks read
 * it, so it must be built before them. Only blocks that gathered at least one code are returned;
 * ValidateBlock, ValidateConnection and ToReadableString work on their own, outside that run.
 */
using System.Collections.Generic;
using System.Linq;
using System;
using static Talneren.Approval.Bpm.Workflow.Constants;

namespace Talneren.Approval.Bpm.Workflow
{
    public class WorkflowValidator
    {
        /// <summary>
        /// Keyed by block id: incoming holds the source ids of links that end at the block, and
        /// outgoing holds the target ids of links that start there. An id that is the endpoint of a
        /// link but belongs to no block gets no key of its own.
        /// </summary>
        private Dictionary<string, (List<string> incoming, List<string> outgoing)> _connectionMap;
        /// <summary>
        /// Adds NoResult to each block of type "stop" whose Result is null or empty. The lookup by
        /// Id relies on InitializeBlockValidations having made an entry for every block.
        /// </summary>
        private void ValidateStopBlocks(
    Workflow workflow,
    Dictionary<string, ValidationResult> blockValidations)
        {
            var stopBlocks = workflow.Blocks.Where(b => b.Type == "stop");

            foreach (var stopBlock in stopBlocks)
            {
                if (string.IsNullOrEmpty(stopBlock.Result))
                {
                    blockValidations[stopBlock.Id].Errors.Add(
                        Constants.ValidationError.NoResult);
                }
            }
        }

        /// <summary>
        /// Maps an error code to its Russian message; any value without a case of its own falls to
        /// the generic unknown-error text.
        /// </summary>
        public string ToReadableString(Constants.ValidationError error)
        {
            switch (error)
            {
                case Constants.ValidationError.Isolated:
                    return "Блок находится в изоляции (нет связей).";
                case Constants.ValidationError.NoElements:
                    return "В блоке отсутствуют элементы.";
                case Constants.ValidationError.NoId:
                    return "Не указан идентификатор элемента.";
                case Constants.ValidationError.NoName:
                    return "Не указано имя элемента.";
                case Constants.ValidationError.WrongDuration:
                    return "Значение продолжительности некорректно.";
                case Constants.ValidationError.NoResult:
                    return "Не указан необходимый результат.";
                default:
                    return "Неизвестная ошибка валидации.";
            }
        }

        /// <summary>
        /// Codes inside one block's list come in check order: connectivity first, then task or
        /// process contents, then event, then stop. The graph-wide codes are NoStartConnection from
        /// the start check and Cycled from the cycle search.
        /// </summary>
        public ValidationResponse Validate(Workflow workflow)
        {
            var response = new ValidationResponse();

            // A null workflow stops here, before any block is read, with NoStartConnection as its
            // only global error.
            if (workflow == null)
            {
                response.GlobalErrors.Add(Constants.GlobalValidationError.NoStartConnection);
                return response;
            }

            // Инициализация результатов валидации для каждого блока
            var blockValidations = new Dictionary<string, ValidationResult>();
            // Blocks that share an id share one result, and the later block's name wins, since
            // each assignment replaces the earlier entry.
            InitializeBlockValidations(workflow, blockValidations);

            // Построение карты соединений
            BuildConnectionMap(workflow);

            // Валидация каждого блока
            ValidateBlocksConnectivity(workflow, blockValidations);

            // Валидация стартового блока
            if (ValidateStartBlock(workflow))
            {
                // ValidateStartBlock returns true when the start block is missing or has no
                // outgoing link, so true means an error here.
                response.GlobalErrors.Add(Constants.GlobalValidationError.NoStartConnection);
            }

            // Валидация специфичных для типа блоков
            ValidateTaskBlocks(workflow, blockValidations);
            ValidateProcessBlocks(workflow, blockValidations);
            ValidateEventBlocks(workflow, blockValidations);
            
            // Валидация блоков окончания
            ValidateStopBlocks(workflow, blockValidations);

            // Проверка на циклы
            if (HasCycles(workflow))
            {
                // Only one Cycled code is added however many cycles exist, because the search
                // stops at the first one found.
                response.GlobalErrors.Add(Constants.GlobalValidationError.Cycled);
            }

            // Добавление результатов валидации блоков
            response.Results.AddRange(blockValidations.Values.Where(v => v.Errors.Any()));

            // Blocks with empty error lists were filtered out above, so a workflow with no block
            // errors adds nothing to Results.
            return response;
        }

        /// <summary>
        /// Checks only that Id and Name are non-empty and returns the codes found, which is an
        /// empty list when both are set. Validate does not call it.
        /// </summary>
        public List<Constants.ValidationError> ValidateBlock(Block block)
        {
            var errors = new List<Constants.ValidationError>();

            if (string.IsNullOrEmpty(block.Id)) errors.Add(Constants.ValidationError.NoId);
            if (string.IsNullOrEmpty(block.Name)) errors.Add(Constants.ValidationError.NoName);

            return errors;
        }

        /// <summary>
        /// Checks one link by scanning Blocks directly, so it works without the neighbour map. It
        /// returns false for a null link, for a link where either end matches no block id, or for a
        /// type other than the three names IsValidConnectionType accepts.
        /// </summary>
        public bool ValidateConnection(Workflow workflow, Connection connection)
        {
            if (connection == null) return false;

            var fromExists = workflow.Blocks.Any(b => b.Id == connection.From);
            var toExists = workflow.Blocks.Any(b => b.Id == connection.To);
            

            if (!fromExists || !toExists) return false;
            if (!IsValidConnectionType(connection.Type)) return false;

            return true;
        }

        private void InitializeBlockValidations(Workflow workflow, Dictionary<string, ValidationResult> blockValidations)
        {
            foreach (var block in workflow.Blocks)
            {
                blockValidations[block.Id] = new ValidationResult
                {
                    BlockId = block.Id,
                    BlockName = block.Name,
                    Errors = new List<Constants.ValidationError>()
                };
            }
        }

        /// <summary>
        /// Each block scans every connection twice, so the cost grows as blocks times connections,
        /// and parallel links show up as repeated ids. Example: blocks A and B with links A-&gt;B
        /// and A-&gt;Z give A the lists (incoming [], outgoing [B, Z]) and B the lists ([A], []).
        /// </summary>
        private void BuildConnectionMap(Workflow workflow)
        {
            _connectionMap = new Dictionary<string, (List<string>, List<string>)>();

            foreach (var block in workflow.Blocks)
            {
                var incoming = workflow.Connections
            .Where(c => c.To == block.Id)
            .Select(c => c.From)
            .ToList();

                var outgoing = workflow.Connections
                    .Where(c => c.From == block.Id)
                    .Select(c => c.To)
                    .ToList();

                _connectionMap[block.Id] = (incoming, outgoing);
            }
        }

        /// <summary>
        /// A block is flagged when it has no links in either direction, or when any outgoing link
        /// targets an id outside the map. In the example above, A gets Isolated because of Z, while
        /// B, linked only from A, passes. A link from an unknown id into a block counts as incoming
        /// and is not flagged.
        /// </summary>
        private void ValidateBlocksConnectivity(Workflow workflow, Dictionary<string, ValidationResult> blockValidations)
        {
            foreach (var block in workflow.Blocks)
            {
                // A link to an id that no block has is recorded under the Isolated code as well.
                if (!_connectionMap.ContainsKey(block.Id) || (!_connectionMap[block.Id].incoming.Any() && !_connectionMap[block.Id].outgoing.Any())
                    || _connectionMap[block.Id].outgoing.Any(to => !_connectionMap.ContainsKey(to)))
                {
                    blockValidations[block.Id].Errors.Add(Constants.ValidationError.Isolated);
                }
            }
        }

        /// <summary>
        /// Only the first block of type "start" is checked. It returns true, meaning an error, when
        /// there is no such block or when it has no outgoing link, and false otherwise; incoming
        /// links to the start block are not looked at.
        /// </summary>
        private bool ValidateStartBlock(Workflow workflow)
        {
            var startBlock = workflow.Blocks.FirstOrDefault(b => b.Type == "start");
            
            if (startBlock != null)
            {
                if (!_connectionMap.ContainsKey(startBlock.Id) || !_connectionMap[startBlock.Id].outgoing.Any())
                {
                    return true;
                }
            }
            else
            {
                return true;
            }

            return false; // Стартовый блок найден и имеет исходящие связи
        }

        /// <summary>
        /// A task block with null Parameters, null Elements or an empty list gets one NoElements
        /// and no element checks. Otherwise every element is checked and its codes go to the
        /// block's own list, so two elements without names add NoName twice.
        /// </summary>
        private void ValidateTaskBlocks(Workflow workflow, Dictionary<string, ValidationResult> blockValidations)
        {
            var taskBlocks = workflow.Blocks.Where(b => b.Type == "task");

            foreach (var taskBlock in taskBlocks)
            {
                if (taskBlock.Parameters?.Elements == null || !taskBlock.Parameters.Elements.Any())
                {
                    blockValidations[taskBlock.Id].Errors.Add(Constants.ValidationError.NoElements);
                    continue;
                }

                foreach (var element in taskBlock.Parameters.Elements)
                {
                    ValidateElement(element, blockValidations[taskBlock.Id]);
                }
            }
        }

        /// <summary>
        /// A process block without a ProcessElement gets NoElements; otherwise only that element's
        /// Id and Name are checked.
        /// </summary>
        private void ValidateProcessBlocks(Workflow workflow, Dictionary<string, ValidationResult> blockValidations)
        {
            var processBlocks = workflow.Blocks.Where(b => b.Type == "process");

            foreach (var processBlock in processBlocks)
            {
                if (processBlock.Parameters?.ProcessElement == null)
                {
                    blockValidations[processBlock.Id].Errors.Add(Constants.ValidationError.NoElements);
                    continue;
                }

                ValidateProcessElement(processBlock.Parameters.ProcessElement, blockValidations[processBlock.Id]);
            }
        }

        /// <summary>
        /// An event block with more than one incoming link is given the Isolated code, while zero
        /// or one incoming link passes here. Indexing the map directly relies on every block id
        /// being a key.
        /// </summary>
        private void ValidateEventBlocks(Workflow workflow, Dictionary<string, ValidationResult> blockValidations)
        {
            var eventBlocks = workflow.Blocks.Where(b => b.Type == "event");

            foreach (var eventBlock in eventBlocks)
            {
                if (_connectionMap[eventBlock.Id].incoming.Count > 1)
                {
                    blockValidations[eventBlock.Id].Errors.Add(Constants.ValidationError.Isolated);
                }
            }
        }

        private void ValidateElement(Element element, ValidationResult validation)
        {
            if (string.IsNullOrEmpty(element.Id))
            {
                validation.Errors.Add(Constants.ValidationError.NoId);
            }

            if (string.IsNullOrEmpty(element.Name))
            {
                validation.Errors.Add(Constants.ValidationError.NoName);
            }

            // The duration passes when Duration is positive or Days is above zero. For example,
            // Duration 0 with Days 2 passes, while Duration 0 with Days 0, or Duration -1 with no
            // positive Days, adds WrongDuration.
            if (element.Duration <= 0 && !(element.Days > 0))
            {
                validation.Errors.Add(Constants.ValidationError.WrongDuration);
            }
        }

        /// <summary>
        /// Unlike task elements, process elements have no duration check.
        /// </summary>
        private void ValidateProcessElement(ProcessElement element, ValidationResult validation)
        {
            if (string.IsNullOrEmpty(element.Id))
            {
                validation.Errors.Add(Constants.ValidationError.NoId);
            }

            if (string.IsNullOrEmpty(element.Name))
            {
                validation.Errors.Add(Constants.ValidationError.NoName);
            }
        }

        private void ValidateElementIndexes(List<Element> elements, ValidationResult validation)
        {
            var indexes = elements.Select(e => e.Index).OrderBy(i => i).ToList();
            var expectedIndexes = Enumerable.Range(0, elements.Count).ToList();

            if (!indexes.SequenceEqual(expectedIndexes))
            {
                validation.Errors.Add(Constants.ValidationError.WrongDuration);
            }
        }

        /// <summary>
        /// Runs a depth-first search from every block. The visited set is shared across starts so
        /// each block is expanded once, and recursionStack holds the ids on the current path.
        /// Example: with links A-&gt;B and B-&gt;A, the search enters A and then B, and B's link
        /// back to A finds A still on the path, so the result is true; a self-link A-&gt;A is
        /// caught the same way.
        /// </summary>
        private bool HasCycles(Workflow workflow)
        {
            var visited = new HashSet<string>();
            var recursionStack = new HashSet<string>();

            foreach (var block in workflow.Blocks)
            {
                if (HasCyclesRecursive(workflow, block.Id, visited, recursionStack))
                    return true;
            }

            return false;
        }

        private bool HasCyclesRecursive(Workflow workflow, string blockId, HashSet<string> visited, HashSet<string> recursionStack)
        {
            // An id already on the current path means a link loops back to it.
            if (recursionStack.Contains(blockId))
                return true;

            // This block was fully explored earlier without finding a loop, so it is not searched
            // again.
            if (visited.Contains(blockId))
                return false;

            visited.Add(blockId);
            recursionStack.Add(blockId);

            // A link to an id that no block has leads nowhere; the connectivity check reports it.
            var outgoingConnections = _connectionMap[blockId].outgoing;

            foreach (var connection in outgoingConnections.Where(_connectionMap.ContainsKey))
            {
                if (HasCyclesRecursive(workflow, connection, visited, recursionStack))
                    return true;
            }

            // Taking the block off the path before returning false lets later paths reach it
            // without reporting a false cycle. On true, the sets are left as they are because the
            // whole search ends.
            recursionStack.Remove(blockId);
            return false;
        }

        private bool IsValidConnectionType(string type)
        {
            // The match is exact and case-sensitive, so "Positive" or null is rejected.
            return type == "positive" ||
                   type == "negative" ||
                   type == "neutral";
        }
    }
}
