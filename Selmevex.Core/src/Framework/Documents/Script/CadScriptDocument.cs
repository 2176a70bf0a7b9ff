using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

using Selmevex.Core.Framework.CommandSets;
using Selmevex.Core.Framework.Connectors;
using Selmevex.Core.Framework.Documents.Script.Commands;
using Selmevex.Core.Framework.DynamicObjectModel;
using Selmevex.Core.Framework.Factory;
using Selmevex.Core.Framework.Formats;
using Selmevex.Core.Framework.Fingerprints;
using Selmevex.Core.Framework.Applications;
using Selmevex.Core.Framework.Utility;
using Selmevex.Core.Framework.Utility.CustomEventArgs;
using Selmevex.Core.Framework.Utility.Math;
using ApplicationInfo = Selmevex.Core.Framework.Utility.ApplicationInfo;

namespace Selmevex.Core.Framework.Documents.Script
{    
    /// <summary> 
    /// This class provides implementation of Script Document.
    /// </summary>
    [XmlRoot("CaxFileFormat")]
    public class CadScriptDocument : CoreScriptDocument, ICadScriptDocument, IXmlSerializable
    {
        /// <summary>
        /// Default step name base string
        /// </summary>
        public const string DefaultStepNameBase = "Frame";

        /// <summary>
        /// Default query name base string
        /// </summary>
        public const string DefaultQueryNameBase = "Query";
        
        /// <summary>
        /// New commands and args created by this document come from this set. ReadCommandList also
        /// resolves names from the file through it.
        /// </summary>
        private ICommandSet commandSet = new CoreCommandSet();
        #region Command Flags

        /// <summary>
        /// Enum that describes the base processing order that Commands are read in during Processes that require proper Command
        /// ordering to appear in the <see cref="CadScriptDocument"/>.  There are special cases during this context.  First, if the 
        /// Command is <i>Not</i> OrderDependence, it will placed at the end of the list regardless.  Second, if some subset of the
        /// Commands are OrderDependent, they will be placed after any Command that is more dependent - but still ahead of the first
        /// Command Argument that is less order dependent.
        /// </summary>
        public static readonly ECadCommandType[] CommandExecutionOrder =
        new[]
            {
                ECadCommandType.Import,
                ECadCommandType.CollectSplit,
                ECadCommandType.TessellateWithQuality,
                ECadCommandType.SetInitialPosition,
                ECadCommandType.InspectionPlanning,
                ECadCommandType.RestructureProduct,
                ECadCommandType.DeleteParts,
                ECadCommandType.CollapseAssembly,
                ECadCommandType.TessellateBounds,
                ECadCommandType.CollectSections,
                ECadCommandType.Shift,
                ECadCommandType.IncrementalRefresh,
                ECadCommandType.Animation,
                ECadCommandType.Query,
                ECadCommandType.Inspection,
                ECadCommandType.AddAttributes,
                ECadCommandType.Tessellate,
                ECadCommandType.ExecutePlugIns,
                ECadCommandType.AddMarkingMenuItem,
                ECadCommandType.AddToolbarButton,
                ECadCommandType.AddContextMenuItem,
                ECadCommandType.InvokeContextCommand,
                ECadCommandType.Export
            };


        #endregion

        event EventHandler<EventArgs> ICadScriptDocument.DocumentModified
        {
            // The interface event forwards to the base class event, so subscribers through either
            // path see the same notifications.
            add { base.DocumentModified += value; }
            remove { base.DocumentModified -= value; }
        }
        
        /// <summary>
        /// Builds the document from XML.
        /// </summary>
        /// <param name="recipeContents">The recipe contents.</param>
        /// <param name="readOnlyImportAndExport">if set to <c>true</c> [read only import and export].</param>
        /// <returns></returns>
        /// <quality>Test</quality>
        public static ICadScriptDocument BuildFromXmlText(string recipeContents, bool readOnlyImportAndExport)
        {
            IXmlSerializable cadScriptDocument = new CadScriptDocument();
            Func<XmlReader, XmlReader> xmlReaderCreator = null;
            if (readOnlyImportAndExport)
            {
                // Read-only import and export wraps the reader so that only those parts are
                // loaded.
                xmlReaderCreator = r => new CaxXmlImportExportReader(r);
            }
            
            // The helper receives the document by reference and may replace the instance, so the
            // result is cast only afterwards.
            XmlHelpers.ReadXmlTextIntoSerializableObject(recipeContents, ref cadScriptDocument, xmlReaderCreator);

            return (ICadScriptDocument)cadScriptDocument;
        }

        /// <summary>
        /// Gets the import count.
        /// </summary>
        public int ImportCount
        {
            get { return GetCommandArgCountByCommandName("ImportCmd"); }
        }
        /// <summary>
        /// Gets the export count.
        /// </summary>
        public int ExportCount
        {
            get { return GetCommandArgCountByCommandName("ExportCmd"); }
        }
        private int GetCommandArgCountByCommandName(string commandName)
        {
            // A missing command counts as zero arguments.
            return FindFirstCommandWithName(commandName)?.CommandArgumentCount ?? 0;
        }
        /// <summary>
        /// Gets the imports.
        /// </summary>
        /// <value>The imports.</value>
        public IEnumerable<IImportExportCmdArgs> Imports
        {
            get
            {
                ICommand command = FindFirstCommandWithName("ImportCmd");
                // An empty array is returned instead of null when there are no imports.
                return command != null ? command.CommandArgsList.Cast<IImportExportCmdArgs>() : new IImportExportCmdArgs[0];
            }
        }
        /// <summary>
        /// Gets the exports.
        /// </summary>
        /// <value>The exports.</value>
        public IEnumerable<IImportExportCmdArgs> Exports
        {
            get
            {
                ICommand command = FindFirstCommandWithName("ExportCmd");
                return command != null ? command.CommandArgsList.Cast<IImportExportCmdArgs>() : new IImportExportCmdArgs[0];
            }
        }
        /// <summary>
        /// Gets the plug in actions.
        /// </summary>
        /// <value>The plug in actions.</value>
        public IEnumerable<IExecutePlugInCmdArgs> PlugInActions
        {
            get
            {
                ICommand command = FindFirstCommandWithName("ExecutePlugInsCmd");
                return command != null ? command.CommandArgsList.Cast<IExecutePlugInCmdArgs>() : new IExecutePlugInCmdArgs[0];
            }
        }

        /// <summary>
        /// Refreshes the plug in actions.
        /// </summary>
        /// <param name="progressTracker">The progress tracker.</param>
        /// <returns></returns>
        /// <quality>Test</quality>
        public IScriptOutputArgs RefreshPlugInActions(ProgressTracker progressTracker)
        {
            return RegenerateScript(ECadCommandType.ExecutePlugIns, ECadCommandType.ExecutePlugIns, progressTracker);

        }

        /// <summary>
        /// Gathers entities that are going to be deleted.  If a restructure command is included we need to gather spawned
        /// entities as well as the original entity.
        /// </summary>
        /// <param name="actionId"></param>
        /// <param name="product"></param>
        /// <returns></returns>
        public List<ICadEntity> GatherDeadEntities(int actionId, ICadProduct product)
        {
            var deadEntities = new List<ICadEntity>(product.EntitiesByActionId(actionId, EntityType.Occurrence));

            // Spawned entities are added only when the recipe has a restructure command.
            if ((IRestructureProductCmd)FindFirstCommandWithName("RestructureProductCmd") != null)
            {
                List<ICadEntity> spawnedEntities = new List<ICadEntity>();

                foreach (ICadEntity targetEntity in deadEntities)
                {
                    spawnedEntities.AddRange(FindAllDependentEntities(targetEntity, product));
                }

                foreach (ICadEntity entity in spawnedEntities)
                {
                    // Entities already in the list are not added again.
                    if (!deadEntities.Contains(entity))
                    {
                        deadEntities.Add(entity);
                    }
                }
            }

            return deadEntities;
        }

        public IEnumerable<ICadEntity> FindAllDependentEntities(ICadEntity targetEntity, ICadProduct cadProduct)
        {
            var collection = new Dictionary<int, ICadEntity>();

            var restructureCmd = FindFirstCommandWithName("RestructureProductCmd") as IRestructureProductCmd;

            var assembly = targetEntity as ICadAssembly;
            if (assembly != null)
            {
                foreach (ICadInstance instance in assembly.Instances)
                {
                    // Results are keyed by entity id, so an entity reached through both an
                    // instance and the assembly appears once.
                    collection[instance.Id] = instance;
                    foreach (ICadDagBase entity in FindAllSpawnedEntities(instance, cadProduct, restructureCmd))
                    {
                        collection[entity.Id] = entity;
                    }
                }
            }

            foreach (ICadDagBase entity in FindAllSpawnedEntities(targetEntity, cadProduct, restructureCmd))
            {
                collection[entity.Id] = entity;
            }

            return collection.Values;
        }


        private static List<ICadEntity> FindAllSpawnedEntities(ICadEntity entity, ICadProduct cadProduct, IRestructureProductCmd restructureCommand)
        {
            var spawns = new List<ICadEntity>();
            if (restructureCommand != null)
            {
                // The empty result list doubles as the visited set, so outputs found deeper in the
                // recursion are not added twice.
                spawns.AddRange(FindAllSpawnedEntitiesRecursive(entity, spawns, cadProduct, restructureCommand));
            }
            return spawns;
        }

        private static List<ICadEntity> FindAllSpawnedEntitiesRecursive(ICadEntity entity, ICollection<ICadEntity> visitedEntities, ICadProduct cadProduct, IRestructureProductCmd restructureCommand)
        {
            var spawns = new List<ICadEntity>();
            foreach (IRestructureProductCmdArgs restructureProductCmdArgs in restructureCommand.CommandArgsList)
            {                
                // Only create-entity restructure args spawn new entities. Other restructure
                // actions are ignored here.
                if (restructureProductCmdArgs.IsCreateEntityAction && restructureProductCmdArgs.ContainsInput(entity.Fingerprint))
                {
                    foreach (ICoreFingerprint fingerprintProduct in restructureProductCmdArgs.Outputs)
                    {
                        EFingerprintMatchCodes unused;
                        var target = cadProduct.FindEntityByFingerprint(fingerprintProduct, out unused) as ICadDagBase;
                        // An entity is followed only once. This stops the recursion when
                        // restructure outputs refer back to their own inputs.
                        if (target != null && !spawns.Contains(target) && !visitedEntities.Contains(target))
                        {
                            spawns.Add(target);
                            // The recursion follows outputs that are themselves inputs of further
                            // create-entity actions, collecting the whole chain.
                            spawns.AddRange(FindAllSpawnedEntitiesRecursive(target, new List<ICadEntity>(visitedEntities.Concat(spawns)), cadProduct, restructureCommand));
                        }
                    }
                }
            }
            return spawns;
        }

        /// <summary>
        /// Sets the process plan table id.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <param name="updateCadDocument">if set to <c>true</c> [update cad document].</param>
        /// <quality>Test</quality>
        public void SetProcessPlanTableId(DynamicAttributeId value, bool updateCadDocument)
        {
            var processArgPlanningCmdArgs = GetProcessPlanningCmdArgs();
            if (processArgPlanningCmdArgs == null)
            {
                // The arg is created and registered only when none exists. An existing arg is
                // updated in place so its action id is kept.
                processArgPlanningCmdArgs = (IProcessPlanningCmdArgs)commandSet.GetNewCommandInstance("ProcessPlanningCmd").CreateCommandArgs();
                processArgPlanningCmdArgs.ProcessPlanTableId = value;
                AddCommandArg(processArgPlanningCmdArgs);
            }
            else
            {
                processArgPlanningCmdArgs.ProcessPlanTableId = value;
            }

            if (updateCadDocument)
            {
                // A regeneration runs only when requested, because ReadXml calls this while
                // loading, before anything can be executed.
                RegenerateSingleArg(processArgPlanningCmdArgs.ActionId, new ProgressTracker());
            }
        }

        private IProcessPlanningCmdArgs GetProcessPlanningCmdArgs()
        {
            ICommand processPlanningCmd = FindFirstCommandWithName("ProcessPlanningCmd");
            IProcessPlanningCmdArgs processArgPlanningCmdArgs = null;
            if (processPlanningCmd != null)
            {
                // First throws when the command exists but holds no arguments. A missing command
                // gives null.
                processArgPlanningCmdArgs = (IProcessPlanningCmdArgs)processPlanningCmd.CommandArgsList.First();
            }
            return processArgPlanningCmdArgs;
        }
        
        /// <summary>
        /// Gets the user defined process plan.
        /// </summary>
        /// <value>The user defined process plan.</value>
        public DataTable ProcessPlanningUserDefinedTable
        {
            get
            {
                var processArgPlanningCmdArgs = GetProcessPlanningCmdArgs();
                return processArgPlanningCmdArgs != null ? processArgPlanningCmdArgs.UserDefinedProcessPlan : new DataTable();
            }
        }

        /// <summary>
        /// Gets the process plan attribute id.
        /// </summary>
        /// <value>The process plan attribute id.</value>
        public DynamicAttributeId ProcessPlanAttributeId
        {
            get
            {
                var processArgPlanningCmdArgs = GetProcessPlanningCmdArgs();
                return processArgPlanningCmdArgs != null ? processArgPlanningCmdArgs.ProcessPlanTableId : DynamicAttributeId.InvalidId;
            }
        }

        /// <summary>
        /// Gets the inspection planning cmd args.
        /// </summary>
        /// <param name="createIfMissing">if set to <c>true</c> [create if missing].</param>
        /// <returns></returns>
        /// <quality>Test</quality>
        public IInspectionPlanningCmdArgs GetInspectionPlanningCmdArgs(bool createIfMissing)
        {
            var inspectionPlanningCmd = FindFirstCommandWithName("InspectionPlanningCmd");
            IInspectionPlanningCmdArgs inspectionPlanningArgs = null;
            if (inspectionPlanningCmd != null)
            {
                // As above, an existing command with no arguments throws instead of returning
                // null.
                inspectionPlanningArgs = (IInspectionPlanningCmdArgs)inspectionPlanningCmd.CommandArgsList.First();
            }
            
            if (inspectionPlanningArgs == null && createIfMissing)
            {
                // A new arg is created only when the command is missing and the caller asked for
                // one.
                inspectionPlanningArgs = (IInspectionPlanningCmdArgs)commandSet.GetNewCommandInstance("InspectionPlanningCmd").CreateCommandArgs();
                AddCommandArg(inspectionPlanningArgs);
            }
            return inspectionPlanningArgs;
        }

        /// <summary>
        /// Removes the inspection planning CMD args.
        /// </summary>
        /// <param name="progressTracker">The progress tracker.</param>
        /// <quality>Test</quality>
        public void RemoveInspectionPlanningCmdArgs(ProgressTracker progressTracker)
        {
            var inspectionPlanningArgs = GetInspectionPlanningCmdArgs(false);
            // The plan is cleared and replayed before the arg is removed, so the product is
            // emptied of inspection data. Removing it first would leave nothing to replay.
            inspectionPlanningArgs.Clear();
            RegenerateSingleArg(inspectionPlanningArgs.ActionId, progressTracker);
            RemoveCommandArg(inspectionPlanningArgs);
        }

        /// <summary>
        /// Changes the process step scene info.
        /// </summary>
        /// <param name="processStepName">Name of the process step.</param>
        /// <param name="additionalSceneInfo">The additional scene info for the preview.</param>
        /// <quality>Test</quality>
        public void ChangeProcessStepSceneInfo(LinkingText processStepName, ProcessStepEvaluatedAdditionalSceneInfo additionalSceneInfo)
        {
            var processPlanningCmdArgs = GetProcessPlanningCmdArgs();
            processPlanningCmdArgs.SetAdditionalSceneInfo(processStepName, additionalSceneInfo);
        }
        
        /// <summary>
        /// Rearranges a characteristic relative to another one.
        /// </summary>
        /// <param name="sourceCharacteristicId">The characteristic you want to rearrange.</param>
        /// <param name="targetCharacteristicId">The characteristic you want to place <see cref="sourceCharacteristicId"/> after.</param>
        /// <quality>Test</quality>
        /// <param name="product"></param>
        /// <param name="progressTracker"></param>
        public void ReorderInspectionCharacteristics(Guid sourceCharacteristicId,Guid targetCharacteristicId, ICadProduct product, ProgressTracker progressTracker)
        {
            IInspectionPlanningCmdArgs inspectionPlanningCmdArgs = GetInspectionPlanningCmdArgs(false);
            inspectionPlanningCmdArgs.ReorderInspectionCharacteristics(sourceCharacteristicId, targetCharacteristicId);
            inspectionPlanningCmdArgs.IncrementAllRecordsUpdateCounter(false);
            RegenerateSingleArg(inspectionPlanningCmdArgs.ActionId, progressTracker);
        }

        /// <summary>
        /// Removes the characteristic.
        /// </summary>
        /// <param name="id">The id of the characteristic you want to remove.</param>
        /// <quality>Test</quality>
        /// <param name="progressTracker"></param>
        public void RemoveCharacteristic(Guid id, ProgressTracker progressTracker)
        {
            IInspectionPlanningCmdArgs inspectionPlanningCmdArgs = GetInspectionPlanningCmdArgs(false);
            inspectionPlanningCmdArgs.RemoveCharacteristic(id);
            inspectionPlanningCmdArgs.IncrementAllRecordsUpdateCounter(false);
            RegenerateSingleArg(inspectionPlanningCmdArgs.ActionId, progressTracker);
        }

        /// <summary>
        /// Updates the characteristic associations.
        /// </summary>
        /// <param name="id">The id.</param>
        /// <param name="associations">The associations.</param>
        /// <param name="progressTracker">The progress tracker.</param>
        /// <param name="cameraSettings"></param>
        /// <quality>Test</quality>
        public void UpdateCharacteristicAssociations(Guid id, IEnumerable<InspectionPlanningRecordAssociation> associations, ProgressTracker progressTracker, ICameraSettings cameraSettings)
        {
            var inspectionPlanningCmdArgs = GetInspectionPlanningCmdArgs(false);
            inspectionPlanningCmdArgs.UpdateCharacteristicAssociations(id, associations,cameraSettings);
            RegenerateSingleArg(inspectionPlanningCmdArgs.ActionId, progressTracker);
        }

        /// <summary>
        /// Updates the characteristic LeaderLine and IsAttached flags based on the new location
        /// of the specified balloon.
        /// </summary>
        /// <param name="balloon">The balloon whose new location should
        /// be recorded in the cax document.</param>
        /// <quality>Test</quality>
        public void UpdateCharacteristicBalloonLocation(IBalloon balloon)
        {
            GetInspectionPlanningCmdArgs(false).UpdateCharacteristicBalloonLocation(balloon);
        }


        /// <summary>
        /// Updates the characteristic details.
        /// </summary>
        /// <param name="id">The id.</param>
        /// <param name="details">The details.</param>
        /// <quality>Test</quality>
        public void UpdateCharacteristicDetails(Guid id, InspectionPlanningDetails details)
        {
            var inspectionPlanningCmdArgs = GetInspectionPlanningCmdArgs(false);
            inspectionPlanningCmdArgs.UpdateCharacteristicDetails(id, details);
            RegenerateSingleArg(inspectionPlanningCmdArgs.ActionId, new ProgressTracker());
        }

        /// <summary>
        /// Forces an update of the inspection planning table (and any queries that might affect it)
        /// since using UpdateCharacteristicAssociations and other methods on the inspectionPlanning object
        /// does not mark this object as out of date.
        /// </summary>
        /// <quality>Test</quality>
        public void ForceInspectionPlanningRefresh()
        {
            IInspectionPlanningCmdArgs inspectionPlanningCmdArgs =  GetInspectionPlanningCmdArgs(false);
            if (inspectionPlanningCmdArgs != null)
            {
                inspectionPlanningCmdArgs.IncrementAllRecordsUpdateCounter(true);
            }
        }

        /// <summary>
        /// Assigns to process step.
        /// </summary>
        /// <param name="processStepName">Name of the process step.</param>
        /// <param name="occurrence">The occurrence.</param>
        /// <param name="isAdditive">if set to <c>true</c> [is additive].</param>
        /// <quality>Test</quality> 
        public void AssignToProcessStep(LinkingText processStepName, ICadComponentOccurrence occurrence, bool isAdditive)
        {
            IProcessPlanningCmdArgs args = GetProcessPlanningCmdArgs();
            args.AssignToProcessStep(processStepName, occurrence, isAdditive);
        }
                
        /// <summary>
        /// Unassigns from process step.
        /// </summary>
        /// <param name="processStepName">Name of the process step.</param>
        /// <param name="occurrence">The occurrence.</param>
        /// <param name="product">The product.</param>
        /// <returns>
        /// 	<c>true</c> if successfully removed the occurrence from the process step. otherwise, <c>false</c>.
        /// </returns>
        /// <quality>Test</quality>
        public bool UnassignFromProcessStep(LinkingText processStepName, ICadComponentOccurrence occurrence, ICadProduct product)
        {
            IProcessPlanningCmdArgs args = GetProcessPlanningCmdArgs();
            return args.Unassign(processStepName, occurrence, product);
        }

        /// <summary>
        /// Executes the process planning command.
        /// </summary>
        /// <quality>Test</quality>
        public void ExecuteProcessPlanningCommand()
        {
            ICommand command = FindFirstCommandWithName("ProcessPlanningCmd");
            IProcessPlanningCmdArgs args = (IProcessPlanningCmdArgs)command.CommandArgsList.First();
            RegenerateSingleArg(args.ActionId, new ProgressTracker());
        }

        /// <summary>
        /// Regenerates the single arg.
        /// </summary>
        /// <param name="actionId">The action id.</param>
        /// <param name="progressTracker">The progress tracker.</param>
        /// <returns></returns>
        /// <quality>Test</quality>
        public IScriptOutputArgs RegenerateSingleArg(int actionId, ProgressTracker progressTracker)
        {
            var commandArgs = GetCommandArgByActionId(actionId);

            if (commandArgs == null)
            {
                // An action id that is not found is a hard error instead of a no-op.
                throw new CoreException("Specified args not found in the recipe using the specified action id! Cannot regenerate!");
            }

            // A throwaway script holding only the preprocessed copy of the one arg is run against
            // this recipe. The recipe itself is not replayed, and the original arg stays as it is.
            var preProcessedScript = new CadScriptDocument(){EventBroker = this.EventBroker};
            preProcessedScript.AddCommandArg(commandArgs.Preprocess(CoreToolkitFactory.Instance.PreprocessorVariables));
            return preProcessedScript.ExecuteScript(progressTracker, this);
        }

        /// <summary>
        /// Opens the recipe.
        /// </summary>
        /// <param name="recipePath">The recipe path.</param>
        /// <param name="onlyReadImportAndExport">if set to <c>true</c> [only read import and export].</param>
        /// <param name="errorMessage">The error message.</param>
        /// <param name="progressTracker">The progress tracker.</param>
        /// <returns></returns>
        /// <quality>Test</quality>
        public static ICadScriptDocument OpenRecipeFile(string recipePath, bool onlyReadImportAndExport, out string errorMessage, ProgressTracker progressTracker)
        {
            var connector = new CoreFileConnector(recipePath, progressTracker);
            return OpenRecipe(onlyReadImportAndExport, out errorMessage, connector);
        }

        private static ICadScriptDocument OpenRecipe(bool onlyReadImportAndExport, out string errorMessage, IDataConnector connector)
        {
            ICadScriptDocument cadScriptDocument = null;

            IFormat format = CoreToolkitFactory.Instance.GetFormat(EFactoryTypes.CaxFormat);
            if (format != null)
            {
                // The minimal read flag is set on the shared format before it reads the connector.
                format.PerformMinimalRead = onlyReadImportAndExport;
                IScriptDocument scriptDocument = (IScriptDocument)format.RetrieveDocument(connector, out errorMessage);
                if (scriptDocument != null)
                {
                    cadScriptDocument = new CadScriptDocument();
                    cadScriptDocument.CopyFromAndFixUp(scriptDocument, onlyReadImportAndExport);
                }
                else
                {
                    // A missing document appends to any message the format already produced.
                    errorMessage += " null ScriptDocument.";
                }
            }
            else
            {
                errorMessage = "Error getting format.";
            }

            return cadScriptDocument;
        }

        /// <summary>
        /// Sets positions of instances in assemblies.
        /// </summary>
        /// <param name="instanceTransformMap">The instance transform map.</param>
        /// <param name="product">The product.</param>
        /// <quality>Test</quality>
        public void SetInitialPositions(Dictionary<ICadInstance, Matrix4x4> instanceTransformMap, ICadProduct product)
        {
            foreach (var kvp in instanceTransformMap)
            {
                ICadInstance instance = kvp.Key;
                Matrix4x4 transform = kvp.Value;
                ISetInitialPositionCmdArgs transformArgs = (ISetInitialPositionCmdArgs)GetCommandArgsForCommandTypeAndEntity(ECadCommandType.SetInitialPosition, instance, product).FirstOrDefault();
                if (transformArgs != null)
                {
                    // The new transform is multiplied onto the recorded one, so repeated moves
                    // build on each other instead of replacing the recorded transform.
                    transformArgs.Transform = transform.Multiply(transformArgs.Transform);
                }
                else
                {
                    // The first move of an instance creates an arg keyed by the instance's
                    // fingerprint.
                    transformArgs = (ISetInitialPositionCmdArgs)commandSet.GetNewCommandInstance("SetInitialPositionCmd").CreateCommandArgs();
                    transformArgs.Fingerprint = instance.Fingerprint;
                    transformArgs.Transform = transform;
                    AddCommandArg(transformArgs);
                }
            }
            // All initial positions are replayed once after the loop instead of once per instance.
            RegenerateScript(ECadCommandType.SetInitialPosition, ECadCommandType.SetInitialPosition, new ProgressTracker());
        }

        /// <summary>
        /// Clears initial positions of instances. 
        /// </summary>
        /// <param name="instances">The instances.</param>
        /// <param name="product">The product.</param>
        /// <quality>Test</quality>
        public void ClearInitialPositions(IEnumerable<ICadInstance> instances, ICadProduct product)
        {
            bool clearedTransformationArgs = false;
            foreach (ICadInstance instance in instances)
            {
                foreach (IFingerprintBasedArgs setInitialPositionCmdArgs in GetCommandArgsForCommandTypeAndEntity(ECadCommandType.SetInitialPosition, instance, product))
                {
                    // The instance goes back to its original transform for each arg removed.
                    // Several args on one instance just repeat the same reset.
                    instance.SetTransform(instance.OriginalTransform);
                    RemoveCommandArg(setInitialPositionCmdArgs);
                    clearedTransformationArgs = true;
                }
            }
            // Nothing is announced when no arg was found for any of the instances.
            if (!clearedTransformationArgs)
            {
                return;
            }
            // A single id of -1 is sent as the list of modified ids instead of the individual
            // instances.
            var modifiedIds = new List<int> { -1 };
            ((ICadDocument)product).DocModifyNotification(this, new DocUpdateArgs(null, modifiedIds, DocUpdateType.ObjectMoved));
        }

        /// <summary>
        /// Accepts Recipe Visitor to iterate through logic within the <see cref="CadScriptDocument"/> without concern of specific implementation.
        /// </summary>
        /// <param name="visitor">The visitor.</param>
        /// <quality>Test</quality>
        public void AcceptVisitor(IRecipeVisitor visitor)
        {
            foreach (ScriptCommandContainer commandEntry in CommandList)
            {
                commandEntry.Command.AcceptVisitor(visitor);
            }
        }

        private void AddMissingStandardAttributes()
        {
            // Recipes with no imports get no standard attributes.
            if (ImportCount == 0)
            {
                return;
            }

            IAddAttributesCmdArgs standardArgs = null;
            var addAttributesCmd = (IAddAttributesCmd)FindFirstCommandWithName("AddAttributesCmd");
            if (addAttributesCmd != null)
            {
                standardArgs = addAttributesCmd.GetFirstAttributeDataConnectorWithId(KnownDataConnectorIds.Standard);
            }

            if (standardArgs == null)
            {
                standardArgs = (IAddAttributesCmdArgs)commandSet.GetNewCommandInstance("AddAttributesCmd").CreateCommandArgs();
                standardArgs.DataConnectorId = KnownDataConnectorIds.Standard;
                AddCommandArg(standardArgs);
            }

            // The records are copied before removal so that the source list is not modified during
            // enumeration. All records are then rebuilt from the current standard connector.
            foreach (AttributeSettingsRecord standardRecord in new List<AttributeSettingsRecord>(standardArgs.AttributeRecords))
            {
                standardArgs.RemoveAttribute(standardRecord.AttributeId);
            }

            AddStandardAttributeRecords(standardArgs);
        }

        public static void AddStandardAttributeRecords(IAddAttributesCmdArgs standardAttributeArgs)
        {
            var standardDataConnector = CoreToolkitFactory.Instance.GetAttributeDataConnector(KnownDataConnectorIds.Standard);
            // When the standard connector is missing or lists no attributes, the args are left
            // empty.
            if (standardDataConnector?.SupportedAttributes != null)
            {
                foreach (var attribute in standardDataConnector.SupportedAttributes)
                {
                    var applicableObjectTypes = attribute.ApplicableObjectTypes;
                    var attributeId = attribute.AttributeType.Id;
                    // Each attribute gets one tuple per standard object type it can apply to.
                    var applicableTuples = StandardDynamicObjectTypes.AllTypes
                        .Where(objectType => applicableObjectTypes.CanApplyToObjectType(objectType))
                        .Select(objectType => new DynamicObjectTypeAttributeIdTuple(objectType.Id, attributeId));

                    standardAttributeArgs.AddAttribute(new AttributeSettingsRecord(attributeId, applicableTuples, attribute.AttributeType.DataType));
                }
            }
        }

        private void Insert(int index, ICommand command)
        {
            lock (sync)
            {
                base.CommandList.Insert(index, new ScriptCommandContainer(command, null));
            }
            // The modification notice is sent outside the lock.
            DocModifyNotification();
        }

        /// <summary>
        /// Finds all entities that are targeted by arguments of the given command type.
        /// </summary>
        /// <param name="cadCommandType"></param>
        /// <param name="product"></param>
        /// <returns></returns>
        public IDictionary<ICadEntity, ICadCommandArgs> GetAllEntitiesWithActions(ECadCommandType cadCommandType, ICadProduct product)
        {
            // Inspection data is not held as fingerprint args, so these types are refused instead
            // of returning an incomplete map.
            if (cadCommandType == ECadCommandType.InspectionPlanning || cadCommandType == ECadCommandType.Inspection)
            {
                throw new Exception("cadCommandType not supported");
            }
                
            ICommand command = FindFirstCommandWithName(CadCommandNames.GetCommandNameFromEnum(cadCommandType));
            if (product == null || command == null)
            {
                return new Dictionary<ICadEntity, ICadCommandArgs>(0);
            }

            var returnedEntityCommandArgsMap = new Dictionary<ICadEntity, ICadCommandArgs>();
            foreach (var commandArg in command.CommandArgsList)
            {
                var fpArgs = commandArg as IFingerprintBasedArgs;
                if (fpArgs != null)
                {
                    var entity = product.FindEntityByFingerprint(fpArgs.Fingerprint);
                    if (entity != null)
                    {
                        // When several args target the same entity, the last one wins.
                        returnedEntityCommandArgsMap[entity] = fpArgs;
                    }
                }
            }
            return returnedEntityCommandArgsMap;
        }

        /// <summary>
        /// Find all entities that will be changed by an action potentially returns an incomplete when action is Inspection
        /// </summary>
        /// <param name="product"></param>
        /// <returns></returns>
        public IList<KeyValuePair<ICadEntity, ECadCommandType>> GetAllEntitiesWithActions(ICadProduct product)
        {
            if (product == null)
            {
                // An empty read-only list is returned when there is no product.
                return new List<KeyValuePair<ICadEntity, ECadCommandType>>(0).AsReadOnly();
            }
            var returnedEntityCommandTypeMap = new List<KeyValuePair<ICadEntity, ECadCommandType>>();
            var allCommands = GetAllCommands();
            foreach (var command in allCommands)
            {
                foreach (var commandArg in command.CommandArgsList)
                {
                    var fpArgs = (ICadCommandArgs)commandArg as IFingerprintBasedArgs;
                    if (fpArgs != null)
                    {
                        var entity = product.FindEntityByFingerprint(fpArgs.Fingerprint);
                        if (entity != null)
                        {
                            returnedEntityCommandTypeMap.Add(new KeyValuePair<ICadEntity, ECadCommandType>(entity, CadCommandNames.GetCommandEnumFromStringName(fpArgs.CommandName)));
                        }
                    }
                }
            }

            //The inspection planning information isn't stored as commands or CommandArgs so get the entities that have the relevant details from the inspection planning collection.
            if(product.InspectionPlanning != null)
            {
                // Inspection plan entries are added from the product because they are not stored
                // as command args. Only 3D balloons are included.
                var balloonsInInspectionPlan = product.InspectionPlanning.InspectionPlan
                    .Select(r => new { r, bo = r.BalloonOccurrence })
                    .Where(a => a.bo != null && a.bo.Gdt.GdtType == EGDTTypes.Balloon3D);
                returnedEntityCommandTypeMap.AddRange(balloonsInInspectionPlan.Select(a => new KeyValuePair<ICadEntity, ECadCommandType>(a.bo, ECadCommandType.InspectionPlanning)));
            }

            return returnedEntityCommandTypeMap.AsReadOnly();
        }

        /// <summary>
        /// Inserts the command at the beginning of the list of commands.
        /// </summary>
        /// <param name="command"></param>
        /// <quality>Test</quality>
        public void InsertAtBeginning(ICommand command)
        {
            Insert(0, command);
        }
        
        /// <summary>
        /// News the command.
        /// </summary>
        /// <param name="commandType">Type of the command.</param>
        /// <returns></returns>
        /// <quality>Test</quality>
        public ICadCommand NewCommand(ECadCommandType commandType)
        {
            return commandSet.GetNewCommandInstance(CadCommandNames.GetCommandNameFromEnum(commandType)) as ICadCommand;
        }

        /// <summary>
        /// Builds portions of the script based on the type of command, command parameters and what entities are selected.
        /// </summary>
        /// <param name="expectCommandPresent">if set to <c>true</c> [expect command present].</param>
        /// <param name="commandType">What type of command to build.</param>
        /// <param name="selectedEntities">The selected entities.</param>
        /// <returns>A new command holding the preprocessed arguments of the matching command in this recipe.</returns>
        /// <quality>Test</quality>
        public ICadCommand BuildCoverageCommandSnippet(bool expectCommandPresent, ECadCommandType commandType, IEnumerable<ICadEntity> selectedEntities)
        {
            ICommand command = FindFirstCommandWithName(CadCommandNames.GetCommandNameFromEnum(commandType));
            if (command == null)
            {
                // A missing command yields null, unless the caller required the command, in which
                // case it throws.
                if (expectCommandPresent)
                {
                    throw new Exception("Command does not exist in Recipe: " + commandType);
                }
                return null;
            }

            ICadCommand cadCommand = NewCommand(commandType);
            if (selectedEntities != null)
            {
                var cadEditCommand = command as ICadEditCmd;
                //if commands references commands. It does not contain arguments that are based on entities
                if (cadEditCommand != null && !cadEditCommand.DoesCommandContainRoot)
                {
                    foreach (IFingerprintBasedArgs arg in cadEditCommand.CommandArgsList)
                    {
                        if (IsEntryOnSelectionList(arg, selectedEntities))
                        {
                            cadCommand.AddCommandArgsToList(arg.Preprocess(CoreToolkitFactory.Instance.PreprocessorVariables));
                        }
                    }
                    return cadCommand;
                }
            }

            foreach (ICommandArgs arg in command.CommandArgsList)
            {
                cadCommand.AddCommandArgsToList(arg.Preprocess(CoreToolkitFactory.Instance.PreprocessorVariables));
            }

            return cadCommand;
        }

        private static bool IsEntryOnSelectionList(IFingerprintBasedArgs entry, IEnumerable<ICadEntity> selectedEntities)
        {
            foreach (ICadEntity selectedEntity in selectedEntities)
            {
                // A selected root matches every entry.
                if (selectedEntity.Fingerprint.IsRoot)
                {
                    return true;
                }
                if (selectedEntity.Fingerprint.Equals(entry.Fingerprint))
                {
                    return true;
                }
                var cadInstance = selectedEntity as ICadInstance;
                // An instance also matches args that target the entity it references.
                if (cadInstance != null && cadInstance.ReferencedEntity.Fingerprint.Equals(entry.Fingerprint))
                {
                    return true;
                }
            }
            return false;
        }

        #region Replay

        /// <summary>
        /// Prepares the replay script.
        /// </summary>
        /// <param name="upstreamCmdType">Type of the upstream CMD.</param>
        /// <param name="downstreamCommandType">Type of the downstream command.</param>
        /// <param name="selectedEntities">The selected entities.</param>
        /// <returns></returns>
        /// <quality>Test</quality>
        public ICadScriptDocument PrepareReplayScript(ECadCommandType upstreamCmdType, ECadCommandType downstreamCommandType, IEnumerable<ICadEntity> selectedEntities)
        {
            return PrepareReplayScript(upstreamCmdType, downstreamCommandType, selectedEntities, true, true);
        }

        private ICadScriptDocument PrepareReplayScript(ECadCommandType upstreamCmdType, ECadCommandType downstreamCommandType, IEnumerable<ICadEntity> selectedEntities, bool optimizeToIgnoreIncrementalRefreshConsistency, bool refreshErrorChecking)
        {
            var replayScript = new CadScriptDocument(){EventBroker = this.EventBroker, RefreshErrorChecking = refreshErrorChecking};

            //Bail if the upstream command type comes after the downstream command type in the execution order
            if (downstreamCommandType != ECadCommandType.Invalid && Array.IndexOf(CommandExecutionOrder, upstreamCmdType) > Array.IndexOf(CommandExecutionOrder, downstreamCommandType))
            {
                return replayScript;
            }
            
            // The walk covers every type from the upstream one to the end of
            // CommandExecutionOrder. The downstream check at the bottom ends it early, and passing
            // Invalid as the downstream type replays everything from the upstream type on.
            for (ECadCommandType cmdType = upstreamCmdType; cmdType != ECadCommandType.Invalid; cmdType = GetNextCommandInOrder(cmdType))
            {
                var cmdSnippet = BuildCoverageCommandSnippet(false, cmdType, selectedEntities);
                if(cmdSnippet != null && cmdSnippet.CommandArgumentCount > 0)
                {
                    replayScript.AddCommand(cmdSnippet, null);
                }
                else if (cmdType == ECadCommandType.IncrementalRefresh && !optimizeToIgnoreIncrementalRefreshConsistency)
                {
                    // Some commands (like tessellation) need to be present in order to recompute some relevant data model that is used on the graphics side of the world.
                    // Add these in cases when we need the commands to appear in order to keep the <see cref="CadDocument"/> state as consistent as required, even if it
                    // is a noop otherwise.
                    ICadCommand cmd = NewCommand(cmdType);
                    replayScript.AddCommand(cmd);
                }

                // The downstream type is inclusive. Its snippet has already been added above
                // before the loop stops.
                if (cmdType == downstreamCommandType)
                {
                    break;
                }
            }

            return replayScript;
        }

        /// <summary>
        /// Regenerates the script.
        /// </summary>
        /// <param name="upstreamCmdType">Type of the upstream CMD.</param>
        /// <param name="downstreamCommandType">Type of the downstream command.</param>
        /// <param name="progressTracker">The progress tracker.</param>
        /// <returns></returns>
        /// <quality>Test</quality>
        public IScriptOutputArgs RegenerateScript(ECadCommandType upstreamCmdType, ECadCommandType downstreamCommandType, ProgressTracker progressTracker)
        {
            //If we are doing full regen on clean recipe, or if we are commanded to
            //process to the leaf level - we must do a refresh errors check.
            ICadScriptDocument replayScript = PrepareReplayScript(upstreamCmdType, downstreamCommandType, null, false, true);
            return replayScript.ExecuteScript(progressTracker, this);
        }
        public void RegenerateScriptWithoutFullRefreshErrorCheck(ECadCommandType upstreamCmdType, ECadCommandType downstreamCommandType, ProgressTracker progressTracker)
        {
            //If we are removing a view or an annotation, we don't need to do 
            //a full refresh error check, as it's a subset of objects
            //we already wouldn't have gotten any errors for if we had done this operation
            //in the correct order originally.
            ICadScriptDocument replayScript = PrepareReplayScript(upstreamCmdType, downstreamCommandType, null, false, false);
            replayScript.ExecuteScript(progressTracker, this);
        }
        #endregion
        
        #region IQuery implementation

        /// <summary>
        /// Gets the queries.
        /// </summary>
        /// <value>The queries.</value>
        public IEnumerable<IQueryCmdArgs> Queries
        {
            get
            {
                ICommand queryCmd = FindFirstCommandWithName("QueryCmd");
                return queryCmd == null ? new IQueryCmdArgs[0] : queryCmd.CommandArgsList.Cast<IQueryCmdArgs>(); 
            }
        }

        /// <summary>
        /// Gets or sets the event broker.
        /// </summary>
        /// <value>The event broker.</value>
        public IEventBroker EventBroker { get; set; }
        
        /// <summary>
        /// Applies the or update actions on query.
        /// </summary>
        /// <param name="query">The query.</param>
        /// <param name="product">The product.</param>
        /// <param name="progressTracker">The progress tracker.</param>
        /// <param name="actions">The actions.</param>
        /// <exception cref="System.InvalidOperationException">Cannot currently add more than one type of action to a query per call.</exception>
        /// <quality>Test</quality>
        public void ApplyOrUpdateActionsOnQuery(IQueryCmdArgs query, ICadProduct product, ProgressTracker progressTracker, params ICadCommandArgs[] actions)
        {
            // First throws on an empty params array, so at least one action is required. All
            // actions must share the type of the first one.
            ECadCommandType actionType = actions.First().CadCommandType;
            if (actions.Any(a => a.CadCommandType != actionType))
            {
                throw new InvalidOperationException("Cannot currently add more than one type of action to a query per call.");
            }

            // The product is reverted using the actions the queries hold before the query is
            // edited. Reverting afterwards would miss the effects of the actions being removed.
            List<ECadCommandType> commandsRolledBack = RollbackQueryActions(product);

            // Only actions of the incoming type are replaced. Actions of other types on the same
            // query stay in place.
            query.RemoveActions(actionType);

            foreach (var action in actions)
            {
                query.AddAction(action);
            }

            RefreshQueryActionsAndIndividualActions(product, commandsRolledBack, progressTracker);
        }

        /// <summary>
        /// Reverts the contained query actions.
        /// </summary>
        /// <param name="queryId">The query id.</param>
        /// <param name="product">The product.</param>
        /// <param name="actionType">Type of the action.</param>
        /// <param name="progressTracker">The progress tracker.</param>
        /// <quality>Test</quality>
        public void RevertContainedQueryActions(int queryId, ICadProduct product, ECadCommandType actionType, ProgressTracker progressTracker)
        {
            var query = (IQueryCmdArgs) GetCommandArgByActionId(queryId);
            if (query.HasAction(actionType))
            {
                var commandsRolledBack = RollbackQueryActions(product);
                query.RemoveActions(actionType);
                RefreshQueryActionsAndIndividualActions(product, commandsRolledBack, progressTracker);
            }
        }

        /// <summary>
        /// Removes the query.
        /// </summary>
        /// <param name="queryId">The query id.</param>
        /// <param name="product">The product.</param>
        /// <param name="progressTracker">The progress tracker.</param>
        /// <quality>Test</quality>
        public void RemoveQuery(int queryId, ICadProduct product, ProgressTracker progressTracker)
        {
            var query = (IQueryCmdArgs) GetCommandArgByActionId(queryId);
            // The rollback and replay are needed only when the query carries actions. Otherwise
            // removing the arg is enough.
            bool hasActions = query.Actions.Any();
            List<ECadCommandType> commandsRolledBack = null;
            if (hasActions)
            {
                commandsRolledBack = RollbackQueryActions(product);
            }

            RemoveCommandArg(query);

            if (hasActions)
            {
                RefreshQueryActionsAndIndividualActions(product, commandsRolledBack, progressTracker);
            }
            // The product's query info is refreshed even without actions, so the removed query
            // disappears from it.
            QueryHelpers.CopyQueryInfoToCadDocument(Queries, product);

            if(hasActions)
            {
                SendBrokeredEvent(BrokeredEventType.QueryActionsChanged, null);
            }

            if (query.Category == QueryCategory.Camera)
            {
                bool modified = false;
                foreach (var view in Views)
                {
                    foreach (var viewQueryInfo in view.Queries)
                    {
                        if (viewQueryInfo.QueryActionId == queryId)
                        {
                            // View entries that referenced the removed camera query are detached
                            // by setting -1. The views are then refreshed once.
                            viewQueryInfo.QueryActionId = -1;
                            modified = true;
                        }
                    }
                }

                if (modified)
                {
                    RegenerateScriptWithoutFullRefreshErrorCheck(ECadCommandType.IncrementalRefresh, ECadCommandType.IncrementalRefresh, new ProgressTracker());
                }
            }
        }

        /// <summary>
        /// Updates the query.
        /// </summary>
        /// <param name="queryId">The query id.</param>
        /// <param name="queryName">Name of the query.</param>
        /// <param name="queryExpression">The query.</param>
        /// <param name="product">The product.</param>
        /// <param name="progressTracker">The progress tracker.</param>
        /// <quality>Test</quality>
        public void UpdateQuery(int queryId, string queryName, QueryExpression queryExpression, ICadProduct product, ProgressTracker progressTracker)
        {
            var queryArgs = (IQueryCmdArgs)GetCommandArgByActionId(queryId);
            queryArgs.Name = queryName;
            // A rename alone needs no replay. Only a changed expression rolls back and reapplies
            // actions.
            if (!Equals(queryArgs.Query, queryExpression))
            {
                bool hasActions = queryArgs.Actions.Any();
                List<ECadCommandType> commandsRolledBack = null;
                if (hasActions)
                {
                    commandsRolledBack = RollbackQueryActions(product);
                }

                queryArgs.Query = queryExpression;

                if (hasActions)
                {
                    RefreshQueryActionsAndIndividualActions(product, commandsRolledBack, progressTracker);
                }
            }
            QueryHelpers.CopyQueryInfoToCadDocument(Queries, product);
        }

        /// <summary>
        /// Reorders the queries.
        /// </summary>
        /// <param name="sourceQueryActionId">The source query action id.</param>
        /// <param name="targetQueryActionId">The target query action id.</param>
        /// <param name="product">The product.</param>
        /// <param name="progressTracker">The progress tracker.</param>
        /// <quality>Test</quality>
        public void ReorderQueries(int sourceQueryActionId, int targetQueryActionId, ICadProduct product, ProgressTracker progressTracker)
        {
            var sourceQueryCmdArgs = (IQueryCmdArgs)GetCommandArgByActionId(sourceQueryActionId);
            var targetQueryCmdArgs = (IQueryCmdArgs)GetCommandArgByActionId(targetQueryActionId);

            // A reorder matters only when one of the two queries carries actions, because actions
            // replay in query order.
            bool hasActions = sourceQueryCmdArgs.Actions.Any() || targetQueryCmdArgs.Actions.Any();
            List<ECadCommandType> commandsRolledBack = null;
            if (hasActions)
            {
                commandsRolledBack = RollbackQueryActions(product);
            }

            FindFirstCommandWithName("QueryCmd").ReorderCommandArgs(sourceQueryActionId, targetQueryActionId);

            if (hasActions)
            {
                RefreshQueryActionsAndIndividualActions(product, commandsRolledBack, progressTracker);
            }
        }

        /// <summary>
        /// Anies the query affects object.
        /// </summary>
        /// <param name="obj">The obj.</param>
        /// <returns></returns>
        /// <quality>Test</quality>
        public bool AnyQueryAffectsObject(IDynamicObjectWithHierarchy obj)
        {
            // The searcher runs on the current CAD document of the toolkit, not on any product
            // passed to the caller.
            var productSearcher = new ProductSearcher(CoreToolkitFactory.Instance.GetCadDocument(), true, false);
            foreach (var query in Queries)
            {
                // The query is evaluated against just this one object. Any hit means the queries
                // need a refresh.
                if (productSearcher.Search(query.Query, new IDynamicObjectWithHierarchy[] { obj }).ToArray().Length != 0)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Adds the new annotation.
        /// </summary>
        /// <param name="addAnnotationsCmdArgs">The add annotations CMD args.</param>
        /// <param name="product">The product.</param>
        /// <param name="progressTracker">The progress tracker.</param>
        /// <quality>Test</quality>
        public void AddNewAnnotation(IAddAnnotationsCmdArgs addAnnotationsCmdArgs, ICadProduct product, ProgressTracker progressTracker)
        {
            AddCommandArg(addAnnotationsCmdArgs);

            RegenerateSingleArg(addAnnotationsCmdArgs.ActionId, new ProgressTracker());

            var annotation = product.FindGdtByFingerprint(addAnnotationsCmdArgs.Fingerprint);
            // First throws when the annotation has no child occurrence.
            var component = product.GetChildOccurrencesForEntity(annotation.Id).First();
            if (AnyQueryAffectsObject(component as CadDocGdtOccurrence))
            {
                // Queries are refreshed without a rollback, because the new annotation only adds
                // results.
                RefreshQueries(product, progressTracker, false);
            }
        }

        /// <summary>
        /// Adds the new text markup.
        /// </summary>
        /// <param name="addOverlayTextBoxCmdArgs">The add annotations CMD args.</param>
        /// <param name="product">The product.</param>
        /// <param name="progressTracker">The progress tracker.</param>
        /// <quality>Test</quality>
        public void AddNewOverlayTextBox(IAddOverlayTextBoxCmdArgs addOverlayTextBoxCmdArgs, ICadProduct product, ProgressTracker progressTracker)
        {
            AddCommandArg(addOverlayTextBoxCmdArgs);

            RegenerateSingleArg(addOverlayTextBoxCmdArgs.ActionId, new ProgressTracker());
        }

        /// <summary>
        /// Adds the new text callout.
        /// </summary>
        /// <param name="charmCmdArgs">The add annotations CMD args.</param>
        /// <param name="product">The product.</param>
        /// <param name="progressTracker">The progress tracker.</param>
        /// <quality>Test</quality>
        public void AddNewCharm(IAddCharmCmdArgs charmCmdArgs, ICadProduct product, ProgressTracker progressTracker)
        {
            AddCommandArg(charmCmdArgs);

            RegenerateSingleArg(charmCmdArgs.ActionId, progressTracker);

            var part = product.FindPartByFingerprint(charmCmdArgs.Fingerprint);
            // First throws when the part has no occurrence.
            var component = product.GetOccurrencesForEntity(part.Id).First();
            if (AnyQueryAffectsObject(component as CadDocPartOccurrence))
            {
                RefreshQueries(product, progressTracker, false);
            }
        }

        /// <summary>
        /// Updates the query options.
        /// </summary>
        /// <param name="queryId">The query id.</param>
        /// <param name="logNumberOfResults">if set to <c>true</c> [log number of results].</param>
        /// <quality>Test</quality>
        public void UpdateQueryOptions(int queryId, bool logNumberOfResults)
        {
            var args = (IQueryCmdArgs) GetCommandArgByActionId(queryId);
            args.LogNumberOfResults = logNumberOfResults;
        }

        /// <summary>
        /// Refreshes the queries.
        /// </summary>
        /// <param name="product">The product.</param>
        /// <param name="progressTracker">The progress tracker.</param>
        /// <param name="rollBackActions">if set to <c>true</c> [roll back actions].</param>
        /// <quality>Test</quality>
        public void RefreshQueries(ICadProduct product, ProgressTracker progressTracker, bool rollBackActions = true)
        {
            // With no rollback, only the types still on queries are replayed, so earlier effects
            // are not reverted first.
            List<ECadCommandType> commandsRolledBack = rollBackActions ? RollbackQueryActions(product) : new List<ECadCommandType>(0);
            RefreshQueryActionsAndIndividualActions(product, commandsRolledBack, progressTracker);
        }

        private List<ECadCommandType> RollbackQueryActions(ICadProduct product)
        {
            var commandsRolledBack = new List<ECadCommandType>();

            // Each distinct action type currently attached to any query is reverted once across
            // the whole product, not per query.
            foreach (var actionType in GetCommandTypesThatAreCurrentlyAppliedToQueries())
            {
                GetQueryRevertAction(actionType, product).Invoke();
                commandsRolledBack.Add(actionType);
            }
            return commandsRolledBack;
        }
        private IEnumerable<ECadCommandType> GetCommandTypesThatAreCurrentlyAppliedToQueries()
        {
            // Distinct ensures that a type used by several queries is reverted and replayed only
            // once.
            return Queries.SelectMany(q => q.Actions, (q, a) => a.CadCommandType).Distinct();
        }

        private void RefreshQueryActionsAndIndividualActions(ICadProduct product, List<ECadCommandType> nonQueryCommandTypesToRefresh, ProgressTracker progressTracker)
        {
            // The types still applied to queries are merged into the rolled-back list without
            // duplicates. Actions that were newly added by the caller then get replayed even if
            // nothing of that type was rolled back.
            foreach (var cadCommandType in GetCommandTypesThatAreCurrentlyAppliedToQueries())
            {
                if (!nonQueryCommandTypesToRefresh.Contains(cadCommandType))
                {
                    nonQueryCommandTypesToRefresh.Add(cadCommandType);
                }
            }

            // There are two progress units, one for the query replay and one for the replay of the
            // actions. The second unit is finished even when no actions run, so the tracker always
            // completes.
            progressTracker.Init(2);

            RegenerateScript(ECadCommandType.Query, ECadCommandType.Query, progressTracker.CreateSubtracker());
            progressTracker.FinishedItem();

            // The rolled-back types are sorted by their position in CommandExecutionOrder so that
            // the earliest one starts the replay. A type missing from the order gets index -1 and
            // sorts first.
            var cadCommandTypes = nonQueryCommandTypesToRefresh
                .OrderBy(t => CommandExecutionOrder.ToList().IndexOf(t))
                .ToArray();

            // Run the commands, starting at the first thing that we rolled back (which has been the order dependent based).
            if (cadCommandTypes.Length != 0)
            {
                // A single replay runs from the earliest rolled-back type through ExecutePlugIns,
                // so later types that were not rolled back are replayed as well. When nothing was
                // rolled back, only the Query command is replayed.
                RegenerateScript(cadCommandTypes[0], ECadCommandType.ExecutePlugIns, progressTracker.CreateSubtracker());
            }
            progressTracker.FinishedItem();
        }
        
        private Action GetQueryRevertAction(ECadCommandType actionType, ICadProduct product)
        {
            ICadDocument cadDocument = (ICadDocument)product;
            switch (actionType)
            {
                case ECadCommandType.CollapseAssembly:
                    // This reverts every assembly in the product, not only those a query touched.
                    // The replay that follows reapplies collapses from every remaining source.
                    return () =>
                    {
                        foreach (ICadAssembly assembly in product.Assemblies)
                        {
                            assembly.CollapseOnExport = false;
                        }
                    };
                case ECadCommandType.DeleteParts:
                    // This undeletes instances, GD&T annotations, imported views and supplemental
                    // geometry across the product. The replay then redoes every deletion that is
                    // still in the recipe.
                    return () =>
                    {
                        foreach (ICadInstance instance in product.Instances)
                        {
                            instance.IsDeleted = false;
                        }
                        foreach (var gdt in product.GdtAnnotations)
                        {
                            gdt.IsDeleted = false;
                        }
                        foreach(var view in product.ImportedViews)
                        {
                            view.IsDeleted = false;
                        }
                        foreach(var suppGeo in product.SupplementalGeometry)
                        {
                            suppGeo.IsDeleted = false;
                        }
                    };
                case ECadCommandType.Tessellate:
                    return () =>
                    {
                        foreach (ICadPart part in product.Parts)
                        {
                            part.RevertTessellation(5, 6);
                        }
                    };
                case ECadCommandType.AddAttributes:
                    return () =>
                    {
                        // The capacity of 10 is only a hint. The map is keyed by every standard
                        // object type and holds that type's writable attribute ids.
                        var applicableAttributeIds = new Dictionary<DynamicObjectTypeId, DynamicAttributeId[]>(10);
                        foreach (var itr in StandardDynamicObjectTypes.AllTypes)
                        {
                            var attributeIds = itr.Attributes
                                .Where(a => !a.IsReadOnly)
                                .Select(a => a.Id)
                                .ToArray();
                            applicableAttributeIds.Add(itr.Id, attributeIds);
                        }

                        // Only values written by query actions that change attributes are
                        // reverted. Values set by any other action id are left as they are.
                        var actionIdsThatCanBeReverted = new HashSet<int>();
                        foreach (var query in Queries)
                        {
                            foreach (var actionArgs in query.Actions.OfType<IChangeAttributesCommandArgs>())
                            {
                                actionIdsThatCanBeReverted.Add(actionArgs.ActionId);
                            }
                        }

                        foreach (var dagObject in product.AllEntities.Concat(cadDocument.Documents).Concat(cadDocument.DocumentPages))
                        {
                            // The indexer throws KeyNotFoundException for an object whose type is
                            // not among StandardDynamicObjectTypes.AllTypes.
                            foreach (var attributeId in applicableAttributeIds[dagObject.ObjectType.Id])
                            {
                                if (dagObject.HasValueBeenSetByAction(attributeId, actionIdsThatCanBeReverted))
                                {
                                    // A missing attribute is ignored so that one object cannot
                                    // stop the revert of the rest.
                                    try
                                    {
                                        dagObject.RevertAttributeValue(attributeId);
                                    }
                                    catch (DynamicAttributeNotFoundException)
                                    {
                                    }
                                }
                            }
                            // Undelete the attribute even if the revert failed and still undelete even if the attribute was previously added by the action.
                            dagObject.UndeleteAllAttributes();
                        }
                    };
                case ECadCommandType.Inspection:
                    return () =>
                    {
                        if (product.InspectionPlanning == null)
                        {
                            return;
                        }

                        // The dictionary is used as a set, so that a view shared by several plan
                        // records is cleared once.
                        var namedViewsToClear = new Dictionary<INamedView, bool>();
    
                        foreach (var record in product.InspectionPlanning.InspectionPlan)
                        {
                            var view = record.AssociatedView;
                            if (view != null)
                            {
                                namedViewsToClear[view] = true;
                            }
                        }

                        foreach (var view in namedViewsToClear.Keys)
                        {
                            // The fingerprints are copied to an array first because the views'
                            // show list is modified inside the loop.
                            var balloonFingerPrints = view.EntitiesToShow.OfType<GdtOccurrenceFingerprint>().ToArray();
                            foreach (var fp in balloonFingerPrints)
                            {
                                var holder = product.FindHideableEntityByFingerprint(fp) as ICadGdtOccurrence;
                                // Only balloon annotations are dropped from the views. Other GD&T
                                // occurrences stay visible.
                                if (holder != null && holder.IsBalloon)
                                {
                                    view.RemoveEntityToShow(fp);
                                }
                            }
                        }
                        // The plan is replaced with an empty one instead of being set to null, so
                        // code that reads InspectionPlan after the revert still gets a collection.
                        product.InspectionPlanning = new InspectionPlanningInfo(new EvaluatedInspectionPlanningRecord[0]);

                        // The array is taken before removal because RemoveGdt changes
                        // GdtAnnotations.
                        var balloons = product.GdtAnnotations.Where(g => g.IsBalloon).ToArray();
                        if (balloons.Length != 0)
                        {
                            foreach (var gdtAnnotation in balloons)
                            {
                                gdtAnnotation.OwnerComponent.RemoveGdt(gdtAnnotation);
                            }
                            // The occurrence tree is rebuilt only when balloons were actually
                            // removed.
                            product.RebuildOccurrenceTree();
                        }
                    };
                default:
                    // Only CollapseAssembly, DeleteParts, Tessellate, AddAttributes and Inspection
                    // can be reverted. A query carrying any other action type makes every rollback
                    // throw here.
                    throw new ArgumentOutOfRangeException("actionType");
            }
        }

        public override IScriptOutputArgs ExecuteScript(ProgressTracker progressTracker, IScriptDocument recipe)
        {
            foreach (var commandContainer in CommandList)
            {
                var command = commandContainer.Command;
                if (command.CommandArgsList != null)
                {
                    foreach (var commandArg in command.CommandArgsList)
                    {
                        // Attributes written by these action ids are cleared before the run, so
                        // values from an earlier run do not survive alongside the new ones.
                        if (commandArg.ClearMyAttributesBeforeExecute)
                        {
                            StandardDynamicObjectTypes.ClearAttributesWithActionId(commandArg.ActionId);
                        }
                    }
                }
            }

            var cmdArgs = base.ExecuteScript(progressTracker, recipe);
            
            // The event lists the type of every command in this script after the base run,
            // including commands that had no arguments to execute.
            SendBrokeredEvent(BrokeredEventType.ExecutedCadCommands, CommandList.Select(c => CadCommandNames.GetCommandEnumFromStringName((c.Command.CommandName))));

            return cmdArgs;
        }

        /// <summary>
        /// Gets the IDeleteCommandArgs if there is one associated with this entity. 
        /// </summary>
        /// <param name="entity">if this is the root, pass in null.</param>
        /// <param name="cadProduct">The cad product.</param>
        /// <returns></returns>
        /// <quality>Test</quality>
        public IDeleteCmdArgs GetDeleteCommandArgsForEntity(ICadEntity entity, ICadProduct cadProduct)
        {
            IDeleteCmdArgs deleteCmdArgs = null;
            IList<IFingerprintBasedArgs> fingerprints = GetCommandArgsForCommandTypeAndEntity(ECadCommandType.DeleteParts, entity, cadProduct);
            // A result is returned only when exactly one delete arg targets the entity. Zero or
            // several matches give null.
            if (fingerprints != null && fingerprints.Count == 1)
            {
                deleteCmdArgs = fingerprints[0] as IDeleteCmdArgs;
            }

            return deleteCmdArgs;
        }

        /// <summary>
        /// Get the command args for an entity matching a command name.
        /// </summary>
        /// <typeparam name="TArg">The type of commmand arg that is expected.</typeparam>
        /// <param name="commandName">The command name.</param>
        /// <param name="component">The component.</param>
        /// <param name="cadProduct">The cad product.</param>
        /// <returns></returns>
        /// <quality>Test</quality>
        public TArg GetCommandArgsForComponent<TArg>(string commandName, ICadDagComponent component, ICadProduct cadProduct)
            where TArg: ICadCommandArgs
        {
            TArg commandArg = default(TArg);

            IList<IFingerprintBasedArgs> fingerprints = GetCommandArgsForCommandTypeAndEntity(CadCommandNames.GetCommandEnumFromStringName(commandName), component, cadProduct);
            // As with delete args, several matching args give the default value instead of one of
            // them.
            if (fingerprints != null && fingerprints.Count == 1)
            {
                commandArg = (TArg)fingerprints[0];
            }

            return commandArg;
        }

        public ITessellateCmdArgs GetTessellationCommandArgs(ICadProduct cadProduct, ICadDagComponent component)
        {
            return GetCommandArgsForComponent<ITessellateCmdArgs>("TessellateCmd", component, cadProduct);
        }

        /// <summary>
        /// Gets the delete values from command args.
        /// </summary>
        /// <param name="cadProduct">The cad product.</param>
        /// <param name="entity"></param>
        /// <param name="mode">The mode.</param>
        /// <quality>Test</quality>
        public void GetDeleteValuesFromCommandArgs(ICadProduct cadProduct, ICadEntity entity, out EPartDeletionMode mode)
        {
            //Default deletion behavior
            mode = EPartDeletionMode.None;

            // A null entity stands for the root assembly.
            var root = entity ?? cadProduct.RootAssembly;

            IDeleteCmdArgs deleteCmdArgs = GetDeleteCommandArgsForEntity(root, cadProduct);
            if (deleteCmdArgs != null)
            {
                mode = deleteCmdArgs.DeleteAction;
            }
        }
        #endregion


        /// <summary>
        /// Repairs the warnings in script.
        /// </summary>
        /// <param name="replayStatus">The replay status.</param>
        /// <param name="cadDocument">The cad document.</param>
        /// <quality>Test</quality>
        public void RepairWarningsInScript(IScriptOutputArgs replayStatus, ICadDocument cadDocument)
        {
            // Repair is skipped only when the run succeeded and reported no errors. A failed run
            // with no error entries falls through with nothing to repair.
            if (replayStatus.Success && replayStatus.Errors.Count == 0)
            {
                return;
            }

            //Make a list of all the commands that we will want to perform repairs on
            var repairsToApply = new ListMap<ICadCommand, CommandArgumentProblems>(100);

            //Add repair objects to map from source commands to repairs to apply
            foreach (var error in replayStatus.Errors)
            {
                foreach (var arg in error.ProblemArguments)
                {
                    //We want to repair only warnings
                    if (arg.ErrorCode == 0)
                    {
                        ICadCommand cadCommand = (ICadCommand)FindFirstCommandWithName(arg.CommandName);
                        if (cadCommand != null)
                        {
                            // Repairs are grouped per command so that each command repairs all of
                            // its flagged arguments in one call.
                            repairsToApply.Add(cadCommand, arg);
                        }
                    }
                }
            }

            //Run the repairs
            foreach (var keypair in repairsToApply)
            {
                keypair.Key.RepairWarnings(keypair.Value, cadDocument, this);
            }
        }

        /// <summary>
        /// Discards the error classification from script.
        /// </summary>
        /// <param name="errors">The errors.</param>
        /// <param name="classification">The classification.</param>
        /// <returns></returns>
        /// <quality>Test</quality>
        public ECommandsDiscarded DiscardErrorClassificationFromScript(IScriptOutputArgs errors, ECommandErrorClassification classification)
        {
            ECommandsDiscarded returnValue = ECommandsDiscarded.None;
            // A successful run with no errors discards nothing.
            if (errors.Success && errors.Errors.Count == 0)
            {
                return returnValue;
            }

            foreach (ICommandOutputArgs error in errors.Errors)
            {
                ICommand command = null;

                var argsToBeRemoved = new List<ICommandArgs>();

                foreach (var arg in error.ProblemArguments)
                {
                    // Only arguments whose error code equals the given classification are
                    // discarded. The others stay in the recipe.
                    if (arg.ErrorCode == classification)
                    {
                        //Find the command in the script document that corresponds to the errors.
                        command = FindFirstCommandWithName(arg.CommandName);

                        //Find the arguments in the command that correspond to the errors.
                        ICommandArgs problemArguments = command?.GetCommandArgByActionId(arg.ArgumentId);

                        if (problemArguments != null)
                        {
                            argsToBeRemoved.Add(problemArguments);
                        }
                    }
                }

                //Remove the erroneous command arguments.
                if (command != null && argsToBeRemoved.Count > 0)
                {
                    foreach (ICadCommandArgs args in argsToBeRemoved)
                    {
                        // Export arguments are never removed here. An Export arg only raises Some
                        // to All when Some is already set, and it leaves None unchanged.
                        if (args.CadCommandType == ECadCommandType.Export)
                        {
                            if (returnValue == ECommandsDiscarded.Some)
                            {
                                returnValue = ECommandsDiscarded.All; //Since the CANI is getting discarded, we need to discard everything.
                            }
                        }
                        else
                        {
                            // Once All is reached it is never lowered back to Some.
                            if (returnValue != ECommandsDiscarded.All)
                            {
                                returnValue = ECommandsDiscarded.Some;    //Some diagnostics have been discarded, but not all.
                            }
                            command.RemoveCommandArgs(args);
                        }                        
                    }
                    // A command left with no arguments is removed from the recipe entirely.
                    if (command.CommandArgumentCount == 0)
                    {
                        RemoveAllCommandsWithName(command.CommandName);
                    }
                }
            }
            return returnValue;
        }

        /// <summary>
        /// Gets the command args for command type and entity.
        /// </summary>
        /// <param name="commandType">Type of the command.</param>
        /// <param name="entity">The entity.</param>
        /// <param name="product">The product.</param>
        /// <returns></returns>
        /// <quality>Test</quality>
        public IList<IFingerprintBasedArgs> GetCommandArgsForCommandTypeAndEntity(ECadCommandType commandType, ICadEntity entity, ICadProduct product)
        {
            List<IFingerprintBasedArgs> fpBaseArgsList = new List<IFingerprintBasedArgs>();

            string commandName = CadCommandNames.GetCommandNameFromEnum(commandType);
            ICadFingerprintBasedCmd fpBasedCmd = FindFirstCommandWithName(commandName) as ICadFingerprintBasedCmd;
            if (fpBasedCmd != null)
            {
                fpBaseArgsList.AddRange(fpBasedCmd.GetCommandArgsForEntity(entity,product));
            }
            return fpBaseArgsList.AsReadOnly();
        }

        /// <summary>
        /// Gets all the command args for a given entity.
        /// </summary>
        /// <param name="entity">The entity.</param>
        /// <param name="product">The product.</param>
        /// <returns></returns>
        /// <quality>Test</quality>
        public IList<IFingerprintBasedArgs> GetCommandArgsForEntity(ICadEntity entity, ICadProduct product)
        {
            List<IFingerprintBasedArgs> fpBaseArgsList = new List<IFingerprintBasedArgs>();

            IEnumerable<ICommand> allCommands = GetAllCommands();
            foreach (ICommand command in allCommands)
            {
                ICadFingerprintBasedCmd fpBasedCmd = command as ICadFingerprintBasedCmd;
                if (fpBasedCmd != null)
                {
                    fpBaseArgsList.AddRange(fpBasedCmd.GetCommandArgsForEntity(entity,product));
                }
            }
            return fpBaseArgsList.AsReadOnly();
        }

        /// <summary>
        /// Checks to see if there is a restructure arg of a matching type for the entity.
        /// </summary>
        /// <param name="entity">The entity.</param>
        /// <param name="restructureAction">[in] the type of restructure command</param>
        /// <param name="product">[in]Cad product for fingerprint calculation</param>
        /// <returns></returns>
        /// <quality>Test</quality>
        public bool EntityHasRestructureArg(ICadEntity entity, ERestructureAction restructureAction, ICadProduct product)
        {
            IList<IFingerprintBasedArgs> fingerprintList;
            if (restructureAction == ERestructureAction.CollapseAssembly)
            {
                fingerprintList = GetCommandArgsForCommandTypeAndEntity(ECadCommandType.CollapseAssembly, entity, product);
            }
            else
            {
                fingerprintList =
                    GetCommandArgsForCommandTypeAndEntity(ECadCommandType.RestructureProduct, entity, product);
            }
            // Args of the wrong type become null through the cast and are filtered out. Collapse
            // actions are looked up under their own command type.
            return fingerprintList.Cast<IRestructureProductCmdArgs>().Any(args => args != null && args.RestuctureAction == restructureAction);
        }

        /// <summary>
        /// Removes the command arg.
        /// </summary>
        /// <param name="arg">The arg.</param>
        /// <returns></returns>
        /// <quality>Test</quality>
        /// <exception cref="CommandNotFoundInScriptException"></exception>
        public ICommandArgs RemoveCommandArg(ICommandArgs arg)
        {
            //We do not differentiate between child and parent arguments because GetCommand finds the parent command that holds both arguments.
            var cadCommand = FindFirstCommandWithName(arg.CommandName) as ICadCommand;
            if (cadCommand == null)
            {
                throw new CommandNotFoundInScriptException(
                    string.Format(CultureInfo.CurrentCulture, "Command does not exist in Recipe: {0}", arg.CommandName));
            }

            //Find the matching args either through the unintersect or restructure action types.
            ICommandArgs restructureArgToRemove = arg as IRestructureProductCmdArgs != null ? cadCommand.FindMatchingAutomationEntry(arg) : arg;

            if (restructureArgToRemove != null)
            {
                cadCommand.RemoveCommandArgs(restructureArgToRemove);
                // A command emptied by the removal is dropped from the recipe.
                if (cadCommand.CommandArgumentCount == 0)
                {
                    RemoveAllCommandsWithName(cadCommand.CommandName);
                }
            }
            // Annotations created by the removed action are taken out of every view. Views are
            // regenerated only if something was removed.
            RemoveDeadEntitiesFromViews(arg.ActionId);
            return restructureArgToRemove;
        }

        private void RemoveDeadEntitiesFromViews(int actionId)
        {
            ICadDocument cadDocument = CoreToolkitFactory.Instance.GetCadDocument();

            var anythingRemoved = false;
            foreach (var view in Views)
            {
                // A view is reported as changed only when it held an annotation from this action.
                if (view.RemoveAnnotations(gdtOccurrence => gdtOccurrence != null && gdtOccurrence.ActionId == actionId, cadDocument.GetProduct()))
                {
                    anythingRemoved = true;
                }
            }

            if (anythingRemoved)
            {
                RegenerateScript(ECadCommandType.IncrementalRefresh, ECadCommandType.IncrementalRefresh, new ProgressTracker());
            }
        }

        /// <summary>
        /// Adds a command arg to the script document.  Will automatically add (or retrieve) a matching command if needed.
        /// </summary>
        /// <param name="cmdArgument"></param>
        /// <quality>Test</quality>
        public void AddCommandArg(ICommandArgs cmdArgument)
        {
            ICadCommand command = AddCommandForArgsIfNeeded(cmdArgument);

            // AppendAction is used here, unlike the method below, which adds the arg without the
            // matching search.
            command.AppendAction(cmdArgument);

            var commandTypes = new[] { CadCommandNames.GetCommandEnumFromStringName(command.CommandName) };
            SendBrokeredEvent(BrokeredEventType.CadCommandsAdded, commandTypes);
        }
        /// <summary>
        /// Like AddCommandArg, but does identical matching argument searching for Commands that are order dependent.  Used when that information is
        /// important; such as during the recording of replay scripts.
        /// </summary>
        /// <param name="cmdArgument"></param>
        /// <quality>Test</quality>
        public void AddCommandArgWithoutCheckingForMatchingCommandArg(ICommandArgs cmdArgument)
        {
            ICadCommand command = AddCommandForArgsIfNeeded(cmdArgument);

            // The arg is added directly, so a matching arg that already exists is kept alongside
            // the new one.
            command.AddCommandArgsToList(cmdArgument);
        }

        private ICadCommand AddCommandForArgsIfNeeded(ICommandArgs cmdArgument)
        {
            ICadCommand command = FindFirstCommandWithName(cmdArgument.CommandName) as ICadCommand;
            if (command == null)
            {
                // A missing command is created from the arg's command name and placed by the
                // ordering rules in AddCommand.
                command = NewCommand(CadCommandNames.GetCommandEnumFromStringName(cmdArgument.CommandName));
                AddCommand(command);
            }
            return command;
        }

        private void AddCommand(ICadCommand command)
        {
            if (command != null)
            {
                bool inserted = false;
                int index = -1;

                if (command.IsOrderDependent)
                {
                    // This throws before any insertion when the type is missing from the execution
                    // order.
                    int commandIndex = FindCommandIndex(command);

                    if (!IsEmpty)
                    {
                        IEnumerable<ICadCommand> orderDependentCommands = from c in
                                                                              GetAllCommands()
                                                                          where c.IsOrderDependent
                                                                          select c as ICadCommand;
                        foreach (ICadCommand storedCommand in orderDependentCommands)
                        {
                            if (storedCommand != null)
                            {
                                int commandIndex2 = FindCommandIndex(storedCommand);

                                // An order-dependent command is placed before the first stored
                                // order-dependent command that comes later in
                                // CommandExecutionOrder, and otherwise appended. For example,
                                // adding Shift (index 10) to a list holding Import (0) and Query
                                // (13) inserts it where Query currently sits.
                                if (commandIndex < commandIndex2)
                                {
                                    // The position is taken within the full command list, so
                                    // commands that are not order dependent and sit in between
                                    // keep their places.
                                    index = GetAllCommands().IndexOf(storedCommand);
                                    inserted = true;
                                    break;
                                }
                            }
                        }
                    }
                }

                if (inserted)
                {
                    Insert(index, command);
                }
                else
                {
                    // Commands that are not order dependent always go to the end, as do
                    // order-dependent ones with no later peer.
                    base.AddCommand(command, null);
                }
            }
        }

        private static int FindCommandIndex(ICadCommand command)
        {
            int commandIndex = 0;
            foreach (ECadCommandType cadCommandType in CommandExecutionOrder)
            {
                if (cadCommandType == command.CadCommandType)
                {
                    return commandIndex;
                }
                commandIndex++;
            }
            // Every command type that can be added as order dependent must appear in
            // CommandExecutionOrder, or adding it throws here.
            throw new Exception("ECadCommandType \"" + command.CadCommandType + "\" is not present in the Command Execution Order.");
        }

        /// <summary>
        /// Gets the next command in order.
        /// </summary>
        /// <param name="commandType">Type of the command.</param>
        /// <returns></returns>
        /// <quality>Test</quality>
        public ECadCommandType GetNextCommandInOrder(ECadCommandType commandType)
        {
            if (commandType == ECadCommandType.Invalid)
            {
                throw new Exception("Next command does not exist");
            }
            // TakeWhile counts the entries before the first match, so a type that is not in
            // CommandExecutionOrder counts the whole array (23) and the next check returns
            // Invalid. For example, Query sits at index 13, so this returns Inspection at 14, and
            // Export at 22 returns Invalid because 23 is not below the length.
            int currentCommand = CommandExecutionOrder.TakeWhile(cmdType => cmdType != commandType).Count();
            if ((currentCommand + 1) >= CommandExecutionOrder.Length)
            {
                return ECadCommandType.Invalid;
            }
            return CommandExecutionOrder[currentCommand + 1];
        }

        public void FixFingerprintEntityIds(ICadProduct cadProduct)
        {
            DoFingerprintFixup(delegate(ICadCommand cadCommand) 
            { 
                // Only commands that implement ICadCommand are fixed up. Others are passed over.
                cadCommand.FixFingerprintEntityIds(cadProduct); 
            });
        }

        public void AddMissingFingerprintInformation(ICadProduct cadProduct)
        {
            DoFingerprintFixup(delegate(ICadCommand cadCommand)
            {
                cadCommand.AddMissingFingerprintInformation(cadProduct);
            });
        }

        private delegate void FingerprintDelegate(ICadCommand cadCommand);

        private void DoFingerprintFixup(FingerprintDelegate closure)
        {
            foreach (ScriptCommandContainer container in CommandList)
            {
                ICadCommand cadCommand = container.Command as ICadCommand;
                if (cadCommand != null)
                {
                    closure(cadCommand);
                }
            }
        }

        /// <summary>
        /// Gets the attribute data connector.
        /// </summary>
        /// <param name="dataConnectorId">The data connector id.</param>
        /// <param name="actionId">The action id.</param>
        /// <returns></returns>
        /// <quality>Test</quality>
        public IAddAttributesCmdArgs GetAttributeDataConnector(AttributeDataConnectorId dataConnectorId, int actionId)
        {
            var addAttributesCmd = FindFirstCommandWithName("AddAttributesCmd") as IAddAttributesCmd;
            if (addAttributesCmd != null)
            {
                return addAttributesCmd.GetAttributeDataConnector(dataConnectorId, actionId);
            }

            return null;
        }

        /// <summary>
        /// Gets the first data connector with id.
        /// </summary>
        /// <param name="dataConnectorId">The data connector id.</param>
        /// <returns></returns>
        /// <quality>Test</quality>
        public IAddAttributesCmdArgs GetFirstAttributeDataConnectorWithId(AttributeDataConnectorId dataConnectorId)
        {
            var addAttributesCmd = FindFirstCommandWithName("AddAttributesCmd") as IAddAttributesCmd;
            if (addAttributesCmd != null)
            {
                return addAttributesCmd.GetFirstAttributeDataConnectorWithId(dataConnectorId);
            }

            return null;
        }
        #region IViews
        /// <summary>
        /// Gets the views.
        /// </summary>
        /// <value>The views.</value>
        public IList<INamedView> Views
        {
            get
            {
                // The list is a read-only snapshot taken when it is read. Later edits to the
                // recipe are not reflected in it.
                return GetViewCommandArgs().Cast<IViewCmdArgs>().Select(arg => arg.View).ToList().AsReadOnly();
            }
        }
        /// <summary>
        /// Gets the animations.
        /// </summary>
        /// <value>The animations.</value>
        public IList<IAnimationSequence> Animations
        {
            get
            {
                return GetAnimationCommandArgs().Cast<IAnimationCmdArgs>()
                    .Select(arg => arg.Sequence).ToList().AsReadOnly();
            }
        }

        /// <summary>
        /// Gets the view by name.
        /// </summary>
        /// <param name="viewName">Name of the view.</param>
        /// <returns></returns>
        /// <quality>Test</quality>
        public INamedView GetViewByName(string viewName)
        {
            var commandArgs = GetViewCommandArgByViewName(viewName);
            return commandArgs?.View;
        }

        /// <summary>
        /// Reorders the views.
        /// </summary>
        /// <param name="source">The source.</param>
        /// <param name="target">The target.</param>
        /// <quality>Test</quality>
        public void ReorderViews(ViewId source, ViewId target)
        {
            var sourceView = GetViewCommandArgByViewId(source);
            var targetView = GetViewCommandArgByViewId(target);
            // Both view ids must exist. A missing one makes the lookup return null before the
            // reorder.
            FindFirstCommandWithName("ViewCmd").ReorderCommandArgs(sourceView.ActionId, targetView.ActionId);
            // A light refresh is enough because only the view order changed.
            RegenerateScriptWithoutFullRefreshErrorCheck(ECadCommandType.IncrementalRefresh, ECadCommandType.IncrementalRefresh, new ProgressTracker());

            SendBrokeredEvent(BrokeredEventType.ViewsReordered, null);
        }

        /// <summary>
        /// Gets the view by id.
        /// </summary>
        /// <param name="viewId">The view id.</param>
        /// <returns></returns>
        /// <quality>Test</quality>
        public INamedView GetViewById(ViewId viewId)
        {
            var commandArgs = GetViewCommandArgByViewId(viewId);
            return commandArgs?.View;
        }

        private IViewCmdArgs GetViewCommandArgByViewName(string viewName)
        {
            return GetViewCommandArgs()
                .Cast<IViewCmdArgs>()
                .FirstOrDefault(args => args.View.Name == viewName);
        }
        private IViewCmdArgs GetViewCommandArgByViewId(ViewId viewId)
        {
            return GetViewCommandArgs()
                .Cast<IViewCmdArgs>()
                .FirstOrDefault(args => args.View.ViewId == viewId);
        }

        /// <summary>
        /// Adds the view.
        /// </summary>
        /// <param name="view">The view.</param>
        /// <param name="product">The product.</param>
        /// <param name="progressTracker">The progress tracker.</param>
        /// <quality>Test</quality>
        public void AddView(INamedView view, ICadProduct product, ProgressTracker progressTracker)
        {
            // View names must be unique. GetViewByName returns the first view with the given name.
            if (GetViewByName(view.Name) != null)
            {
                throw new InvalidOperationException("Cannot add a view with the same name as an existing view.");
            }

            IViewCmdArgs args = (IViewCmdArgs)commandSet.GetNewCommandInstance("ViewCmd").CreateCommandArgs();
            args.View = view;

            var inspectionPlanningCmdArgs = GetInspectionPlanningCmdArgs(false);

            bool containsQuery = Queries.Any(q => q.HasAction(ECadCommandType.Inspection));
            bool hasInspectionPlanningArgs = inspectionPlanningCmdArgs != null;
            // There is one progress unit for the view refresh, plus one when inspection data also
            // has to be refreshed.
            int trackUnits = 1;
            if (containsQuery || hasInspectionPlanningArgs)
            {
                trackUnits++;
            }
            progressTracker.Init(trackUnits);

            AddCommandArg(args);

            RegenerateScript(ECadCommandType.IncrementalRefresh, ECadCommandType.IncrementalRefresh, progressTracker.CreateSubtracker());
            progressTracker.FinishedItem();

            // An existing inspection planning arg takes precedence. Its forced refresh replaces
            // the full query rollback used in the branch below.
            if (hasInspectionPlanningArgs)
            {
                ForceInspectionPlanningRefresh();
                RegenerateSingleArg(inspectionPlanningCmdArgs.ActionId, progressTracker.CreateSubtracker());
                progressTracker.FinishedItem();
            }
            else if (containsQuery)
            {
                //We do a full roll back on this particular operation because we need to ensure subsequent refreshes properly
                //show inspection balloons if needed.
                RefreshQueries(product, progressTracker.CreateSubtracker(), true);
                progressTracker.FinishedItem();
            }
        }

        /// <summary>
        /// Removes the view.
        /// </summary>
        /// <param name="viewId">The view id.</param>
        /// <param name="product">The product.</param>
        /// <param name="progressTracker">The progress tracker.</param>
        /// <quality>Test</quality>
        public bool RemoveView(ViewId viewId, ICadProduct product, ProgressTracker progressTracker)
        {
            var viewArgs = GetViewCommandArgByViewId(viewId);
            if (viewArgs == null)
            {
                return false;
            }
            // The view's arg is removed before any refresh, so the replay no longer includes it.
            RemoveCommandArg(viewArgs);

            var inspectionPlanningCmdArgs = GetInspectionPlanningCmdArgs(false);

            bool containsMarkupQuery = Queries.Any(q => q.HasAction(ECadCommandType.CollapseAssembly));
            bool containsQuery = Queries.Any(q => q.HasAction(ECadCommandType.Inspection));
            bool hasInspectionPlanningArgs = inspectionPlanningCmdArgs != null;
            int trackUnits = 1;
            // Collapse actions on queries add a refresh unit, because removing a view can change
            // what those queries collapse.
            if (containsMarkupQuery)
            {
                trackUnits++;
            }
            if (containsQuery || hasInspectionPlanningArgs)
            {
                trackUnits++;
            }
            progressTracker.Init(trackUnits);
            RegenerateScriptWithoutFullRefreshErrorCheck(ECadCommandType.IncrementalRefresh, ECadCommandType.IncrementalRefresh, progressTracker.CreateSubtracker());
            progressTracker.FinishedItem();
            if (containsMarkupQuery)
            {
                RefreshQueries(product, progressTracker.CreateSubtracker(), false);
                progressTracker.FinishedItem();
            }

            if (hasInspectionPlanningArgs)
            {
                ForceInspectionPlanningRefresh();
                RegenerateSingleArg(inspectionPlanningCmdArgs.ActionId, progressTracker.CreateSubtracker());
                progressTracker.FinishedItem();
            }
            else if (containsQuery)
            {
                //We do a full roll back on this particular operation because we need to ensure subsequent refreshes properly
                //show inspection balloons if needed.
                RefreshQueries(product, progressTracker.CreateSubtracker(), true);
                progressTracker.FinishedItem();
            }

            SendBrokeredEvent(BrokeredEventType.ViewsChanged, null);
            return true;
        }

        #endregion

        private IEnumerable<ICommandArgs> GetViewCommandArgs()
        {
            var command = FindFirstCommandWithName("ViewCmd");
            return command != null ? command.CommandArgsList : new List<ICommandArgs>(0);
        }

        #region Animations

        /// <summary>
        /// Adds the animation sequence.
        /// </summary>
        /// <param name="animationSequence">The animation sequence.</param>
        /// <param name="product">The product.</param>
        /// <quality>Test</quality>
        public void AddAnimationSequence(IAnimationSequence animationSequence, ICadProduct product)
        {
            IAnimationCmdArgs args = (IAnimationCmdArgs)commandSet.GetNewCommandInstance("AnimationCmd").CreateCommandArgs();
            args.Sequence = animationSequence;

            AddCommandArg(args);

            RegenerateScript(ECadCommandType.Animation, ECadCommandType.Animation, new ProgressTracker());
        }

        /// <summary>
        /// Removes the animation sequence.
        /// </summary>
        /// <param name="sequenceId">The animation id.</param>
        /// <param name="product">The product.</param>
        /// <quality>Test</quality>
        public bool RemoveAnimationSequence(AnimationSequenceId sequenceId, ICadProduct product)
        {
            var animationArgs = GetAnimationCommandArgBySequenceId(sequenceId);
            if (animationArgs == null)
            {
                return false;
            }
            // The animation is taken off the product first. The replay below only adds animations
            // that are still in the recipe.
            product.RemoveAnimation(sequenceId);

            RemoveCommandArg(animationArgs);

            RegenerateScript(ECadCommandType.Animation, ECadCommandType.Animation, new ProgressTracker());

            if (Queries.Any(q => q.HasAction(ECadCommandType.CollapseAssembly)))
            {
                RefreshQueries(product, new ProgressTracker(), false);
            }

            SendBrokeredEvent(BrokeredEventType.AnimationsChanged, null);

            return true;
        }

        private void SendBrokeredEvent(BrokeredEventType eventType, System.Collections.IEnumerable data)
        {
            // Events are dropped when no broker is set, as in scripts built without one.
            EventBroker?.ReceiveEvent(eventType, data);
        }

        /// <summary>
        /// Gets the animation by id.
        /// </summary>
        /// <param name="sequenceId">The sequence ID.</param>
        /// <returns></returns>
        /// <quality>Test</quality>
        public IAnimationSequence GetAnimationById(AnimationSequenceId sequenceId)
        {
            var commandArgs = GetAnimationCommandArgBySequenceId(sequenceId);
            return commandArgs?.Sequence;
        }

        /// <summary>
        /// Updates the animation sequence.
        /// </summary>
        /// <param name="animationSequence">The animation sequence.</param>
        /// <param name="cadDocument">The cad document.</param>
        /// <quality>Test</quality>
        public void UpdateAnimationSequence(IAnimationSequence animationSequence, ICadDocument cadDocument)
        {
            var args = GetAnimationCommandArgBySequenceId(animationSequence.Id);
            args.Sequence = animationSequence;
            ICadProduct product = cadDocument.GetProduct();

            //If the animation lost frames, we want to do a query refresh
            int originalAnimationFrameCount = product.GetAnimationFrameCount(animationSequence.Id);
            int newFrameCount = animationSequence.Frames.Count;

            // The product receives a deep copy, so later edits to the recipe's sequence do not
            // reach the product directly.
            product.ReplaceAnimation(args.Sequence.DeepCopy(cadDocument));
            // Queries are refreshed and the edit is announced only when frames were lost. Adding
            // or changing frames updates the product alone.
            if (newFrameCount < originalAnimationFrameCount)
            {
                if (Queries.Any(q => q.HasAction(ECadCommandType.CollapseAssembly)))
                {
                    RefreshQueries(product, new ProgressTracker(), true);
                }
                SendBrokeredEvent(BrokeredEventType.AnimationEdited, null);
            }
        }

        /// <summary>
        /// Gets the animation frame by id.
        /// </summary>
        /// <param name="animationSequenceId">The animation sequence id.</param>
        /// <param name="animationFrameContainedViewId">The animation step contained view id.</param>
        /// <returns></returns>
        /// <quality>Test</quality>
        public IAnimationFrame GetAnimationFrameById(AnimationSequenceId animationSequenceId, ViewId animationFrameContainedViewId)
        {
            return GetAnimationCommandArgBySequenceId(animationSequenceId)?.Sequence?.GetFrame(animationFrameContainedViewId);
        }

        /// <summary>
        /// Gets the animation step by id.
        /// </summary>
        /// <param name="animationFrameContainedViewId">The animation step contained view id.</param>
        /// <returns></returns>
        /// <quality>Test</quality>
        public IAnimationFrame GetAnimationFrameById(ViewId animationFrameContainedViewId)
        {
            return Animations
                .Select(a => a.GetFrame(animationFrameContainedViewId))
                .FirstOrDefault(step => step != null);
        }

        /// <summary>
        /// Gets the animation by step id.
        /// </summary>
        /// <param name="animationFrameContainedViewId">The animation step contained view id.</param>
        /// <returns></returns>
        /// <quality>Test</quality>
        public IAnimationSequence GetAnimationByStepId(ViewId animationFrameContainedViewId)
        {
            return Animations
                .Select(a => new { a, step = a.GetFrame(animationFrameContainedViewId) })
                .Where(a => a.step != null)
                .Select(a => a.a)
                .FirstOrDefault();
        }

        private IAnimationCmdArgs GetAnimationCommandArgBySequenceId(AnimationSequenceId sequenceId)
        {
            return GetAnimationCommandArgs().FirstOrDefault(args => args.Sequence.Id == sequenceId);
        }
        private IEnumerable<IAnimationCmdArgs> GetAnimationCommandArgs()
        {
            var command = FindFirstCommandWithName("AnimationCmd");
            // A missing animation command yields an empty list instead of null.
            return command != null ? command.CommandArgsList.Cast<IAnimationCmdArgs>() : new List<IAnimationCmdArgs>(0);
        }
        #endregion

        #region Post Copy From / Conversion

        /// <summary>
        /// Called after a copy has taken place.
        /// </summary>
        /// <param name="onlyReadImportAndExport">if set to <c>true</c> [only read import and export].</param>
        /// <quality>Test</quality>
        protected override void PostCopyFrom(bool onlyReadImportAndExport)
        {
            // A minimal read skips the standard attributes and every legacy conversion.
            if (onlyReadImportAndExport)
            {
                return;
            }
            // The standard attributes are set up before the conversions, which may add queries.
            AddMissingStandardAttributes();

            ConvertOldDeleteBySizeActionsToQueries();
            ConvertRestructureActionsToCollapseActions();
            ConvertTessellateActionsToTessellationSettings();
        }

        private void SetTessellationOptions(IImportExportCmdArgs importArgs, ITessellateCmdArgs tessellateArgs)
        {
            var formataAsString = importArgs.SpecifiedFormatId;

            var cadCoreType = formataAsString == FormatIds.CatiaV5FileFormat
                                || formataAsString == FormatIds.CatiaV4FileFormat
                                || formataAsString == FormatIds.StepFileFormat
                                || formataAsString == FormatIds.ProEngineerFileFormat
                                || formataAsString == FormatIds.UnigraphicsFileFormat
                                || formataAsString == FormatIds.VdaFileFormat
                                || formataAsString == FormatIds.PrcFileFormat
                                || formataAsString == FormatIds.PdfFileFormat;
            var xtNxJtCad = formataAsString == FormatIds.XtFileFormat
                              || formataAsString == FormatIds.JtFileFormat
                              || formataAsString == FormatIds.SolidWorksAdvancedFileFormat;
            var nx = formataAsString == FormatIds.NXAdvancedFileFormat;
            var proeCad = formataAsString == FormatIds.ProEngineerAdvancedFileFormat;
            var catiaCad = formataAsString == FormatIds.CatiaIntegrationFormat;
            var inventorCad = formataAsString == FormatIds.InventorAdvancedFileFormat;
            var iges = formataAsString == FormatIds.IgesFileFormat
                                || formataAsString == FormatIds.InventorFileFormat
                                || formataAsString == FormatIds.SolidWorksFileFormat;
            var noTessellation = formataAsString == FormatIds.CgxFileFormat
                                || formataAsString == FormatIds.DwgFileFormat
                                || formataAsString == FormatIds.GenericFileImportFileFormat
                                || formataAsString == FormatIds.ObjFileFormat
                                || formataAsString == FormatIds.CsvFileFormat
                                || formataAsString == FormatIds.ExcelFormat
                                || formataAsString == FormatIds.Pdf2dFileFormat
                                || formataAsString == FormatIds.XmlFileFormat
                                || formataAsString == FormatIds.ImageImportFileFormat;
            // Formats that are invalid, have no tessellation, or are in the iges group get no
            // options. Their linear tessellation args are still removed by the caller.
            if (formataAsString == FormatId.InvalidId || noTessellation || iges)
            {
                return;
            }
            
            if (xtNxJtCad)
            {
                importArgs.SetOption("Selmevex.Core.CadAdapter.Import.AngleTolerance", (float) tessellateArgs.FacetAngle);
                importArgs.SetOption("Selmevex.Core.CadAdapter.Import.ChordHeight", (float) tessellateArgs.FacetChordHeight);
            }
            else if (nx)
            {
                importArgs.SetOption("MeshFacetAngle", (float)tessellateArgs.FacetAngle);
                importArgs.SetOption("MeshChordHeight", (float)tessellateArgs.FacetChordHeight);
            }
            else if (proeCad)
            {
                importArgs.SetOption("Selmevex.Core.CadAdapter.ProEngineerAdvanced.MeshAngleControl", (float)tessellateArgs.FacetAngle);
                importArgs.SetOption("Selmevex.Core.CadAdapter.ProEngineerAdvanced.MeshChordHeight", (float)tessellateArgs.FacetChordHeight);
            }
            else if (catiaCad)
            {
                importArgs.SetOption("Selmevex.Core.CadAdapter.CatiaV5Advanced.MeshAngle", (float)tessellateArgs.FacetAngle);
                importArgs.SetOption("Selmevex.Core.CadAdapter.CatiaV5Advanced.MeshChordHeight", (float)tessellateArgs.FacetChordHeight);
            }
            else if (inventorCad)
            {
                // This format accepts only a chord height, so the facet angle is not carried over.
                importArgs.SetOption("Selmevex.Core.CadAdapter.Import.Inventor.FacetTolerance", (float)tessellateArgs.FacetChordHeight);
            }
            else if (cadCoreType)
            {
                importArgs.SetOption("LevelOfDetail", 5);
                importArgs.SetOption("UseExactChordHeight", true);
                importArgs.SetOption("AngleTolerance", (float) tessellateArgs.FacetAngle);
                importArgs.SetOption("MaxChordHeight", (float) tessellateArgs.FacetChordHeight);
            }
        }

        private void ConvertTessellateActionsToTessellationSettings()
        {
            var tessellateCommand = FindFirstCommandWithName("TessellateCmd") as ICadEditCmd;
            var importCommand = FindFirstCommandWithName("ImportCmd");

            if (tessellateCommand != null)
            {
                var linearArgs = tessellateCommand.CommandArgsList.Cast<ITessellateCmdArgs>().Where(x => x.TessellateType == TessellationType.Linear).ToArray();

                foreach (ITessellateCmdArgs linearArg in linearArgs)
                {
                    var targetFp = linearArg.Fingerprint as ComponentFingerprint;
                    var importActionId = targetFp.ActionId;
                    //Apply to the import that created the target, or to every import when the root was tessellated.
                    var importExportArgs = importCommand.CommandArgsList.Cast<IImportExportCmdArgs>().ToArray().Where(x => x.ActionId == importActionId || targetFp.IsRoot);
                    foreach (var importExportCmdArgse in importExportArgs)
                    {
                        SetTessellationOptions(importExportCmdArgse, linearArg);
                    }

                    // Linear tessellation args are removed once they have been turned into import
                    // options.
                    tessellateCommand.RemoveCommandArgs(linearArg);
                }
                // The command is dropped when no args remain. Non-linear args keep it alive.
                if ((new List<ICommandArgs>(tessellateCommand.CommandArgsList)).Count == 0)
                {
                    RemoveAllCommandsWithName("TessellateCmd");
                }
            }
        }

        private void ConvertRestructureActionsToCollapseActions()
        {
            var restructureCommand = FindFirstCommandWithName("RestructureProductCmd");
            if (restructureCommand != null)
            {
                var collapseActions = restructureCommand.CommandArgsList.Cast<IRestructureProductCmdArgs>()
                    .Where(arg => arg.RestuctureAction == ERestructureAction.CollapseAssembly).ToArray();

                if (collapseActions.Length != 0)
                {
                    var collapseAssemblyCmd = (ICollapseAssemblyCmd)FindFirstCommandWithName("CollapseAssemblyCmd");
                    if (collapseAssemblyCmd == null)
                    {
                        collapseAssemblyCmd = (ICollapseAssemblyCmd)NewCommand(ECadCommandType.CollapseAssembly);
                        // A collapse command is created only when some restructure arg needs
                        // moving.
                        AddCommand(collapseAssemblyCmd);
                    }

                    foreach (IRestructureProductCmdArgs collapseAction in collapseActions)
                    {
                        // Collapse args are converted in place and moved to the collapse command,
                        // which keeps their action ids.
                        collapseAction.ConvertToCollapseAssemblyArgs();
                        collapseAssemblyCmd.AddCommandArgsToList(collapseAction);
                        restructureCommand.RemoveCommandArgs(collapseAction);
                    }
                }
            }
        }

        private void ConvertOldDeleteBySizeActionsToQueries()
        {
            var deleteCmd = (ICadCommand)FindFirstCommandWithName("DeleteCmd");
            if (deleteCmd != null)
            {
                var objectsToDeleteBySize = deleteCmd.CommandArgsList.Cast<IDeleteCmdArgs>()
                    .Where(arg => arg.DeleteAction == EPartDeletionMode.DeletePartsWithSizeLessThan || arg.DeleteAction == EPartDeletionMode.DeletePartsWithSizeGreaterThan).ToArray();

                foreach (var partDeleteCmdArg in objectsToDeleteBySize)
                {
                    var deleteByQueryArgs = (IDeleteCmdArgs)commandSet.GetNewCommandInstance("DeleteCmd").CreateCommandArgs();
                    deleteByQueryArgs.DeleteAction = EPartDeletionMode.TwoDManufacturing;

                    var queryArgs = (IQueryCmdArgs)commandSet.GetNewCommandInstance("QueryCmd").CreateCommandArgs();

                    var mode = partDeleteCmdArg.DeleteAction;

                    var query = new QueryExpression();
                    query.AddGroup();
                    // The generated query matches components by geometry size against the old
                    // threshold. The second token limits the matches to part occurrences.
                    query.AddToken(
                        new QueryToken
                        {
                            Lbaid = new LateBindingAttributeId(StandardAttributeIds.GeometrySize),
                            ObjectTypeId = StandardDynamicObjectTypes.ComponentType.Id,
                            Operator = mode == EPartDeletionMode.DeletePartsWithSizeGreaterThan ? QueryOperator.GreaterThan : QueryOperator.LessThan,
                            Relationship = QueryRelationship.None,
                            SearchText = partDeleteCmdArg.SizeThreshold.ToString(CultureInfo.CurrentCulture)
                        });
                    query.AddToken(
                        new QueryToken
                        {
                            Lbaid = new LateBindingAttributeId(StandardAttributeIds.TypeOfEntity),
                            ObjectTypeId = StandardDynamicObjectTypes.OccurrenceType.Id,
                            Operator = QueryOperator.Equal,
                            Relationship = QueryRelationship.None,
                            SearchText = EntityTypeHelpers.GetOccurrenceText(EntityType.Part)
                        });

                    queryArgs.Name = (mode == EPartDeletionMode.DeletePartsWithSizeGreaterThan ? "Small" : "Large") + " Parts";

                    queryArgs.Query = query;

                    // The new delete action rides on the query, so deletion follows the query's
                    // results.
                    queryArgs.AddAction(deleteByQueryArgs);

                    AddCommandArg(queryArgs);
                    // The old size-based delete arg is removed once its query replacement has been
                    // added.
                    RemoveCommandArg(partDeleteCmdArg);
                }
            }
        }
        #endregion

        private Dictionary<string, int> AnimationFrameNames
        {
            get
            {
                var map = new Dictionary<string, int>();
                var animations = FindFirstCommandWithName("AnimationCmd");
                if (animations == null)
                {
                    return map;
                }
                foreach (var commandArg in animations.CommandArgsList)
                {
                    var animArg = (IAnimationCmdArgs) commandArg;
                    foreach (var animationStep in animArg.Sequence.Frames)
                    {
                        // Null frames are skipped so that one sparse sequence cannot stop name
                        // generation.
                        if (animationStep == null)
                        {
                            continue;
                        }
                        // The value counts extra duplicates starting from 0. Only the keys are
                        // used by the callers shown.
                        if (map.ContainsKey(animationStep.ContainedViewName))
                        {
                            map[animationStep.ContainedViewName]++;
                        }
                        else
                        {
                            map.Add(animationStep.ContainedViewName, 0);
                        }
                    }
                }
                return map;
            }
        }

        /// <summary>
        /// Generates the next name of an animation frame based on the name of existing animation frames.
        /// </summary>
        /// <returns></returns>
        /// <quality>Test</quality>
        public string GenerateNextAnimationFrameName()
        {
            return NameHelpers.GenerateNextName(AnimationFrameNames.Keys, DefaultStepNameBase, true, ' ');
        }

        /// <summary>
        /// Generates the next name of a query based on the name of existing queries.
        /// </summary>
        /// <returns></returns>
        /// <quality>Test</quality>
        public string GenerateNextQueryName()
        {
            return NameHelpers.GenerateNextName(Queries.Select(q => q.Name), DefaultQueryNameBase, true, ' ');
        }

        /// <summary>
        /// Finds the 3D gdt component based on the corresponding gdt name.
        /// </summary>
        /// <param name="gdtNode">The gdt node.</param>
        /// <returns></returns>
        /// <quality>Test</quality>
        public IAnnotation3d FindAnnotation3DFromGdtNode(ICadGdtOccurrence gdtNode)
        {
            // A missing command or arg yields null instead of throwing.
            var args = (IAddAnnotationsCmdArgs)((IAddAnnotationsCmd)FindFirstCommandWithName("AddAnnotationsCmd"))?.GetCommandArgByActionId(gdtNode.ActionId);
            return args?.Annotation3D;
        }

        /// <summary>
        /// Finds 3D text markup based on the corresponding text markup name.
        /// </summary>
        /// <param name="overlayTextBoxNode">The overlay text box node.</param>
        /// <returns></returns>
        /// <quality>Test</quality>
        public IOverlayTextBox FindOverlayTextBoxFromOverlayTextBoxNode(ICadOverlayTextBoxOccurrence overlayTextBoxNode)
        {
            var args = (IAddOverlayTextBoxCmdArgs)((IAddOverlayTextBoxCmd)FindFirstCommandWithName("AddOverlayTextBoxCmd"))?.GetCommandArgByActionId(overlayTextBoxNode.ActionId);
            return args?.OverlayTextBox;
        }

        /// <summary>
        /// Generates the name of the duplicate animation frame.
        /// </summary>
        /// <param name="originalFrameName">Name of the original frame.</param>
        /// <returns></returns>
        /// <quality>Test</quality>
        public string GenerateDuplicateAnimationFrameName(string originalFrameName)
        {
            var map = AnimationFrameNames;
            string stepName = originalFrameName;
            int counter = 0;
            // A trailing " Copy" or " Copy N" is stripped before a new suffix is added, so copies
            // do not stack. For example, with "Frame 1" taken, the result is "Frame 1 Copy"; if
            // that is taken too, "Frame 1 Copy 1"; then "Frame 1 Copy 2".
            Regex regex = new Regex(@"(\sCopy)\Z|(\sCopy) [0-9]+\Z", RegexOptions.Compiled | RegexOptions.CultureInvariant);
            while (map.ContainsKey(stepName))
            {
                //Remove existing numbers and Copy(s) temporarily
                var index = regex.Match(stepName).Index;
                // A failed match reports index 0, so a name without a suffix is kept whole. A
                // match at position 0 is treated the same way.
                stepName = index > 0 ? stepName.Substring(0, index) : stepName;

                //Append new step name
                stepName = string.Format(CultureInfo.InvariantCulture, 
                    counter == 0 ? "{0} Copy" : "{0} Copy {1}" , stepName, counter);
                counter++;
            }

            return stepName;
        }

        /// <summary>
        /// Gets the attribute usages.
        /// </summary>
        /// <returns></returns>
        /// <quality>Test</quality>
        public IEnumerable<AttributeUsage> GetAttributeUsages()
        {
            var usages = new List<AttributeUsage>();
            foreach (var commandContainer in CommandList)
            {
                var command = commandContainer.Command;

                usages.AddRange(command.GetAttributeUsages(CoreToolkitFactory.Instance.PreprocessorVariables));
            }

            return usages.AsReadOnly();
        }
        #region IXmlSerializable implementation
        /// <summary>
        /// Writes the xml.
        /// </summary>
        /// <param name="writer">The writer.</param>
        public void WriteXml(XmlWriter writer)
        {
            // The commands are written into a separate document first, because writing them fills
            // the fingerprint catalog. The catalog must then be emitted ahead of CommandList so
            // the reader has it before the commands reference it.
            var fingerprintCatalog = new WriteOptimizedFingerprintCatalog();

            XmlDocument doc = new XmlDocument();
            using (XmlWriter commandsWriter = doc.CreateNavigator().AppendChild())
            {
                commandsWriter.WriteStartDocument();
                commandsWriter.WriteStartElement("CommandList");
                // The command list is locked while it is enumerated so that concurrent inserts
                // cannot change it during the write.
                lock (sync)
                {
                    foreach (var ictr in CommandList)
                    {
                        var command = ictr.Command;
                        commandsWriter.WriteStartElement("CoreCommand");
                        command.WriteXml(commandsWriter, fingerprintCatalog);
                        commandsWriter.WriteEndElement();
                    }
                }
                commandsWriter.WriteEndElement();
                commandsWriter.WriteEndDocument();
            }

            writer.WriteAttributeString("xmlns", "xsi", null, "http://www.w3.org/2001/XMLSchema-instance");
            writer.WriteAttributeString("xmlns", "xsd", null, "http://www.w3.org/2001/XMLSchema");

            // The version written here is the one that ReadXml compares against the running
            // application.
            writer.WriteElementString("Version", ApplicationInfo.AppVersionText);

            writer.WriteStartElement("FingerprintCatalog");
            fingerprintCatalog.WriteXml(writer);
            writer.WriteEndElement();

            // The buffered CommandList is written last, after Version and FingerprintCatalog.
            // ReadXml relies on this order.
            doc.WriteContentTo(writer);
        }

        /// <summary>
        /// Reads the xml.
        /// </summary>
        /// <param name="reader">The reader.</param>
        public void ReadXml(XmlReader reader)
        {
            var fingerprintCatalog = new ReadOptimizedFingerprintCatalog();

            bool minimalRead = reader is IMinimalXmlReader;
            bool positionedOnNext = false;

            while (positionedOnNext || reader.Read())
            {
                positionedOnNext = false;
                // End tags are skipped so that the switch only sees element starts and text nodes
                // by name.
                if (reader.NodeType == XmlNodeType.EndElement)
                {
                    continue;
                }

                switch (reader.Name)
                {
                    case "Version":
                        {
                            // An empty Version element is treated as the fixed version below, so
                            // the commands are read with the legacy rules.
                            var versionString = reader.ReadElementContentAsString();
                            positionedOnNext = true;
                            if (string.IsNullOrEmpty(versionString))
                            {
                                Console.WriteLine("EMPTY VERSION STRING FOUND IN THE CAX!");
                                versionString = "2.0.0.2073"; // This is the last version of selmevex that didn't put in version strings
                            }
                            // new Version throws on text that does not parse as a version.
                            // OriginalVersion must be set before CommandList is read, because each
                            // command reads against it.
                            OriginalVersion = new Version(versionString);
                            // A recipe saved by a newer application version is refused instead of
                            // being read partially.
                            if (OriginalVersion > ApplicationInfo.AppVersion)
                            {
                                throw new InvalidOperationException(string.Format("The recipe was created with a newer version of Selmevex Core and cannot be opened correctly with this version. Please use Selmevex Core version {0} or higher to open this recipe. Recipe version:  {0}  Software Version:  {1}", OriginalVersion, ApplicationInfo.AppVersion));
                            }
                        }
                        break;
                    case "FingerprintCatalog":
                        // In a minimal read the catalog is skipped, so only commands marked
                        // IncludeInMinimalRead are read and they see an empty catalog.
                        if (!minimalRead)
                        {
                            fingerprintCatalog.ReadXml(reader);
                        }
                        break;
                    case "CommandList":
                        ReadCommandList(reader, fingerprintCatalog, minimalRead);
                        break;
                }
            }

            //Carry over a legacy work instruction table id into process planning.
            var animations = GetAnimationCommandArgs();
            // Only the first animation with a valid legacy table id is used. Passing false stores
            // the id without running the process planning command.
            var animationArgsWithValidLegacyId = animations.Where(arg => arg.LegacyWorkInstructionTableId != DynamicAttributeId.InvalidId);
            var ann = animationArgsWithValidLegacyId.FirstOrDefault();
            if (ann != null)
            {
                SetProcessPlanTableId(ann.LegacyWorkInstructionTableId, false);
            }
        }

        

        /// <summary>
        /// Reads the commands from the XML.
        /// </summary>
        /// <param name="reader">The reader.</param>
        /// <param name="fingerprintCatalog">The fingerprint catalog.</param>
        /// <param name="minimalRead">if set to <c>true</c>, only relevant commands are read.</param>
        private void ReadCommandList(XmlReader reader, IFingerprintCatalog fingerprintCatalog, bool minimalRead)
        {
            // A CommandList with no CoreCommand child leaves the document empty.
            if (!reader.ReadToDescendant(@"CoreCommand"))
            {
                return;
            }

            var commandIndex = 0;
            do
            {
                // The reader is moved back to the element node before searching, in case an
                // attribute was left as the current node.
                reader.MoveToElement();
                string commandName;
                // CommandName must be a descendant of each CoreCommand. A command without one
                // stops the whole load.
                if (reader.ReadToDescendant(@"CommandName"))
                {
                    commandName = reader.ReadElementContentAsString();
                }
                else
                {
                    throw new Exception("Error parsing CAX file: CommandName element not found.");
                }

                var command = commandSet.GetNewCommandInstance(commandName);
                if (command != null)
                {
                    if (minimalRead && !command.IncludeInMinimalRead)
                    {
                        // Skipping advances the reader to the end tag of this CoreCommand. That
                        // lets ReadToNextSibling in the loop condition move to the next command.
                        // In a do-while, continue jumps to that condition.
                        while (reader.NodeType != XmlNodeType.EndElement || reader.Name != "CoreCommand")
                        {
                            reader.Read();
                        }
                        // A command that is skipped is not counted, so InstanceName numbers only
                        // the commands that were loaded.
                        continue;
                    }
                    reader.MoveToElement();
                    command.ReadXml(reader, OriginalVersion, fingerprintCatalog);

                    //Set the instance name (might be used for display by clients)
                    commandIndex++;
                    // Instance names start at 1 in file order among loaded commands.
                    command.InstanceName = commandIndex.ToString(CultureInfo.InvariantCulture);
                    // Use the base implementation, because the derived implementation may check
                    // for a matching command.
                    base.AddCommand(command, command.DefaultBindings);
                }
                else
                {
                    // These deprecated command names no longer resolve to a command. Their
                    // elements are skipped so that older recipes still open.
                    if (commandName == @"FillHolesCmd" || commandName == @"RemoveFilletsCmd" || 
                        commandName == @"SuppressViewCmd" || commandName == @"RemoveFacesCmd"  /* deprecated */)
                    {
                        // skip this element
                        while (reader.NodeType != XmlNodeType.EndElement || reader.Name != "CoreCommand")
                        {
                            reader.Read();
                        }
                        continue;
                    }
                    // Any other unknown command name fails the load instead of being silently
                    // dropped.
                    throw new Exception(string.Format(CultureInfo.CurrentUICulture, "Could not get the '{0}' command from the command set.", commandName));
                }
            } while (reader.ReadToNextSibling("CoreCommand"));

        }

        #region Unused
        /// <summary>
        /// Gets the schema.
        /// </summary>
        /// <returns></returns>
        public XmlSchema GetSchema()
        {
            return null;
        }

        /// <summary>
        /// Flag indicating if callers should stop using this document, because
        /// the Script has potentially been modified.
        /// </summary>
        public bool Stale { get; set; }
        #endregion
        #endregion
    }
}
