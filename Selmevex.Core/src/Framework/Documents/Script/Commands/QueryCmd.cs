/*
 * Runs a batch of query commands. Each query searches the CAD document, and each of its actions is
 * cloned once for every matched entity. Actions are kept once per command type and entity, merged
 * where possible, then run grouped by command type in the script document's command execution
 * order. Failures are traced back to their query through action IDs, stored as query refresh
 * warnings, and joined into one error message on the returned output.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Selmevex.Core.Framework.Documents.Script.CommandArgs;
using Selmevex.Core.Framework.Documents.Script.Commands;
using Selmevex.Core.Framework.Logging;
using Selmevex.Core.Framework.Factory;
using Selmevex.Core.Framework.Utility;
using Selmevex.Core.Framework.DynamicObjectModel;
using Selmevex.Core.Framework.CommandSets;

namespace Selmevex.Core.Framework.Documents.Script.Commands
{
	public class QueryCmd : CadCommand
	{
		#region Construction

		public QueryCmd()
			: base("Query", "Query", 0, 0)
		{
		}

		#endregion

		public override ICommandOutputArgs ExecuteCommand(IScriptDocument recipe, IEnumerable<ICommandArgs> argsList, ProgressTracker progressTracker, bool refreshErrorChecking = true)
		{
			// Clears warnings left from earlier runs before new ones are set during execution
			// below.
			CadProduct.ResetAllQueryRefreshWarnings();
			// Cast throws InvalidCastException if any argument set is not an IQueryCmdArgs.
			IQueryCmdArgs[] queriesToRun = argsList.Cast<IQueryCmdArgs>().ToArray();

			QueryHelpers.CopyQueryInfoToCadDocument(queriesToRun, CadProduct);

			ProductSearcher searcher = new ProductSearcher(CoreToolkitFactory.Instance.GetCadDocument(), true, false);
			/*  This will store only one of each action, based on command name (outer dictionary) and the ID of the entity it applies to (inner dictionary).  */
			var actionMap = new MapMap<ECadCommandType, ICadEntity, ICommandArgs>(10, 2000);
			// One command instance per type, built by the factory of the first action of that
			// type; later actions of the same type reuse it.
			var cmdMap = new Dictionary<ECadCommandType, ICadCommand>(10);
			// Maps each stored clone's ActionId to the query that produced it, so problem
			// arguments can be traced back to their query after execution.
			var actionToQueryMap = new Dictionary<int, IQueryCmdArgs>(100);

			// Shared across all GetEntityName calls made while logging results.
			Dictionary<string, bool> existingViewNames = new Dictionary<string, bool>();

			// For queries A, B, C the loop handles C first and A last.
			var queryOrder = queriesToRun.Reverse();	//	Make sure we're always grabbing commands that were added via queries last, so earlier commands take precedence

			progressTracker.SetStatus("Building query results...");
			foreach (IQueryCmdArgs currentQuery in queryOrder)
			{
				var currentQueryResult = searcher.Search(currentQuery.Query, null).ToArray();

				if (currentQuery.LogNumberOfResults)
				{
					// Builds a comma-separated list of entity names; an empty result gives an
					// empty string.
					var resultString = currentQueryResult.Aggregate("", (s, entity) => s + (s != "" ? ", " : "") + EntityHelpers.GetEntityName(entity, existingViewNames));
					Log.Log(LoggingLevel.OUTPUT, "info", $"Query '{currentQuery.Name}' produced {currentQueryResult.Length} results:  {resultString}");
				}

				foreach (ICadCommandArgs cmdArgs in currentQuery.Actions)
				{
					var cmdType = CadCommandNames.GetCommandEnumFromStringName(cmdArgs.CommandName);
					// Supplies the entities this action targets, a binder that attaches one entity
					// to an argument set, and a factory for the command.
					cmdArgs.PrepareForQuery(CadProduct, currentQueryResult, out var entitiesToApplyTo, out var bindCadDocument, out var createCommandFunc);

					if (!cmdMap.ContainsKey(cmdType))
					{
						cmdMap.Add(cmdType, createCommandFunc());
					}

					// Removes duplicate entities so one query cannot queue the same action twice
					// for an entity; null entries are skipped below.
					var uniqueEntities = entitiesToApplyTo.Distinct();

					foreach (var uniqueEntity in uniqueEntities)
					{
						if (uniqueEntity != null)
						{
							// Each entity gets its own copy, so the query's action template is
							// never bound to an entity.
							var clonedCmdArgs = cmdArgs.Clone();
							bindCadDocument(clonedCmdArgs, uniqueEntity);
							var needToAddActionForEntity = true;

							var existingActionForCommandCadTypeAndEntity = actionMap[cmdType, uniqueEntity];

							if (existingActionForCommandCadTypeAndEntity != null)
							{
								// MergeFrom returning true means the new action was folded into
								// the stored one; otherwise the new clone replaces the stored
								// entry.
								needToAddActionForEntity = !existingActionForCommandCadTypeAndEntity.MergeFrom(clonedCmdArgs);
							}

							/*  needToAddActionForEntity indicates that we couldn't combine these two actions (which we want to do in order to avoid dependency conflict problems).  */
							if (needToAddActionForEntity)
							{
								actionMap[cmdType, uniqueEntity] = clonedCmdArgs;
								actionToQueryMap[clonedCmdArgs.ActionId] = currentQuery;
							}
						}
					}
				}
			}

			// Command types missing from CommandExecutionOrder, or with no collected actions, are
			// not run.
			var commandsToRun = CadScriptDocument.CommandExecutionOrder
				.Select(commandType => new
				{
					commandType,
					actions = actionMap.GetValues(commandType)
				})
				.Where(a => a.actions.Any())
				.Select(a => new
				{
					command = cmdMap[a.commandType],
					a.actions
				})
				.ToArray();

			progressTracker.SetStatus("Executing query actions...");
			// Progress counts one item per command type.
			progressTracker.Init(commandsToRun.Length);

			List<ICommandOutputArgs> outputArgsList = new List<ICommandOutputArgs>();

			foreach (var cmdTypeMap in commandsToRun)
			{
				ICadCommand command = cmdTypeMap.command;
				progressTracker.SetStatus($"Applying query action '{command.UserFriendlyActionName}'...");
				foreach (ICommandArgs action in cmdTypeMap.actions)
				{
					command.AddCommandArgsToList(action);
				}
				// CommandArgsList holds the actions queued just above through
				// AddCommandArgsToList.
				var commandOutput = command.ExecuteCommand(
					recipe,
					command.CommandArgsList,
					progressTracker.CreateSubtracker()
				);

				if (!commandOutput.Success)
				{
					outputArgsList.Add(commandOutput);
					foreach (CommandArgumentProblems problemArgs in commandOutput.ProblemArguments)
					{
						IQueryCmdArgs associatedQueryArgs = actionToQueryMap[problemArgs.ArgumentId];
						// The warning is stored under the query's own ActionId, not the failing
						// action's.
						CadProduct.SetQueryRefreshWarning(associatedQueryArgs.ActionId, problemArgs.ErrorMessage);
					}
				}

				progressTracker.FinishedItem();
			}

			// Identical messages from several failing actions appear only once.
			var errorMessageList = outputArgsList
				.SelectMany(f => f.ProblemArguments)
				.Select(pa => pa.ErrorMessage)
				.Distinct()
				.ToArray();

			// Stays null when nothing failed, so the check below keeps the success result.
			string errorMessage = errorMessageList.Any()
				? "There was a problem executing an action on a query:\r\n"
				: null;

			foreach (string message in errorMessageList)
			{
				errorMessage += message + "\r\n";
			}

			var outputArgs = CoreCommandOutputArgs.SucceededArgs;

			if (!string.IsNullOrEmpty(errorMessage))
			{
				outputArgs.Success = false;
				outputArgs.ErrorMessage = errorMessage;
			}
			progressTracker.SetStatus("Queries finished...");
			return outputArgs;
		}

		public override ICommandArgs CreateCommandArgs()
		{
			return new QueryCmdArgs(CommandName);
		}

		public override string CommandName => "QueryCmd";
	}
}
