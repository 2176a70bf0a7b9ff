/*
 * Applies attribute definitions from data connectors to the standard dynamic object types. For
 * each argument set, ExecuteCommand resolves the connector and copies the options into the
 * connector's preferences. It then registers the supported attributes and passes every type each
 * record names to AddAttributeToType. Last, it initializes the connector's data. A clash with an
 * attribute owned by another connector becomes a critical problem that carries the type and
 * attribute ids, which RepairWarnings later uses to strip that type from the argument set.
 */
using Selmevex.Core.Framework.CommandSets;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Documents.Script.CommandArgs;
using Selmevex.Core.Framework.DynamicObjectModel;
using Selmevex.Core.Framework.Factory;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;

namespace Selmevex.Core.Framework.Documents.Script.Commands
{
    public class AddAttributesCmd : CadCommand, IAddAttributesCmd
    {
        public AddAttributesCmd()
            : base("Add Attributes", "Add Attributes", 0, 0)
        {
        }

        public override ICommandArgs CreateCommandArgs()
        {
            return new AddAttributesCmdArgs(CommandName);
        }

        public override string CommandName => "AddAttributesCmd";

        public override ICommandOutputArgs ExecuteCommand(IScriptDocument recipe,
                                                       IEnumerable<ICommandArgs> argsList,
                                                       ProgressTracker progressTracker, bool refreshErrorChecking = true)
        {
            // Only the first connector that fails to load writes its message, because once Success
            // is false the check below is skipped. A later data-initialization message still
            // overwrites ErrorMessage.
            ICommandOutputArgs outputArgs = CoreCommandOutputArgs.SucceededArgs;

            foreach (AddAttributesCmdArgs argsRaw in argsList)
            {
                // Holds errors from registering attributes and initializing data apart from the
                // command result. Only its ErrorMessage is copied out, as a warning.
                var initializeDataArgs = CoreCommandOutputArgs.SucceededArgs;
                AddAttributesCmdArgs args = argsRaw;
                IAttributeDataConnector dataConnector = CoreToolkitFactory.Instance.GetAttributeDataConnector(args.DataConnectorId);
                if (dataConnector == null)
                {
                    if (outputArgs.Success)
                    {
                        outputArgs.Success = false;
                        outputArgs.ErrorMessage = string.Format(CultureInfo.CurrentCulture, "Could not add attributes for attribute data connector '{0}' because the connector could not be loaded. Check to ensure that it is installed and properly licensed.", args.DataConnectorId);
                    }
                }
                else
                {
                    // Preferences are set before InitializeSupportedAttributes so the connector
                    // registers attributes under this argument set's options.
                    Formats.PreferenceOptionMapper.SetPreferencesFromOptions(args,dataConnector.Preferences); 
                    dataConnector.InitializeSupportedAttributes(argsRaw.AttributeRecords, initializeDataArgs);
                    foreach (AttributeSettingsRecord attributeSettings in argsRaw.AttributeRecords)
                    {
                        // Each record is tested against every standard type. For example, a record
                        // naming types A and B causes two AddAttributeToType calls.
                        foreach (IDynamicObjectType objectType in StandardDynamicObjectTypes.AllTypes)
                        {
                            if (attributeSettings.HasObjectType(objectType.Id))
                            {
                                // Conflicts found here go straight into outputArgs, so their
                                // critical problems reach the caller and can be repaired.
                                AddAttributeToType(objectType, dataConnector, attributeSettings.AttributeId,argsRaw.ActionId, outputArgs, CommandName);
                            }
                        }
                    }

                    // Runs once per connector, after all of its attributes are attached to their
                    // types.
                    dataConnector.InitializeData(initializeDataArgs);
                    // Reports the message as a WARNING problem and overwrites ErrorMessage, but
                    // leaves Success unchanged.
                    if (!string.IsNullOrEmpty(initializeDataArgs.ErrorMessage))
                    {
                        outputArgs.ErrorMessage = initializeDataArgs.ErrorMessage;
                        outputArgs.AddProblem(new CommandArgumentProblems(
                            argsRaw.ActionId, CommandName, dataConnector.DisplayName, ECommandErrorClassification.WARNING, initializeDataArgs.ErrorMessage));
                    }
                }
            }
            // Runs after all argument sets, even when some failed, and is skipped when no product
            // is loaded.
            CadProduct?.PreserveAttributeValues();
            return outputArgs;
        }

        /// <summary>
        /// Does nothing unless the connector says the attribute applies to the type. A missing
        /// attribute is created from the connector's supported attribute type and looked up again.
        /// One already bound to a different connector fails the result and adds a CRITICAL problem
        /// whose SpecialData holds the type id and attribute id.
        /// </summary>
        public static void AddAttributeToType(IDynamicObjectType objectType, IAttributeDataConnector dataConnector, DynamicAttributeId attributeId, int actionId, ICommandOutputArgs outputArgs, string executingCommandName)
        {
            if (dataConnector.AttributeAppliesToObjectType(attributeId, objectType))
            {
                IDynamicAttributeType attributeType = objectType.GetAttribute(attributeId);
                var attInfo = dataConnector.GetSupportedAttribute(attributeId);
                if (attributeType == null)
                {
                    objectType.AddAttribute(attInfo.AttributeType);
                    attributeType = objectType.GetAttribute(attributeId);
                }
                else if (attributeType.DataConnector != dataConnector)
                {
                    outputArgs.Success = false;
                    string message = string.Format("Cannot add attribute '{0}' to type '{1}' because the attribute is already present and has a different data connector!", attributeType.Id, objectType.DisplayName);
                    outputArgs.AddProblem(new CommandArgumentProblems(actionId, executingCommandName,  null,  ECommandErrorClassification.CRITICAL,  message) { SpecialData = new DynamicObjectTypeAttributeIdTuple(objectType.Id, attributeType.Id) });
                }

                // Stamps the creating action and makes the attribute read-only when the connector
                // reports it as not editable.
                attributeType.SetCreatingActionId(actionId);
                attributeType.IsReadOnly = !attInfo.CanEdit;
            }
        }

        /// <summary>
        /// Each problem is expected to carry the type/attribute tuple set by AddAttributeToType;
        /// SpecialData of another type makes the cast throw. The conflicting type is removed from
        /// the matching argument set, and a set left with no attribute records is removed from the
        /// recipe.
        /// </summary>
        public override void RepairWarnings(IList<CommandArgumentProblems> problemArguments, ICadDocument cadDocument,
                                            ICadScriptDocument recipe)
        {
            foreach (CommandArgumentProblems problem in problemArguments)
            {
                DynamicObjectTypeAttributeIdTuple tuple = (DynamicObjectTypeAttributeIdTuple)problem.SpecialData;
                var args = (IAddAttributesCmdArgs)GetCommandArgByActionId(problem.ArgumentId);
                if (args == null)
                    continue;
                args.RemoveObjectType(tuple);
                if (args.AttributeRecords.Count == 0)
                {
                    recipe.RemoveCommandArg(args);
                }
            }
        }

        /// <summary>
        /// Returns the argument set for the action id only when it belongs to the given connector;
        /// otherwise returns null.
        /// </summary>
        public IAddAttributesCmdArgs GetAttributeDataConnector(AttributeDataConnectorId dataConnectorId, int actionId)
        {
            if(GetCommandArgByActionId(actionId) is IAddAttributesCmdArgs args && args.DataConnectorId == dataConnectorId)
            {
                return args;
            }
            return null;
        }

        public IAddAttributesCmdArgs GetFirstAttributeDataConnectorWithId(AttributeDataConnectorId dataConnectorId)
        {
            // Returns the first match in list order, or null if there is none. Cast throws if an
            // element that is not IAddAttributesCmdArgs comes before a match.
            return CommandArgsList.Cast<IAddAttributesCmdArgs>().FirstOrDefault(args => args.DataConnectorId == dataConnectorId);
        }
    }
}
