/*
 * Applies or reverts the attribute edits recorded in script arguments on CAD entities.
 * ExecuteCommand first resolves each argument's fingerprint to an entity and groups the arguments
 * by entity. It then walks the groups: in Process mode it sets each modified value and deletes
 * attributes according to the delete mode, and in any other mode it reverts the values and
 * undeletes everything. Values wrapped in triple braces are parsed once per distinct text and
 * evaluated against the current entity, which ExecuteCommand stores in a field before
 * SetAttributeValue reads it. RepairWarnings removes missing attributes from arguments and drops
 * any argument left empty.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Selmevex.Core.Framework.CommandSets;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.DynamicObjectModel;
using Selmevex.Core.Framework.Factory;
using Selmevex.Core.Framework.Utility;

namespace Selmevex.Core.Framework.Documents.Script.Commands
{
	public class ChangeAttributesCmd : CadFingerprintBasedCmd
	{
		/// <summary>
		/// The result stays succeeded unless rebinding changes it or an attribute is missing, and
		/// each resolved argument advances progress once.
		/// </summary>
		public override ICommandOutputArgs ExecuteCommand(IScriptDocument recipe, IEnumerable<ICommandArgs> argsList, ProgressTracker progressTracker, bool refreshErrorChecking = true)
		{
			ICommandOutputArgs outputArgs = CoreCommandOutputArgs.SucceededArgs;
			var cadDocument = CoreToolkitFactory.Instance.GetCadDocument();

			// Groups arguments by the entity their fingerprint resolves to, so each entity becomes
			// the interpreter context once and all of its arguments run together.
			var entityArgsListMap = new ListMap<ICadEntity, IChangeAttributesCommandArgs>(1000);
			int argCount = 0;
			foreach (IChangeAttributesCommandArgs args in argsList.OfType<IChangeAttributesCommandArgs>())
			{
				// An argument whose fingerprint doesn't resolve gives null and is skipped, and
				// outputArgs goes by ref so the rebinding can update the result.
				ICadEntity entity = RebindFingerprint(args.Fingerprint, cadDocument, args, ref outputArgs);
				if (entity != null)
				{
					entityArgsListMap.Add(entity, args);
					argCount++;
				}
			}

			var attributeIdResolver = new LateBindingAttributeIdResolver();
			// The progress total counts only resolved arguments, which matches the one
			// FinishedItem call per argument below.
			progressTracker.Init(argCount);

			var interpreter = new QueryJsInterpreter(
				StandardDynamicObjectTypes.GetAttributeIdByAttributeName,
				QueryJsGetAttributeValue,
				null,
				CadProduct.GetTopLevelObject,
				CadProduct.GetDynamicObjectCollectionForEditingSession,
				QueryJsHelpers.GetAttributeNames, null);
			// SetAttributeValue casts each interpreter result to string before converting it to
			// the attribute's type.
			interpreter.SetAllowedReturnTypes(typeof(String));

			// Parsed expressions are cached by their source text and shared across all entities in
			// this run, so an expression repeated on many entities is parsed once.
			var parsedExpressions = new Dictionary<string, QueryJsAstNode>();

			try
			{
				foreach (KeyValuePair<ICadEntity, List<IChangeAttributesCommandArgs>> entityArgsListPair in entityArgsListMap)
				{
					entity = entityArgsListPair.Key;
					// Expressions evaluated for this entity's arguments read their attributes
					// relative to this context.
					interpreter.ObjectContext = entity;

					foreach (IChangeAttributesCommandArgs args in entityArgsListPair.Value)
					{
						var typeId = args.ApplicableObjectTypeId;
						// Falls back to the entity's own type when the argument's type id matches
						// no standard type.
						var dynamicObjectType = StandardDynamicObjectTypes.TypeById(typeId) ?? entity.ObjectType;
						var executeMode = args.ExecuteMode;
						var deleteAttributeMode = args.Settings.DeleteAttributesMode;

						foreach (ModifiedAttributeValue modifiedAttributeValue in args.AttributeValues)
						{
							try
							{
								// Any mode other than Process reverts, both for the values here
								// and for the deletions below.
								if (executeMode == EExecuteType.Process)
								{
									SetAttributeValue(modifiedAttributeValue, parsedExpressions, interpreter, args.ActionId);
								}
								else
								{
									entity.RevertAttributeValue(modifiedAttributeValue.AttributeId);
								}
							}
							catch (DynamicAttributeNotFoundException err)
							{
								// A missing attribute fails the command but is logged as a warning
								// that carries the exception, which RepairWarnings later uses to
								// strip that attribute from the argument, and the remaining values
								// still run.
								outputArgs.Success = false;
								var msg = $"Attribute '{err.SourceId.Name}' not found";
								outputArgs.AddProblem(new CommandArgumentProblems(args.ActionId, CommandName,
									entity.Name, ECommandErrorClassification.Warning,
									msg)
								{
									SpecialData = err
								});
							}
						}
						if (executeMode == EExecuteType.Process)
						{
							// Maps each attribute id to whether it gets deleted. Example: a type
							// with A, B and C and DeletedAttributes [B]; DeleteRemaining starts
							// all three as true and flips B to false, so A and C are deleted,
							// while DeleteSpecified marks only B.
							var processedIds = new Dictionary<DynamicAttributeId, bool>(100);

							if (deleteAttributeMode == AttributeDeleteMode.DeleteRemaining)
							{
								foreach (IDynamicAttributeType dynamicAttributeType in dynamicObjectType.Attributes)
								{
									processedIds[dynamicAttributeType.Id] = true;
								}
							}

							foreach (var attributeId in args.DeletedAttributes)
							{
								// Names that don't resolve to an id for this type are skipped.
								var id = attributeIdResolver.GetAttributeId(dynamicObjectType, attributeId);

								if (id != DynamicAttributeId.InvalidId)
								{
									try
									{
										if (deleteAttributeMode == AttributeDeleteMode.DeleteSpecified)
										{
											processedIds[id] = true;
										}
										else if (deleteAttributeMode == AttributeDeleteMode.DeleteRemaining)
										{
											processedIds[id] = false;
										}
									}
									catch (DynamicAttributeNotFoundException)
									{

									}
								}
							}

							foreach (var idPair in processedIds.Where(idPair => idPair.Value))
							{
								entity.DeleteAttribute(idPair.Key);
							}
						}
						else
						{
							// Revert mode restores deleted attributes after the per-value reverts
							// above.
							entity.UndeleteAllAttributes();
						}

						progressTracker.FinishedItem();
					}
				}
			}
			finally
			{
				// Clears the shared entity field and the interpreter context even when an
				// exception escapes, so no entity reference outlives the call.
				entity = null;
				interpreter.ObjectContext = null;
			}

			return outputArgs;
		}

		/// <summary>
		/// Only strings that start with {{{ and end with }}} are treated as expressions. Any other
		/// value, a QueryJsException, or an attribute not found on the entity's type falls through
		/// to storing the raw value.
		/// </summary>
		private void SetAttributeValue(ModifiedAttributeValue modifiedAttributeValue, 
			Dictionary<string, QueryJsAstNode> parsedExpressions, QueryJsInterpreter interpreter, int actionId)
		{
			if (modifiedAttributeValue.AttributeValue is string attributeValue 
				&& attributeValue.StartsWith("{{{")
				&& attributeValue.EndsWith("}}}"))
			{
				try
				{
					if (!parsedExpressions.ContainsKey(attributeValue))
					{
						// Parsing runs only the first time this text is seen, and later uses on
						// any entity reuse the cached tree.
						var optimizer = new QueryJsOptimizer(StandardDynamicObjectTypes.GetAttributeIdByAttributeName,
							QueryJsGetAttributeValue,
							CadProduct.GetTopLevelObject,
							CadProduct.GetDynamicObjectCollectionForEditingSession,
                            QueryJsHelpers.GetAttributeNames, null );
						var parser = new QueryJsParser(optimizer);
						parsedExpressions.Add(attributeValue, parser.Parse(attributeValue));
					}
					// Evaluates against the interpreter's ObjectContext, which is the entity
					// currently being processed.
					string result = (string) interpreter.Interpret(parsedExpressions[attributeValue]);

					IDynamicAttributeType dynAttr = entity.ObjectType.GetAttribute(modifiedAttributeValue.AttributeId);
					if (dynAttr != null)
					{
						Type type = dynAttr.DataType;
						object typedResult;
						try
						{
							// Converts to the attribute's data type with the invariant culture, so
							// "3.5" becomes 3.5 for a double attribute in any locale. Text that
							// can't be converted is stored as the string itself.
							typedResult = Convert.ChangeType(result, type, CultureInfo.InvariantCulture);
						}
						catch (InvalidCastException)
						{
							typedResult = result;
						}
						catch (FormatException)
						{
							typedResult = result;
						}
						catch (OverflowException)
						{
							typedResult = result;
						}
						entity.SetAttributeValue(modifiedAttributeValue.AttributeId, typedResult, actionId);
						return;
					}
				}
				catch (QueryJsException)
				{
				}
			}

			entity.SetAttributeValue(modifiedAttributeValue.AttributeId, modifiedAttributeValue.AttributeValue, actionId);
		}

		/// <summary>
		/// Supplies attribute values to both the interpreter and the optimizer, and a null context
		/// yields null instead of a lookup.
		/// </summary>
		private string QueryJsGetAttributeValue(IDynamicObject context, DynamicAttributeId attributeId)
		{
			if (context == null)
			{
				return null;
			}

			return context.GetOriginalAttributeValueAsText(attributeId);
		}

		/// <summary>
		/// Handles only problems whose SpecialData is a DynamicAttributeNotFoundException, as
		/// ExecuteCommand records them. An argument left with no values and no deletions is removed
		/// from the recipe entirely.
		/// </summary>
		public override void RepairWarnings(IList<CommandArgumentProblems> problemArguments, ICadDocument cadDocument, ICadScriptDocument recipe)
		{
			base.RepairWarnings(problemArguments, cadDocument, recipe);

			foreach (CommandArgumentProblems problemArgument in problemArguments)
			{
				DynamicAttributeNotFoundException err = problemArgument.SpecialData as DynamicAttributeNotFoundException;
				if (err != null)
				{
					var args = (IChangeAttributesCommandArgs)GetCommandArgByActionId(problemArgument.ArgumentId);
					if (args != null)
					{
						args.RemoveAttributeValueById(err.SourceId);
						if (args.Settings.AttributeValueCount == 0 && args.Settings.DeletedAttributeCount == 0)
						{
							recipe.RemoveCommandArg(args);
						}
					}
				}
			}
		}

		public override ICommandArgs CreateCommandArgs()
		{
			return new CommandArgs.ChangeAttributesCommandArgs(CommandName);
		}

		public override string CommandName
		{
			get { return "ChangeAttributesCmd"; }
		}

		/// <summary>
		/// The entity being processed; it is shared between ExecuteCommand and SetAttributeValue
		/// and is set only while ExecuteCommand runs.
		/// </summary>
		private ICadEntity entity;

		public ChangeAttributesCmd()
			: base("Attributes", "Attributes", 4, 5)
		{
			CanExecute = true;
		}
	}
}
