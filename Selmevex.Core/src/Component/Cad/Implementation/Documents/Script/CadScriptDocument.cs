/*
 * Holds a CAD recipe as an ordered list of commands, each carrying argument entries that target
 * CAD entities by fingerprint, and replays chosen parts of it against a CAD product. Edits to
 * views, animations, queries, inspection and process planning change the stored arguments and then
 * regenerate. Regenerating builds a temporary document that holds the Preprocess results of the
 * affected arguments and executes it with the shared EventBroker. Actions attached to queries are
 * rolled back on the product before a query changes and replayed afterwards in
 * CommandExecutionOrder. The class also reads and writes the CaxFileFormat XML with a fingerprint
 * catalog, and upgrades older recipe content after a copy.
 */
namespace Selmevex.Core.Component.Cad.Implementation.Documents.Script
{
    using Selmevex.Core.Component.Cad.Implementation.Documents.DataConnectors;
    using Selmevex.Core.Component.Cad.Implementation.Kernel.PlugIns;
    using Selmevex.Core.Component.Cad.Implementation.Toolkits;
    using Selmevex.Core.Component.Cad.Implementation.Toolkits.Kernel;
    using Selmevex.Core.Component.Cad.Interfaces.CommandSets;
    using Selmevex.Core.Component.Cad.Interfaces.Documents;
    using Selmevex.Core.Component.Cad.Interfaces.Documents.Script;
    using Selmevex.Core.Component.Cad.Interfaces.Fingerprints;
    using Selmevex.Core.Component.Cad.Interfaces.Toolkits;
    using Selmevex.Core.Component.Cad.Interfaces.Toolkits.Kernel;
    using Selmevex.Core.Framework.Implementation.CommandSets;
    using Selmevex.Core.Framework.Implementation.Connectors;
    using Selmevex.Core.Framework.Implementation.DynamicObjectModel;
    using Selmevex.Core.Framework.Implementation.Documents;
    using Selmevex.Core.Framework.Implementation.Factory;
    using Selmevex.Core.Framework.Implementation.Formats;
    using Selmevex.Core.Framework.Implementation.Logging;
    using Selmevex.Core.Framework.Implementation.Utility;
    using Selmevex.Core.Framework.Interfaces;
    using Selmevex.Core.Framework.Interfaces.Applications;
    using Selmevex.Core.Framework.Interfaces.CommandSets;
    using Selmevex.Core.Framework.Interfaces.Connectors;
    using Selmevex.Core.Framework.Interfaces.Documents;
    using Selmevex.Core.Framework.Interfaces.DynamicObjectModel;
    using Selmevex.Core.Framework.Interfaces.Factory;
    using Selmevex.Core.Framework.Interfaces.Formats;
    using Selmevex.Core.Framework.Interfaces.Logging;
    using Selmevex.Core.Framework.Interfaces.Utility;
    using Selmevex.Core.Framework.Interfaces.Utility.CustomEventArgs;
    using Selmevex.Core.Framework.Interfaces.Utility.Math;
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Data;
    using System.Globalization;
    using System.Linq;
    using System.Text.RegularExpressions;
    using System.Xml;
    using System.Xml.Schema;
    using System.Xml.Serialization;

    /// <summary>
    /// Commands are looked up by name and only the first match is used. New arguments join the
    /// existing command of their name, and a command is dropped once its last argument is removed,
    /// so most getters treat a missing command as "no data".
    /// </summary>
    [XmlRoot("CaxFileFormat")]
    public class CadScriptDocument : CoreScriptDocument, ICadScriptDocument
    {
        /// <summary>
        /// Fixed replay order of command types. FindCommandIndex, GetNextCommandInOrder,
        /// PrepareReplayScript and the sort in RefreshQueryActionsAndIndividualActions all go by
        /// position in this array. For example, View sits at index 7, so the type after it is
        /// Animation; ProcessPlanning, the last entry, has None after it.
        /// </summary>
        public static readonly ECadCommandType[] CommandExecutionOrder =
        {
            ECadCommandType.AddAttributes,
            ECadCommandType.CrawlBranches,
            ECadCommandType.SetInitialPosition,
            ECadCommandType.AddAnnotations,
            ECadCommandType.RestructureProduct,
            ECadCommandType.RemoveSimilarFeatures,
            ECadCommandType.GeometricCompare,
            ECadCommandType.View,
            ECadCommandType.Animation,
            ECadCommandType.CreateQuery,
            ECadCommandType.InspectionPlanning,
            ECadCommandType.Delete,
            ECadCommandType.RenameProduct,
            ECadCommandType.FitToPort,
            ECadCommandType.ModifyProperties,
            ECadCommandType.Tessellate,
            ECadCommandType.ExecutePlugIns,
            ECadCommandType.ProcessPlanning
        };

        /// <summary>
        /// Base name handed to NameHelpers when GenerateNextAnimationFrameName picks a new frame
        /// name.
        /// </summary>
        public const string DefaultStepNameBase = "Frame";

        /// <summary>
        /// Deserializes recipe XML text into a new instance through its ReadXml. When
        /// readOnlyImportAndExport is set, the reader is wrapped in CaxXmlImportExportReader before
        /// reading. ReadXml switches to minimal reading whenever the reader it receives is an
        /// IMinimalXmlReader.
        /// </summary>
        public static ICadScriptDocument BuildFromXmlText(string recipeContents, bool readOnlyImportAndExport)
        {
            IXmlSerializable restoredCommand = new CadScriptDocument();

            Func<XmlReader, XmlReader> optionalTranslator = null;
            if (readOnlyImportAndExport)
                optionalTranslator = r => new CaxXmlImportExportReader(r);

            XmlHelpers.ReadXmlTextIntoSerializableObject(recipeContents, ref restoredCommand, optionalTranslator);
            return (ICadScriptDocument) restoredCommand;
        }

        /// <summary>
        /// Number of arguments on the first ImportCmd, or 0 when the recipe has no such command.
        /// AddMissingStandardAttributes does nothing while this is 0.
        /// </summary>
        public int ImportCount
        {
            get { return GetCommandArgCountByCommandName("ImportCmd"); }
        }

        public int ExportCount
        {
            get { return GetCommandArgCountByCommandName("ExportCmd"); }
        }

        /// <summary>
        /// Casts to the base type so the base FindFirstCommandWithName is called. The
        /// null-conditional and ?? 0 turn a missing command into a count of 0.
        /// </summary>
        private int GetCommandArgCountByCommandName(string commandName)
        {
            return ((CoreScriptDocument)this).FindFirstCommandWithName(commandName)?.CommandArgumentCount ?? 0;
        }

        /// <summary>
        /// Lazily casts the first ImportCmd's arguments. With no ImportCmd it returns an empty
        /// array rather than null, so callers can enumerate without a check.
        /// </summary>
        public IEnumerable<IImportExportCmdArgs> Imports
        {
            get
            {
                ICommand importCmd = ((CoreScriptDocument)this).FindFirstCommandWithName("ImportCmd");

                if (importCmd != null)
                    return importCmd.CommandArgsList.Cast<IImportExportCmdArgs>();
                return new IImportExportCmdArgs[0];
            }
        }

        /// <summary>
        /// Same pattern as Imports for the first ExecutePlugInsCmd: its arguments, or an empty
        /// array when it is absent.
        /// </summary>
        public IEnumerable<IExecutePlugInCmdArgs> PlugInActions
        {
            get
            {
                ICommand executePlugInsCmd = ((CoreScriptDocument)this).FindFirstCommandWithName("ExecutePlugInsCmd");
                if (executePlugInsCmd != null)
                    return executePlugInsCmd.CommandArgsList.Cast<IExecutePlugInCmdArgs>();
                return new IExecutePlugInCmdArgs[0];
            }
        }

        /// <summary>
        /// Upstream and downstream are both ExecutePlugIns, so PrepareReplayScript yields at most
        /// that one command and nothing before or after it is replayed.
        /// </summary>
        public IScriptOutputArgs RefreshPlugInActions()
        {
            return RegenerateScript(ECadCommandType.ExecutePlugIns, ECadCommandType.ExecutePlugIns, new ProgressTracker());
        }

        /// <summary>
        /// Finds all ICadEntity's in the specified product that have the specified actionId. Also, if this script
        /// document has a RestructureProductCmd in it, dead entities will be identified.
        /// </summary>
        public List<ICadEntity> GatherDeadEntities(int actionId, ICadProduct product)
        {
            // Starting set: entities in the product carrying actionId, limited to
            // EntityType.AssemblyComponentGeomAppearance. Without a RestructureProductCmd this is
            // the whole result.
            List<ICadEntity> resultList = new List<ICadEntity>(product.EntitiesByActionId(actionId, EntityType.AssemblyComponentGeomAppearance));

            if (FindFirstCommandWithName("RestructureProductCmd") is IRestructureProductCmd)
            {
                List<ICadEntity> deadSet = new List<ICadEntity>();
                // Dependents are gathered for every starting entity first. The second loop then
                // appends only those not already present, so an entity reached from several
                // starts, or already in the start set, appears once; Contains is a linear scan.
                foreach (ICadEntity entity in resultList)
                    deadSet.AddRange(FindAllDependentEntities(entity, product));
                
                foreach (ICadEntity item in deadSet)
                    if (!resultList.Contains(item))
                        resultList.Add(item);
            }

            return resultList;
        }

        /// <summary>
        /// Finds all ICadEntity's that the RestructureProductCmd spawns from the targetEntity.
        ///
        /// If the specified entity is an ICadAssembly, it will also add all children instances automatically.
        /// </summary>
        public IEnumerable<ICadEntity> FindAllDependentEntities(ICadEntity targetEntity, ICadProduct cadProduct)
        {
            // Let's use a dictionary to store all the entities
            Dictionary<int, ICadEntity> resultMap = new Dictionary<int, ICadEntity>();

            // We may or may not have a restructure product command - define it once, up here, so that we don't have to do a ton of lookups
            IRestructureProductCmd restructurePlugIn = FindFirstCommandWithName("RestructureProductCmd") as IRestructureProductCmd;

            // We only have to do this extra step if the target entity is an assembly, because the associated
            // instances don't necessarily have any transformation information - the default instance might have no 
            // SetInitialPosition commands acting on it (this doesn't actually happen as of this posting), so 
            // we better add all the instances that are part of that assembly, as well, in this case
            ICadAssembly targetAssembly = targetEntity as ICadAssembly;
            // Assembly instances are entered themselves and also expanded. Keys are entity Ids, so
            // a later write for the same Id overwrites rather than duplicates.
            if (targetAssembly != null)
            {
                foreach (ICadInstance instance in targetAssembly.Instances)
                {
                    resultMap[instance.Id] = instance;
                    foreach (ICadDagBase t in FindAllSpawnedEntities(instance, cadProduct, restructurePlugIn))
                        resultMap[t.Id] = t;
                }
            }

            // The target itself is not put in the map here; it appears only if some restructure
            // entry spawns it.
            foreach (ICadDagBase item in FindAllSpawnedEntities(targetEntity, cadProduct, restructurePlugIn))
                resultMap[item.Id] = item;

            return resultMap.Values;
        }

        /// <summary>
        /// Returns an empty list when there is no restructure command; otherwise the recursive walk
        /// starts with an empty visited list.
        /// </summary>
        private static List<ICadEntity> FindAllSpawnedEntities(ICadEntity entity, ICadProduct cadProduct, IRestructureProductCmd restructureCommand)
        {
            List<ICadEntity> foundEntities = new List<ICadEntity>();
            if (restructureCommand != null)
                foundEntities.AddRange(FindAllSpawnedEntitiesRecursive(entity, foundEntities, cadProduct, restructureCommand));

            return foundEntities;
        }

        /// <summary>
        /// For each entity-creating restructure entry whose inputs contain this entity's
        /// fingerprint, each output fingerprint is resolved in the product and, if new, added and
        /// expanded in turn. For example, entries A→B and B→C called on A give [B, C]: B is found,
        /// then the recursive call on B, with B in its visited list, finds C. Outputs already found
        /// at this level or by an ancestor are skipped, which ends the walk when entries form a
        /// loop.
        /// </summary>
        private static List<ICadEntity> FindAllSpawnedEntitiesRecursive(ICadEntity entity, ICollection<ICadEntity> visitedEntities, ICadProduct cadProduct, IRestructureProductCmd restructureCommand)
        {
            List<ICadEntity> foundEntities = new List<ICadEntity>();
            foreach (IRestructureProductCmdArgs autoEntry in restructureCommand.CommandArgsList)
            {
                if (autoEntry.IsCreateEntityAction && autoEntry.ContainsInput(entity.Fingerprint))
                {
                    foreach (ICoreFingerprint fp in autoEntry.Outputs)
                    {
                        EFingerprintMatchCodes ignored;
                        // Outputs that do not resolve, or do not resolve to an ICadDagBase, are
                        // ignored; the match code is discarded.
                        ICadDagBase foundEntity = cadProduct.FindEntityByFingerprint(fp, out ignored) as ICadDagBase;
                        if (foundEntity != null && !foundEntities.Contains(foundEntity) && !visitedEntities.Contains(foundEntity))
                        {
                            foundEntities.Add(foundEntity);
                            // The list passed down holds this level's results together with the
                            // caller's visited list, so deeper levels check every ancestor's
                            // results.
                            foundEntities.AddRange(FindAllSpawnedEntitiesRecursive(foundEntity, foundEntities.Concat(visitedEntities).ToList(), cadProduct, restructureCommand));
                        }
                    }
                }
            }

            return foundEntities;
        }

        /// <summary>
        /// Sets the table id on the ProcessPlanningCmd arguments, creating them through the command
        /// set when missing. AddCommandArg also creates the ProcessPlanningCmd itself if needed and
        /// raises CommandAdded. With updateCadDocument false nothing is replayed; ReadXml uses that
        /// form while loading.
        /// </summary>
        public void SetProcessPlanTableId(DynamicAttributeId value, bool updateCadDocument)
        {
            IProcessPlanningCmdArgs processPlanningArgs = GetProcessPlanningCmdArgs();

            if (processPlanningArgs == null)
            {
                // we need to create a new instance of the ProcessPlanningCmdArgs, rather than doing it strictly in XML,
                // because, in the future, we want the ProcessPlanningCmdArgs constructor to guarantee
                // that one attribute is supported by default - currently, this means the "Part name"
                // attribute (which is now guaranteed to be there in post 3.2 documents)
                processPlanningArgs = ((ICommandSetProvider)CoreToolkitFactory.Instance).GetCommandSet("Selmevex Cad").GetNewCommandArgsInstance("ProcessPlanningCmd") as IProcessPlanningCmdArgs;

                processPlanningArgs.ProcessPlanTableId = value;
                AddCommandArg(processPlanningArgs);
            }
            else
            {
                processPlanningArgs.ProcessPlanTableId = value;
            }

            // Replays only this argument through RegenerateSingleArg, with a throwaway tracker.
            if (updateCadDocument)
                RegenerateSingleArg(processPlanningArgs.ActionId, new ProgressTracker());
        }

        /// <summary>
        /// Returns the first argument of the first ProcessPlanningCmd, or null when the command is
        /// absent. Callers that use the result unchecked, such as ChangeProcessStepSceneInfo,
        /// AssignToProcessStep and UnassignFromProcessStep, require process planning to exist.
        /// </summary>
        private IProcessPlanningCmdArgs GetProcessPlanningCmdArgs()
        {
            ICommand processPlanningCommand = ((CoreScriptDocument)this).FindFirstCommandWithName("ProcessPlanningCmd");

            IProcessPlanningCmdArgs processPlanningArgs = null;
            if (processPlanningCommand != null)
                processPlanningArgs = (IProcessPlanningCmdArgs)processPlanningCommand.CommandArgsList.First();

            return processPlanningArgs;
        }

        /// <summary>
        /// With no process planning arguments a new empty DataTable is returned. It is not attached
        /// to the recipe, so edits to it are not stored.
        /// </summary>
        public DataTable ProcessPlanningUserDefinedTable
        {
            get
            {
                IProcessPlanningCmdArgs processPlanningArgs = GetProcessPlanningCmdArgs();

                if (processPlanningArgs != null)
                    return processPlanningArgs.UserDefinedProcessPlan;

                return new DataTable();
            }
        }

        /// <summary>
        /// DynamicAttributeId.InvalidId stands for "no process plan table".
        /// </summary>
        public DynamicAttributeId ProcessPlanAttributeId
        {
            get
            {
                IProcessPlanningCmdArgs processPlanningArgs = GetProcessPlanningCmdArgs();

                if (processPlanningArgs != null)
                    return processPlanningArgs.ProcessPlanTableId;

                return DynamicAttributeId.InvalidId;
            }
        }

        /// <summary>
        /// Returns the first argument of the first InspectionPlanningCmd. When none exists and
        /// createIfMissing is true, a new one is built from the CAD command set and added through
        /// AddCommandArg; otherwise null is returned.
        /// </summary>
        public IInspectionPlanningCmdArgs GetInspectionPlanningCmdArgs(bool createIfMissing)
        {
            ICommand inspectionArgsList = ((CoreScriptDocument)this).FindFirstCommandWithName("InspectionPlanningCmd");
            IInspectionPlanningCmdArgs inspectionPlanningArgs = null;
            if (inspectionArgsList != null)
                inspectionPlanningArgs = (IInspectionPlanningCmdArgs) inspectionArgsList.CommandArgsList.First();

            if (inspectionPlanningArgs == null & createIfMissing)
            {
                inspectionPlanningArgs = (IInspectionPlanningCmdArgs)((ICommandSetProvider)CoreToolkitFactory.Instance).GetCommandSet("Selmevex Cad").GetNewCommandArgsInstance("InspectionPlanningCmd");
                AddCommandArg(inspectionPlanningArgs);
            }

            return inspectionPlanningArgs;
        }

        /// <summary>
        /// Clears the arguments, replays them so the product reflects an empty plan, and only then
        /// removes them. The order matters because RegenerateSingleArg looks the argument up by
        /// action id and throws CoreException once it has been removed. Inspection planning
        /// arguments must exist.
        /// </summary>
        public void RemoveInspectionPlanningCmdArgs(ProgressTracker progressTracker)
        {
            IInspectionPlanningCmdArgs inspectionArgs = GetInspectionPlanningCmdArgs(false);
            inspectionArgs.Clear();

            // in this case, the replay lift should somehow super-cede the subsequent upstream commands, because they'll
            // be invalid:  currently I'm not sure if this is the best way to handle it though
            RegenerateSingleArg(inspectionArgs.ActionId, progressTracker);
            RemoveCommandArg(inspectionArgs);
        }

        public void ChangeProcessStepSceneInfo(string processStepName, ProcessStepEvaluatedAdditionalSceneInfo additionalSceneInfo)
        {
            IProcessPlanningCmdArgs processPlanningArgs = GetProcessPlanningCmdArgs();
            processPlanningArgs.SetAdditionalSceneInfo(processStepName, additionalSceneInfo);
        }

        /// <summary>
        /// The inspection edits below share one pattern: fetch the existing arguments without
        /// creating them, change them, then replay just that argument. Because the fetched value is
        /// used unchecked, the caller must make sure inspection planning exists. Reorder and remove
        /// also bump every record's update counter, passing false, before the replay.
        /// </summary>
        public void ReorderInspectionCharacteristics(Guid sourceCharacteristicId, Guid targetCharacteristicId, ICadProduct product, ProgressTracker progressTracker)
        {
            IInspectionPlanningCmdArgs inspectionArgs = GetInspectionPlanningCmdArgs(false);

            inspectionArgs.ReorderInspectionCharacteristics(sourceCharacteristicId, targetCharacteristicId);
            inspectionArgs.IncrementAllRecordsUpdateCounter(false);
            RegenerateSingleArg(inspectionArgs.ActionId, progressTracker);
        }

        public void RemoveCharacteristic(Guid id, ProgressTracker progressTracker)
        {
            IInspectionPlanningCmdArgs inspectionArgs = GetInspectionPlanningCmdArgs(false);

            inspectionArgs.RemoveCharacteristic(id);
            inspectionArgs.IncrementAllRecordsUpdateCounter(false);
            RegenerateSingleArg(inspectionArgs.ActionId, progressTracker);
        }

        /// <summary>
        /// Replays with the caller's tracker; unlike reorder and remove, the update counter is not
        /// touched here.
        /// </summary>
        public void UpdateCharacteristicAssociations(Guid id, IEnumerable<InspectionPlanningRecordAssociation> associations, ProgressTracker progressTracker, ICameraSettings cameraSettings)
        {
            IInspectionPlanningCmdArgs inspectionArgs = GetInspectionPlanningCmdArgs(false);

            inspectionArgs.UpdateCharacteristicAssociations(id, associations, cameraSettings);
            RegenerateSingleArg(inspectionArgs.ActionId, progressTracker);
        }

        /// <summary>
        /// Only changes the stored arguments and replays nothing. The product picks up the new
        /// balloon location at the next regeneration that includes inspection planning.
        /// </summary>
        public void UpdateCharacteristicBalloonLocation(IBalloon balloon)
        {
            IInspectionPlanningCmdArgs inspectionArgs = GetInspectionPlanningCmdArgs(false);

            inspectionArgs.UpdateCharacteristicBalloonLocation(balloon);
        }

        /// <summary>
        /// Replays with a new tracker, so progress is not reported to any caller.
        /// </summary>
        public void UpdateCharacteristicDetails(Guid id, InspectionPlanningDetails details)
        {
            IInspectionPlanningCmdArgs inspectionArgs = GetInspectionPlanningCmdArgs(false);

            inspectionArgs.UpdateCharacteristicDetails(id, details);
            RegenerateSingleArg(inspectionArgs.ActionId, new ProgressTracker());
        }

        /// <summary>
        /// Does nothing when there are no inspection arguments. AddView and RemoveView call it,
        /// passing true, right before replaying the inspection argument.
        /// </summary>
        public void ForceInspectionPlanningRefresh()
        {
            IInspectionPlanningCmdArgs inspectionArgs = GetInspectionPlanningCmdArgs(false);
            inspectionArgs?.IncrementAllRecordsUpdateCounter(true);
        }

        public void AssignToProcessStep(string processStepName, ICadComponentOccurrence occurrence, bool isAdditive)
        {
            GetProcessPlanningCmdArgs().AssignToProcessStep(processStepName, occurrence, isAdditive);
        }

        public bool UnassignFromProcessStep(string processStepName, ICadComponentOccurrence occurrence, ICadProduct product)
        {
            return GetProcessPlanningCmdArgs().Unassign(processStepName, occurrence, product);
        }

        /// <summary>
        /// Looks the command up directly and takes its first argument, so ProcessPlanningCmd must
        /// exist and hold at least one argument.
        /// </summary>
        public void ExecuteProcessPlanningCommand()
        {
            IProcessPlanningCmdArgs processPlanningArgs = (IProcessPlanningCmdArgs)((CoreScriptDocument)this).FindFirstCommandWithName("ProcessPlanningCmd").CommandArgsList.First();
            // Dummy new progress tracker b/c we'd have to pass in an opened IDocument or 
            // the Progress Tracker wouldn't have a container to send updates to. OK because no other work
            // gets accomplished when running just this command. Just process plan execution.
            RegenerateSingleArg(processPlanningArgs.ActionId, new ProgressTracker());
        }

        /// <summary>
        /// Replays one argument in isolation. A temporary document that shares this EventBroker
        /// receives the result of Preprocess for the argument, using the toolkit's preprocessor
        /// variables, and then executes. Because the broker is set before AddCommandArg, both the
        /// temporary document's CommandAdded event and its RecipeRegenerated event reach this
        /// document's listeners. An unknown action id throws CoreException.
        /// </summary>
        public IScriptOutputArgs RegenerateSingleArg(int actionId, ProgressTracker progressTracker)
        {
            ICommandArgs argsToReplay = ((CoreScriptDocument) this).GetCommandArgByActionId(actionId);
            if (argsToReplay == null)
                throw new CoreException("Specified args not found in the recipe using the specified action id! Cannot regenerate!");

            CadScriptDocument iterationRecipe = new CadScriptDocument {EventBroker = EventBroker};

            iterationRecipe.AddCommandArg(argsToReplay.Preprocess(CoreToolkitFactory.Instance.PreprocessorVariables));
            
            return iterationRecipe.ExecuteScript(progressTracker);
        }

        /// <summary>
        /// Base name that GenerateNextQueryName hands to NameHelpers.
        /// </summary>
        public const string DefaultQueryNameBase = "Query";

        /// <summary>
        /// Opens a recipe from a file path through a CoreFileConnector; OpenRecipe produces the
        /// result and the error text.
        /// </summary>
        public static ICadScriptDocument OpenRecipeFile(string recipePath, bool onlyReadImportAndExport, out string errorMessage, ProgressTracker progressTracker)
        {
            return OpenRecipe(onlyReadImportAndExport, out errorMessage, new CoreFileConnector(recipePath, progressTracker));
        }

        /// <summary>
        /// Sets the CAX format's PerformMinimalRead flag to match onlyReadImportAndExport, reads
        /// through it, and copies the retrieved document into a fresh CAX document from the factory
        /// with CopyFromAndFixUp. Returns null when the format returns no document; errorMessage
        /// comes from RetrieveDocument.
        /// </summary>
        private static ICadScriptDocument OpenRecipe(bool onlyReadImportAndExport, out string errorMessage, IDataConnector connector)
        {
            ICadScriptDocument openedDocument = null;

            IFormat caxFormat = ((ISelmevexFormatProvider)CoreToolkitFactory.Instance).GetFormat(EFactoryTypes.CaxFormat);

            caxFormat.PerformMinimalRead = onlyReadImportAndExport;
            IScriptDocument scriptDocument = (IScriptDocument)caxFormat.RetrieveDocument(connector, out errorMessage);

            if (scriptDocument != null)
            {
                openedDocument = (ICadScriptDocument)CoreToolkitFactory.Instance.GetDocument(EFactoryTypes.CaxDocument);
                openedDocument.CopyFromAndFixUp(scriptDocument, onlyReadImportAndExport);
            }

            return openedDocument;
        }

        /// <summary>
        /// Each pair updates or creates SetInitialPosition arguments for its instance; only the
        /// first matching argument per instance is considered. A single replay of
        /// SetInitialPosition runs after the whole map has been processed.
        /// </summary>
        public void SetInitialPositions(Dictionary<ICadInstance, Matrix4x4> instanceTransformMap, ICadProduct product)
        {
            foreach (KeyValuePair<ICadInstance, Matrix4x4> kvp in instanceTransformMap)
            {
                ICadInstance instance = kvp.Key;
                Matrix4x4 transform = kvp.Value;

                ISetInitialPositionCmdArgs existingArgs =
                    GetCommandArgsForCommandTypeAndEntity(ECadCommandType.SetInitialPosition, instance, product).FirstOrDefault() as
                        ISetInitialPositionCmdArgs;
                if (existingArgs != null)
                {
                    // This instance's entry already exists - we'll multiple out the existing transformation with the
                    // our new transform - if other commands have acted on this transform (like fit to port) , they
                    // won't be effected, but the instance part will be moved
                    existingArgs.Transform = transform.Multiply(existingArgs.Transform);
                }
                else
                {
                    // There isn't an existing set initial position action that applies to this instance
                    ISetInitialPositionCmdArgs newInitialPositionArgs =
                        ((ICommandSetProvider) CoreToolkitFactory.Instance).GetCommandSet("Selmevex Cad").GetNewCommandArgsInstance(
                            "SetInitialPositionCmd") as ISetInitialPositionCmdArgs;

                    // The new argument targets the instance by fingerprint, which is how
                    // GetCommandArgsForCommandTypeAndEntity finds it later.
                    newInitialPositionArgs.Fingerprint = instance.Fingerprint;
                    newInitialPositionArgs.Transform = transform;

                    AddCommandArg(newInitialPositionArgs);
                }
            }

            // Regenerate the recipe so that the changes translate themselves into the cad product
            RegenerateScript(ECadCommandType.SetInitialPosition, ECadCommandType.SetInitialPosition, new ProgressTracker());
        }

        /// <summary>
        /// Removes every SetInitialPosition argument matching each instance and puts the instance
        /// back to its original transform, without replaying the recipe. The matches come from a
        /// read-only copy, so RemoveCommandArg inside the loop does not disturb the enumeration.
        /// One FullProductStructureChange notification is sent if anything was removed, and for
        /// that the product must also be an ICadDocument.
        /// </summary>
        public void ClearInitialPositions(IEnumerable<ICadInstance> instances, ICadProduct product)
        {
            bool changed = false;
            foreach (ICadInstance instance in instances)
            {
                IList<IFingerprintBasedArgs> fingerprintMatches = GetCommandArgsForCommandTypeAndEntity(ECadCommandType.SetInitialPosition, instance, product);

                foreach (IFingerprintBasedArgs fp in fingerprintMatches)
                {
                    instance.SetTransform(instance.OriginalTransform);
                    RemoveCommandArg(fp);
                    changed = true;
                }
            }

            if (changed)
                ((ICadDocument)product).DocModifyNotification(this, new DocUpdateArgs(null, -1, DocUpdateType.FullProductStructureChange));
        }

        /// <summary>
        /// Hands the visitor to each command in list order.
        /// </summary>
        public void AcceptVisitor(IRecipeVisitor visitor)
        {
            foreach (ScriptCommandContainer container in CommandList)
                container.Command.AcceptVisitor(visitor);
        }

        /// <summary>
        /// Runs only for recipes with imports. It makes sure an AddAttributes argument exists for
        /// the Standard data connector and then rebuilds its records. Every existing record is
        /// removed and the connector's current set is added, so records no longer supported
        /// disappear and new ones appear.
        /// </summary>
        private void AddMissingStandardAttributes()
        {
            if (ImportCount == 0)
                return;

            // get the attribute list, so that we can tell whether or not we have existing entries for standard attributes (if we do, we're ok)
            IAddAttributesCmdArgs standardAttributeArgs = null;
            
            IAddAttributesCmd commandInstance = FindFirstCommandWithName("AddAttributesCmd") as IAddAttributesCmd;
            if (commandInstance != null)
                standardAttributeArgs = commandInstance.GetFirstAttributeDataConnectorWithId(KnownDataConnectorIds.Standard);

            if (standardAttributeArgs == null)
            {
                standardAttributeArgs = (IAddAttributesCmdArgs) ((ICommandSetProvider)CoreToolkitFactory.Instance).GetCommandSet("Selmevex Cad").GetNewCommandArgsInstance("AddAttributesCmd");
                standardAttributeArgs.DataConnectorId = KnownDataConnectorIds.Standard;

                AddCommandArg(standardAttributeArgs);
            }

            // The records are copied into a new list first because RemoveAttribute changes the
            // collection being iterated.
            foreach (AttributeSettingsRecord attribute in new List<AttributeSettingsRecord>(standardAttributeArgs.AttributeRecords))
                standardAttributeArgs.RemoveAttribute(attribute.AttributeId);

            AddStandardAttributeRecords(standardAttributeArgs);
        }

        /// <summary>
        /// For each attribute the Standard data connector supports, adds one record that pairs the
        /// attribute id with every standard object type the attribute can apply to. Nothing is
        /// added when the connector or its attribute list is null.
        /// </summary>
        public static void AddStandardAttributeRecords(IAddAttributesCmdArgs standardAttributeArgs)
        {
            IAttributeDataConnector standardDataConnector = CoreToolkitFactory.Instance.GetAttributeDataConnector(KnownDataConnectorIds.Standard);

            if (standardDataConnector != null && standardDataConnector.SupportedAttributes != null)
                foreach (IDynamicAttributeInfo item in standardDataConnector.SupportedAttributes)
                {
                    CoreDynamicObjectTypeCollection applicableObjectTypes = item.ApplicableObjectTypes;
                    DynamicAttributeId attributeId = item.AttributeType.Id;
                    IEnumerable<DynamicObjectTypeAttributeIdTuple> associations =
                        (StandardDynamicObjectTypes.AllTypes.Where(objectType => applicableObjectTypes.CanApplyToObjectType(objectType))
                         .Select(objectType => new DynamicObjectTypeAttributeIdTuple(objectType.Id, attributeId)));
                    standardAttributeArgs.AddAttribute(new AttributeSettingsRecord(attributeId, associations, item.AttributeType.DataType));
                }
        }

        /// <summary>
        /// The list change happens under the shared sync lock; DocModifyNotification runs after the
        /// lock is released.
        /// </summary>
        private void Insert(int index, ICommand command)
        {
            lock(sync)
            {
                CommandList.Insert(index, new ScriptCommandContainer(command, null));
            }
            DocModifyNotification();
        }

        /// <summary>
        /// Maps each entity targeted by arguments of the given command type to its argument;
        /// AddAnnotations and InspectionPlanning are rejected up front. An empty map comes back
        /// when product is null or the command is absent. Arguments that are not fingerprint based,
        /// or whose fingerprint does not resolve, are skipped, and when two arguments resolve to
        /// the same entity the later one wins.
        /// </summary>
        public IDictionary<ICadEntity, ICadCommandArgs> GetAllEntitiesWithActions(ECadCommandType cadCommandType, ICadProduct product)
        {
            if (   cadCommandType == ECadCommandType.AddAnnotations
                || cadCommandType == ECadCommandType.InspectionPlanning)
            {
                throw new Exception("cadCommandType not supported");
            }

            ICommand cmd = FindFirstCommandWithName(CadCommandNames.GetCommandNameFromEnum(cadCommandType));
            if (product == null || cmd == null)
                return new Dictionary<ICadEntity, ICadCommandArgs>(0);
            
            Dictionary<ICadEntity, ICadCommandArgs> resultActions = new Dictionary<ICadEntity, ICadCommandArgs>();
            
            foreach (ICommandArgs arg in cmd.CommandArgsList)
            {
                IFingerprintBasedArgs fingerprintBasedArgs = arg as IFingerprintBasedArgs;
                if (fingerprintBasedArgs != null)
                {
                    ICadEntity entity = product.FindEntityByFingerprint(fingerprintBasedArgs.Fingerprint);
                    if (entity != null)
                        resultActions[entity] = (ICadCommandArgs)fingerprintBasedArgs;
                }
            }
            
            return resultActions;
        }

        /// <summary>
        /// Pairs each resolved entity with the type of every fingerprint-based argument that
        /// targets it, so one entity can appear several times. Balloons from the product's
        /// inspection plan are then appended as AddAnnotations entries. The returned list is
        /// read-only.
        /// </summary>
        public IList<KeyValuePair<ICadEntity, ECadCommandType>> GetAllEntitiesWithActions(ICadProduct product)
        {
            if (product == null)
                return new List<KeyValuePair<ICadEntity, ECadCommandType>>(0).AsReadOnly();

            List<KeyValuePair<ICadEntity, ECadCommandType>> entitiesAndActions = new List<KeyValuePair<ICadEntity, ECadCommandType>>();
            foreach (ICommand command in GetAllCommands())
            {
                foreach (ICommandArgs arg in command.CommandArgsList)
                {
                    IFingerprintBasedArgs fpArg = (ICadCommandArgs)arg as IFingerprintBasedArgs;
                    if (fpArg != null)
                    {
                        ICadEntity entity = product.FindEntityByFingerprint(fpArg.Fingerprint);
                        if (entity != null)
                            entitiesAndActions.Add(new KeyValuePair<ICadEntity, ECadCommandType>(entity, CadCommandNames.GetCommandEnumFromStringName(fpArg.CommandName)));
                    }
                }
            }

            // Add all balloons to this collection.
            if (product.InspectionPlanning != null)
            {
                // Keeps only records that have a balloon occurrence whose GDT type equals
                // EGdtType.Balloon; the two enums are compared by their integer values.
                entitiesAndActions.AddRange(from r in from r in product.InspectionPlanning.InspectionPlan
                                            select new { r, bo = r.BalloonOccurrence }
                                            where null != r.bo && (int)r.bo.Gdt.GdtType == (int)EGdtType.Balloon
                                            select new KeyValuePair<ICadEntity, ECadCommandType>(r.bo, ECadCommandType.AddAnnotations));
            }
            return entitiesAndActions.AsReadOnly();
        }

        /// <summary>
        /// Puts the command at index 0 directly, bypassing the execution-order placement done by
        /// the private AddCommand.
        /// </summary>
        public void InsertAtBeginning(ICommand command)
        {
            Insert(0, command);
        }

        private static ICommandSet GetCadCommandSet()
        {
            return ((ICommandSetProvider)CoreToolkitFactory.Instance).GetCommandSet("Selmevex Cad");
        }

        /// <summary>
        /// The as cast yields null if the command set returns something that is not an ICadCommand.
        /// </summary>
        public ICadCommand NewCommand(ECadCommandType commandType)
        {
            return GetCadCommandSet().GetNewCommandInstance(CadCommandNames.GetCommandNameFromEnum(commandType)) as ICadCommand;
        }

        /// <summary>
        /// Wraps one argument in a new command of its own type; the command is not added to this
        /// document.
        /// </summary>
        public ICadCommand BuildRegularCommandSnippet(ICadCommandArgs cmdArgument)
        {
            ICadCommand command = NewCommand(cmdArgument.CadCommandType);

            command.AddCommandArgsToList(cmdArgument);

            return command;
        }

        /// <summary>
        /// Builds a standalone command holding the Preprocess results for the arguments of this
        /// document's command of the given type. A missing command returns null or throws,
        /// depending on expectCommandPresent. When a selection is given and the existing command is
        /// an ICadEditCmd that does not contain the root, only entries matching the selection are
        /// copied; otherwise every entry is.
        /// </summary>
        public ICadCommand BuildCoverageCommandSnippet(bool expectCommandPresent, ECadCommandType commandType, IEnumerable<ICadEntity> selectedEntities)
        {
            ICommand existingArgList = ((CoreScriptDocument) this).FindFirstCommandWithName(CadCommandNames.GetCommandNameFromEnum(commandType));

            if (existingArgList == null)
            {
                if (expectCommandPresent)
                    throw new Exception("Command does not exist in Recipe: " +commandType);

                return null;
            }

            ICadCommand resultCommand = NewCommand(commandType);
            
            ICadEditCmd cadEditCommand = existingArgList as ICadEditCmd;
            if (selectedEntities != null && cadEditCommand != null && !cadEditCommand.DoesCommandContainRoot)
            {
                foreach (IFingerprintBasedArgs entry in cadEditCommand.CommandArgsList)
                {
                    if (IsEntryOnSelectionList(entry, selectedEntities))
                    {
                        ICommandArgs preprocessedEntry = entry.Preprocess(CoreToolkitFactory.Instance.PreprocessorVariables);
                        resultCommand.AddCommandArgsToList(preprocessedEntry);
                    }
                }
                
                return resultCommand;
            }

            foreach (ICommandArgs args in existingArgList.CommandArgsList)
            {
                ICommandArgs preprocessedEntry = args.Preprocess(CoreToolkitFactory.Instance.PreprocessorVariables);
                resultCommand.AddCommandArgsToList(preprocessedEntry);
            }

            return resultCommand;
        }

        /// <summary>
        /// An entry matches if any selected entity is the root, has the entry's fingerprint, or is
        /// an instance whose referenced entity has it. For example, selecting an instance of a part
        /// matches an entry that targets the part itself.
        /// </summary>
        private static bool IsEntryOnSelectionList(IFingerprintBasedArgs entry, IEnumerable<ICadEntity> selectedEntities)
        {
            foreach (ICadEntity sel in selectedEntities)
            {
                if (sel.Fingerprint.IsRoot)
                    return true;

                if (sel.Fingerprint.Equals(entry.Fingerprint))
                    return true;

                ICadInstance selInstance = sel as ICadInstance;
                if (selInstance != null && selInstance.ReferencedEntity.Fingerprint.Equals(entry.Fingerprint))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Builds a temporary document with snippets for the command types from upstreamCmdType
        /// through downstreamCommandType inclusive, following CommandExecutionOrder; types without
        /// arguments in this recipe are left out. For example, View to CreateQuery covers View,
        /// Animation and CreateQuery. With downstream None the walk runs to the end of the order,
        /// and when upstream comes after downstream an empty document is returned.
        /// </summary>
        public ICadScriptDocument PrepareReplayScript(ECadCommandType upstreamCmdType, ECadCommandType downstreamCommandType, IEnumerable<ICadEntity> selectedEntities)
        {
            // 2 different types of regenerating commands
            // (1) Regenerate everything in a recipe
            // (2) Regenerate only the commands that have been selected
            //     For example, in gdt tree we might have a restructure product and vis control node selected.
            //     We need to regenerate both, but NOT the flatten encoded point set, which is BELOW the restructure product node
            ICadScriptDocument iterationRecipe = new CadScriptDocument { EventBroker = EventBroker };
            
            if (downstreamCommandType != ECadCommandType.None)
            {
                int upstreamCmdOrderIndex = Array.IndexOf(CommandExecutionOrder, upstreamCmdType);
                int downstreamCmdOrderIndex = Array.IndexOf(CommandExecutionOrder, downstreamCommandType);
                if (upstreamCmdOrderIndex > downstreamCmdOrderIndex)
                {
                    return iterationRecipe;
                }
            }

            // GetNextCommandInOrder returns None after the last type, which ends the loop when
            // downstream is None or never reached.
            for (ECadCommandType iterationCmdType = upstreamCmdType; iterationCmdType != ECadCommandType.None; iterationCmdType = GetNextCommandInOrder(iterationCmdType))
            {
                ICadCommand command = BuildCoverageCommandSnippet(false, iterationCmdType, selectedEntities);
                // Add to the command only if there were commands that matched the input criteria
                if (command != null && command.CommandArgsList != null && command.CommandArgumentCount > 0)
                {
                    iterationRecipe.AddCommand(command, null);
                }

                if (iterationCmdType == downstreamCommandType)
                    break;
            }
            
            return iterationRecipe;
        }

        /// <summary>
        /// Passes no selection, so every argument of each covered command is replayed.
        /// </summary>
        public IScriptOutputArgs RegenerateScript(ECadCommandType upstreamCmdType, ECadCommandType downstreamCommandType, ProgressTracker progressTracker)
        {
            ICadScriptDocument iterationRecipe = PrepareReplayScript(upstreamCmdType, downstreamCommandType, null);
            
            return iterationRecipe.ExecuteScript(progressTracker);
        }

        /// <summary>
        /// Lazy view of the first QueryCmd's arguments, empty when there is none; each call looks
        /// the command up again.
        /// </summary>
        public IEnumerable<IQueryCmdArgs> Queries
        {
            get
            {
                ICommand queriesCommand = FindFirstCommandWithName("QueryCmd");
                return queriesCommand != null ? from IQueryCmdArgs args in queriesCommand.CommandArgsList select args : new IQueryCmdArgs[0];
            }
        }
        
        /// <summary>
        /// Shared with the temporary documents built for replay so their events reach the same
        /// listeners; while it is null, SendBrokeredEvent drops events.
        /// </summary>
        public IEventBroker EventBroker { get; set; }

        /// <summary>
        /// All actions must share one command type: mixing types throws InvalidOperationException,
        /// and First throws when none are passed. Query actions are rolled back on the product and
        /// the query's actions of that type are replaced. Then the query actions are replayed
        /// together with the types that were rolled back.
        /// </summary>
        public void ApplyOrUpdateActionsOnQuery(IQueryCmdArgs query, ICadProduct product, ProgressTracker progressTracker, params ICadCommandArgs[] actions)
        {
            ECadCommandType actionType = actions.First().CadCommandType;
            if (actions.Any(a => a.CadCommandType != actionType))
                throw new InvalidOperationException("Cannot currently add more than one type of action to a query per call.");

            List<ECadCommandType> nonQueryCommandTypesToRefresh = RollbackQueryActions(product);

            query.RemoveActions(actionType);
            foreach (ICadCommandArgs action in actions)
            {
                query.AddAction(action);
            }

            RefreshQueryActionsAndIndividualActions(product, nonQueryCommandTypesToRefresh, progressTracker);
        }

        /// <summary>
        /// Does nothing unless the query has an action of that type. The rolled-back list still
        /// contains actionType, so its individual arguments are replayed even after the query no
        /// longer holds it.
        /// </summary>
        public void RevertContainedQueryActions(int queryId, ICadProduct product, ECadCommandType actionType, ProgressTracker progressTracker)
        {
            IQueryCmdArgs query = (IQueryCmdArgs) GetCommandArgByActionId(queryId);
            if (query.HasAction(actionType))
            {
                List<ECadCommandType> nonQueryCommandTypesToRefresh = RollbackQueryActions(product);

                query.RemoveActions(actionType);
                
                RefreshQueryActionsAndIndividualActions(product, nonQueryCommandTypesToRefresh, progressTracker);
            }
        }

        /// <summary>
        /// Rollback happens before removal, while the query's actions still count among the applied
        /// types, and the replay after removal reapplies what remains. Query info is always copied
        /// to the product; RefreshDocument is sent only when the removed query had actions.
        /// </summary>
        public void RemoveQuery(int queryId, ICadProduct product, ProgressTracker progressTracker)
        {
            IQueryCmdArgs query = (IQueryCmdArgs) GetCommandArgByActionId(queryId);
            bool queryHasActions = query.Actions.Any();

            List<ECadCommandType> nonQueryCommandTypesToRefresh = null;
            if (queryHasActions)
            {
                nonQueryCommandTypesToRefresh = RollbackQueryActions(product);
            }
            
            RemoveCommandArg(query);

            if (queryHasActions)
            {
                RefreshQueryActionsAndIndividualActions(product, nonQueryCommandTypesToRefresh, progressTracker);
            }
            
            QueryHelpers.CopyQueryInfoToCadDocument(Queries, product);

            if (queryHasActions)
            {
                SendBrokeredEvent(BrokeredEventType.RefreshDocument, null);
            }
        }

        /// <summary>
        /// The name is always updated. Rollback and replay run only when the expression actually
        /// changed and the query has actions, while query info is copied to the product in every
        /// case.
        /// </summary>
        public void UpdateQuery(int queryId, string queryName, QueryExpression queryExpression, ICadProduct product, ProgressTracker progressTracker)
        {
            IQueryCmdArgs query = (IQueryCmdArgs) GetCommandArgByActionId(queryId);

            query.Name = queryName;
            if (!Equals(query.Query, queryExpression))
            {
                bool queryHasActions = query.Actions.Any();

                List<ECadCommandType> nonQueryCommandTypesToRefresh = null;
                if (queryHasActions)
                {
                    nonQueryCommandTypesToRefresh = RollbackQueryActions(product);
                }

                query.Query = queryExpression;

                if (queryHasActions)
                {
                    RefreshQueryActionsAndIndividualActions(product, nonQueryCommandTypesToRefresh, progressTracker);
                }
            }

            QueryHelpers.CopyQueryInfoToCadDocument(Queries, product);
        }

        /// <summary>
        /// Rolls back and replays only when either query has actions. The reorder itself happens on
        /// the first QueryCmd, so that command must exist.
        /// </summary>
        public void ReorderQueries(int sourceQueryActionId, int targetQueryActionId, ICadProduct product, ProgressTracker progressTracker)
        {
            IQueryCmdArgs sourceQuery = (IQueryCmdArgs) GetCommandArgByActionId(sourceQueryActionId);
            IQueryCmdArgs targetQuery = (IQueryCmdArgs) GetCommandArgByActionId(targetQueryActionId);

            bool queryHasActions = sourceQuery.Actions.Any() || targetQuery.Actions.Any();

            List<ECadCommandType> nonQueryCommandTypesToRefresh = null;
            if (queryHasActions)
            {
                nonQueryCommandTypesToRefresh = RollbackQueryActions(product);
            }

            FindFirstCommandWithName("QueryCmd").ReorderCommandArgs(sourceQueryActionId, targetQueryActionId);

            if (queryHasActions)
            {
                RefreshQueryActionsAndIndividualActions(product, nonQueryCommandTypesToRefresh, progressTracker);
            }
        }
        
        /// <summary>
        /// The new annotation is replayed with a fresh tracker; the caller's tracker is used only
        /// for the query refresh that follows.
        /// </summary>
        public void AddNewAnnotation(IAddAnnotationsCmdArgs addAnnotationsCmdArgs, ICadProduct product, ProgressTracker progressTracker)
        {
            AddCommandArg(addAnnotationsCmdArgs);
            RegenerateSingleArg(addAnnotationsCmdArgs.ActionId, new ProgressTracker());

            RefreshQueries(product, progressTracker);
        }

        /// <summary>
        /// Only changes the stored flag; nothing is replayed.
        /// </summary>
        public void UpdateQueryOptions(int queryId, bool logNumberOfResults)
        {
            IQueryCmdArgs ownerAction = (IQueryCmdArgs) GetCommandArgByActionId(queryId);

            ownerAction.LogNumberOfResults = logNumberOfResults;
        }

        /// <summary>
        /// Rolls back every action type currently on queries, then replays them.
        /// </summary>
        public void RefreshQueries(ICadProduct product, ProgressTracker progressTracker)
        {
            List<ECadCommandType> nonQueryCommandTypesToRefresh = RollbackQueryActions(product);

            RefreshQueryActionsAndIndividualActions(product, nonQueryCommandTypesToRefresh, progressTracker);
        }

        /// <summary>
        /// For each distinct command type attached to any query, runs the matching revert action on
        /// the product and records the type. The returned list tells
        /// RefreshQueryActionsAndIndividualActions where replay must start. A type with no case in
        /// GetQueryRevertAction throws ArgumentOutOfRangeException.
        /// </summary>
        private List<ECadCommandType> RollbackQueryActions(ICadProduct product)
        {
            List<ECadCommandType> nonQueryCommandTypesToRefresh = new List<ECadCommandType>();

            foreach (ECadCommandType actionInAQuery in GetCommandTypesThatAreCurrentlyAppliedToQueries())
            {
                Action userAction = GetQueryRevertAction(actionInAQuery, product);

                userAction();

                nonQueryCommandTypesToRefresh.Add(actionInAQuery);
            }
            return nonQueryCommandTypesToRefresh;
        }

        /// <summary>
        /// Distinct command types across all actions of all queries, in first-seen order.
        /// </summary>
        private IEnumerable<ECadCommandType> GetCommandTypesThatAreCurrentlyAppliedToQueries()
        {
            return Queries.SelectMany(q => q.Actions, (q, a) => a.CadCommandType).Distinct();
        }
        
        /// <summary>
        /// Adds any types now on queries to the rolled-back list, changing the caller's list, then
        /// reports two progress steps. The first replays CreateQuery alone; the second replays from
        /// the earliest listed type through ExecutePlugIns. For example, Tessellate and Delete sort
        /// to Delete first, so Delete, RenameProduct, FitToPort, ModifyProperties, Tessellate and
        /// ExecutePlugIns are replayed. With an empty list the second step finishes without work.
        /// </summary>
        private void RefreshQueryActionsAndIndividualActions(ICadProduct product, List<ECadCommandType> nonQueryCommandTypesToRefresh, ProgressTracker progressTracker)
        {
            foreach (ECadCommandType type in GetCommandTypesThatAreCurrentlyAppliedToQueries())
            {
                if (!nonQueryCommandTypesToRefresh.Contains(type))
                    nonQueryCommandTypesToRefresh.Add(type);
            }
            
            progressTracker.Init(2);
            RegenerateScript(ECadCommandType.CreateQuery, ECadCommandType.CreateQuery, progressTracker.CreateSubtracker());
            progressTracker.FinishedItem();

            // Make sure this list is sorted in terms of execution order
            ECadCommandType[] sortedCommandTypes = nonQueryCommandTypesToRefresh.OrderBy(t => CommandExecutionOrder.ToList().IndexOf(t)).ToArray();

            if (sortedCommandTypes.Length != 0)
                RegenerateScript(sortedCommandTypes[0], ECadCommandType.ExecutePlugIns, progressTracker.CreateSubtracker());
            progressTracker.FinishedItem();
        }

        /// <summary>
        /// Returns a closure that undoes on the product what a query action of the given type may
        /// have done, so replay starts from a neutral state. Apart from the ICadDocument cast done
        /// up front for every type, only the Tessellate case does work while the closure is built,
        /// fetching the CAD kernel; the other cases act only when invoked.
        /// </summary>
        private Action GetQueryRevertAction(ECadCommandType actionType, ICadProduct product)
        {
            ICadDocument cadDocument = (ICadDocument)product;
            switch (actionType)
            {
                case ECadCommandType.RestructureProduct:
                    return () =>
                    {
                        foreach (ICadAssembly assembly in product.Assemblies)
                            assembly.CollapseOnExport = false;
                    };
                // Clears the deleted flag on instances, GDT annotations, imported views and
                // supplemental geometry.
                case ECadCommandType.Delete:
                    return () =>
                    {
                        foreach (ICadInstance instance in product.Instances)
                            instance.IsDeleted = false;

                        foreach (ICadGdtAnnotation gdt in product.GdtAnnotations)
                            gdt.IsDeleted = false;

                        foreach (INamedView importedView in product.ImportedViews)
                            importedView.IsDeleted = false;

                        foreach (ICadSupplementalGeometry supplementalGeom in product.SupplementalGeometry)
                            supplementalGeom.IsDeleted = false;
                    };
                case ECadCommandType.Tessellate:
                    ICadKernel kernel = ((ICadToolkit)CoreToolkitFactory.Instance.GetToolkit(EFactoryTypes.CadToolkit)).GetCadKernel();
                    return () =>
                    {
                        foreach (ICadPart part in product.Parts)
                            part.RevertTessellation(kernel, 5, 6);
                    };
                // Builds, for each standard object type, the ids of its writable attributes. Then,
                // on all product entities, documents and document pages, it reverts each such
                // attribute that has a set value and undeletes their attributes.
                case ECadCommandType.ModifyProperties:
                    return () =>
                    {
                        Dictionary<DynamicObjectTypeId, DynamicAttributeId[]> typeToAttributesMap = new Dictionary<DynamicObjectTypeId, DynamicAttributeId[]>(10);
                        foreach (IDynamicObjectType type in StandardDynamicObjectTypes.AllTypes)
                        {
                            DynamicAttributeId[] writeableAttributes =
                                type.Attributes.Where(a => !a.IsReadOnly).Select(a => a.Id).ToArray();
                            typeToAttributesMap.Add(type.Id, writeableAttributes);
                        }

                        foreach (ICadEntity entity in product.AllEntities.Concat(cadDocument.Documents).Concat(cadDocument.DocumentPages))
                        {
                            foreach (DynamicAttributeId attributeId in typeToAttributesMap[entity.ObjectType.Id])
                            {
                                if (entity.HasValueBeenSet(attributeId))
                                {
                                    // If there's a problem reverting just skip it and continue reverting the others
                                    try
                                    {
                                        entity.RevertAttributeValue(attributeId);
                                    }
                                    catch (DynamicAttributeNotFoundException)
                                    {
                                    }
                                }
                            }
                            entity.UndeleteAllAttributes();
                        }
                    };
                case ECadCommandType.InspectionPlanning:
                    return () =>
                    {
                        if (product.InspectionPlanning == null)
                            return;

                        // The dictionary keys act as the set of views that any inspection record
                        // is associated with.
                        Dictionary<INamedView, bool> changedViews = new Dictionary<INamedView, bool>();
                        foreach (EvaluatedInspectionPlanningRecord record in product.InspectionPlanning.InspectionPlan)
                        {
                            INamedView view = record.AssociatedView;
                            if (view != null)
                                changedViews[view] = true;
                        }

                        // Remove hidden gdts from hidden lists - this step is made necessary because we
                        // clear the previous inspection plan
                        foreach (INamedView view in changedViews.Keys)
                        {
                            // ToArray takes a snapshot because RemoveEntityToHideOrShow changes
                            // the collection being iterated.
                            foreach (GdtOccurrenceFingerprint hiddenEntity in view.EntitiesToHideOrShow.OfType<GdtOccurrenceFingerprint>().ToArray())
                            {
                                ICadGdtOccurrence occurrence = product.FindHideableEntityByFingerprint(hiddenEntity) as ICadGdtOccurrence;

                                // This is a bit over-aggressive - in a perfect world, we'd only remove hidden gdts that actually become visible - 
                                // but this is probably not a feature consumers would understand, wild-card this should work for this purpose
                                if (occurrence != null && occurrence.IsBalloon)
                                    view.RemoveEntityToHideOrShow(hiddenEntity);
                            }
                        }
                        
                        // Replaces the plan with an empty one before any balloon is removed, as
                        // the comment below requires.
                        product.InspectionPlanning = new InspectionPlanningInfo(new EvaluatedInspectionPlanningRecord[0]);

                        // The balloon annotations are snapshotted before each is removed from its
                        // owner, and the occurrence tree is rebuilt once afterwards.
                        ICadGdtAnnotation[] oldBalloons = (from g in product.GdtAnnotations
                                                           where g.IsBalloon == true
                                                           select g).ToArray();

                        // Do this after we set the inspection planning to an empty set
                        if (oldBalloons.Length != 0)
                        {
                            foreach (ICadGdtAnnotation balloon in oldBalloons)
                                balloon.OwnerComponent.RemoveGdt(balloon);

                            product.RebuildOccurrenceTree();
                        }
                    };
                // Undeletes every document page. SelectedDocumentsChanged is sent when at least
                // one page exists, whatever its earlier deleted state.
                case ECadCommandType.RenameProduct:
                    return () =>
                    {
                        bool changed = false;
                        foreach (ICadDocDocumentPage dp in cadDocument.DocumentPages)
                        {
                            dp.IsDeleted = false;
                            changed = true;
                        }
                        if (changed)
                            cadDocument.SendBrokeredEvent(BrokeredEventType.SelectedDocumentsChanged, null);
                    };
                default:
                    throw new ArgumentOutOfRangeException("actionType");
            }
        }

        #region ICadScriptDocument Members
        /// <summary>
        /// Before the commands run, attribute values tagged with each argument's action id are
        /// cleared, so values left by an earlier run of those arguments are gone before they run
        /// again. After the base run, RecipeRegenerated carries the types of the commands in this
        /// document; for a temporary replay document, those are just the replayed types.
        /// </summary>
        public override IScriptOutputArgs ExecuteScript(ProgressTracker progressTracker)
        {
            foreach (ScriptCommandContainer container in CommandList)
            {
                ICommand command = container.Command;
                // Clear out attributes
                if (command.CommandArgsList != null)
                {
                    foreach (ICommandArgs argsItem in command.CommandArgsList)
                    {
                        StandardDynamicObjectTypes.ClearAttributesWithActionId(argsItem.ActionId);
                    }
                }
            }
            
            IScriptOutputArgs outputArgs = base.ExecuteScript(progressTracker);

            SendBrokeredEvent(BrokeredEventType.RecipeRegenerated, CommandList.Select(c => CadCommandNames.GetCommandEnumFromStringName(c.Command.CommandName)));

            return outputArgs;
        }

        /// <summary>
        /// Returns the argument only when exactly one Delete argument matches the entity; none or
        /// several give null.
        /// </summary>
        public IDeleteCmdArgs GetDeleteCommandArgsForEntity(ICadEntity entity, ICadProduct cadProduct)
        {
            // if this is not found, its because the part doesn't have any optimization arguments for it - no problem
            IDeleteCmdArgs deleteCmdArgs = null;

            IList<IFingerprintBasedArgs> entityArgs = GetCommandArgsForCommandTypeAndEntity(ECadCommandType.Delete, entity, cadProduct);
            if (entityArgs != null && entityArgs.Count == 1)
                deleteCmdArgs = entityArgs[0] as IDeleteCmdArgs;
            
            return deleteCmdArgs;
        }

        /// <summary>
        /// Same single-match rule for any command name. The match is cast to TArg, which throws if
        /// it is of another type.
        /// </summary>
        public TArg GetCommandArgsForComponent<TArg>(string commandName, ICadDagComponent component, ICadProduct cadProduct) where TArg : ICadCommandArgs
        {
            TArg foundArgs = default(TArg);
            IList<IFingerprintBasedArgs> entityArgs = GetCommandArgsForCommandTypeAndEntity(CadCommandNames.GetCommandEnumFromStringName(commandName), component, cadProduct);
            if (entityArgs != null && entityArgs.Count == 1)
            {
                foundArgs = (TArg) entityArgs[0];
            }
            return foundArgs;
        }

        public ITessellateCmdArgs GetTessellationCommandArgs(ICadProduct cadProduct, ICadDagComponent component)
        {
            return GetCommandArgsForComponent<ITessellateCmdArgs>("TessellateCmd", component, cadProduct);
        }

        /// <summary>
        /// A null entity means the root assembly. The mode stays DeleteNone unless exactly one
        /// Delete argument targets it.
        /// </summary>
        public void GetDeleteValuesFromCommandArgs(ICadProduct cadProduct, ICadEntity entity, out EPartDeletionMode mode)
        {
            mode = EPartDeletionMode.DeleteNone;
            ICadEntity target = entity == null ? cadProduct.RootAssembly : entity;
            IDeleteCmdArgs d = GetDeleteCommandArgsForEntity(target, cadProduct);

            if (d != null)
                mode = d.DeleteAction;
        }

        /// <summary>
        /// Groups warning-level problems by the command that reported them and lets each command
        /// repair its whole list in one call. Other classifications, and problems whose command is
        /// not found, are ignored.
        /// </summary>
        public void RepairWarningsInScript(IScriptOutputArgs replayStatus, ICadDocument cadDocument)
        {
            // nothing to do if the script was a success
            if (replayStatus.Success && replayStatus.Errors.Count == 0)
                return;

            ListMap<ICadCommand, CommandArgumentProblems> brokenArgs = new ListMap<ICadCommand, CommandArgumentProblems>(100);
            foreach (ICommandOutputArgs commandOutputArgse in replayStatus.Errors)
            {
                foreach (CommandArgumentProblems argumentProblem in commandOutputArgse.ProblemArguments)
                {
                    if (argumentProblem.ErrorCode == ECommandErrorClassification.Warning)
                    {
                        ICadCommand command = (ICadCommand) FindFirstCommandWithName(argumentProblem.CommandName);
                        if (command != null)
                            brokenArgs.Add(command, argumentProblem);
                    }
                }
            }

            foreach (KeyValuePair<ICadCommand, List<CommandArgumentProblems>> pair in brokenArgs)
            {
                pair.Key.RepairWarnings(pair.Value, cadDocument, this);
            }
        }

        /// <summary>
        /// Removes arguments whose problems match the classification and reports what kind was
        /// removed. The result starts as None. A non-ProcessPlanning argument sets OtherCommands
        /// unless InspectionCommands is already set; a ProcessPlanning argument turns OtherCommands
        /// into InspectionCommands and is not removed. For example, a Delete argument followed by a
        /// ProcessPlanning argument gives InspectionCommands, while a ProcessPlanning argument
        /// alone leaves None.
        /// </summary>
        public ECommandsDiscarded DiscardErrorClassificationFromScript(IScriptOutputArgs errors, ECommandErrorClassification classification)
        {
            ECommandsDiscarded result = ECommandsDiscarded.None;

            // nothing to do if the script was a success
            if (errors.Success && errors.Errors.Count == 0)
                return result;

            foreach (ICommandOutputArgs outputArgs in errors.Errors)
            {
                ICommand offendingCommand = null;
                List<ICommandArgs> badArgsList = new List<ICommandArgs>();

                foreach (CommandArgumentProblems argumentProblem in outputArgs.ProblemArguments)
                {
                    if (argumentProblem.ErrorCode == classification)
                    {
                        offendingCommand = FindFirstCommandWithName(argumentProblem.CommandName);
                        if (offendingCommand != null)
                        {
                            ICommandArgs arg = offendingCommand.GetCommandArgByActionId(argumentProblem.ArgumentId);
                            if (arg != null)
                                badArgsList.Add(arg);
                        }
                    }
                }

                if (offendingCommand != null && badArgsList.Count > 0)
                {
                    foreach (ICadCommandArgs arg in badArgsList)
                    {
                        if (arg.CadCommandType == ECadCommandType.ProcessPlanning)
                        {
                            if (result == ECommandsDiscarded.OtherCommands)
                                result = ECommandsDiscarded.InspectionCommands;
                        }
                        else
                        {
                            if (result != ECommandsDiscarded.InspectionCommands)
                                result = ECommandsDiscarded.OtherCommands;

                            offendingCommand.RemoveCommandArgs(arg);
                        }
                    }
                    // A command left with no arguments is removed from the recipe entirely,
                    // matching RemoveCommandArg.
                    if (offendingCommand.CommandArgumentCount == 0)
                    {
                        RemoveAllCommandsWithName(offendingCommand.CommandName);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Read-only list, empty when the command is absent or not fingerprint based; matching is
        /// left to the command's GetCommandArgsForEntity.
        /// </summary>
        public IList<IFingerprintBasedArgs> GetCommandArgsForCommandTypeAndEntity(ECadCommandType commandType, ICadEntity entity, ICadProduct product)
        {
            List<IFingerprintBasedArgs> commandList = new List<IFingerprintBasedArgs>();

            ICadFingerprintBasedCmd cmd = FindFirstCommandWithName(CadCommandNames.GetCommandNameFromEnum(commandType)) as ICadFingerprintBasedCmd;
            if (cmd != null)
                commandList.AddRange(cmd.GetCommandArgsForEntity(entity, product));

            return commandList.AsReadOnly();
        }

        /// <summary>
        /// Same as GetCommandArgsForCommandTypeAndEntity, but across every fingerprint-based
        /// command in the recipe.
        /// </summary>
        public IList<IFingerprintBasedArgs> GetCommandArgsForEntity(ICadEntity entity, ICadProduct product)
        {
            // Return value
            List<IFingerprintBasedArgs> commandList = new List<IFingerprintBasedArgs>();

            // See if the user has an entry for this node
            foreach (ICommand command in GetAllCommands())
            {
                ICadFingerprintBasedCmd cmd = command as ICadFingerprintBasedCmd;
                if (cmd != null)
                    commandList.AddRange(cmd.GetCommandArgsForEntity(entity, product));
            }

            return commandList.AsReadOnly();
        }

        /// <summary>
        /// True when any RestructureProduct argument for the entity has the given action.
        /// </summary>
        public bool EntityHasRestructureArg(ICadEntity entity, ERestructureAction restructureAction, ICadProduct product)
        {
            return
                GetCommandArgsForCommandTypeAndEntity(ECadCommandType.RestructureProduct, entity, product).Cast<IRestructureProductCmdArgs>().Any(
                    args => args != null && args.RestuctureAction == restructureAction);
        }

        /// <summary>
        /// Throws CommandNotFoundInScriptException when no command of the argument's name exists.
        /// Restructure arguments are matched with FindMatchingAutomationEntry, so an equivalent
        /// entry can be passed in place of the stored one; other arguments are removed as given.
        /// Returns what was removed, or null, and drops the command once it is empty.
        /// </summary>
        public ICommandArgs RemoveCommandArg(ICommandArgs arg)
        {
            ICadCommand cmd = FindFirstCommandWithName(arg.CommandName) as ICadCommand;
            if (cmd == null)
                throw new CommandNotFoundInScriptException(String.Format(CultureInfo.CurrentCulture, "Command does not exist in Recipe: {0}", arg.CommandName));

            ICommandArgs argToRemove;

            if (arg is IRestructureProductCmdArgs)
                argToRemove = cmd.FindMatchingAutomationEntry(arg);
            else
                argToRemove = arg;

            if (argToRemove != null)
            {
                cmd.RemoveCommandArgs(argToRemove);

                if (cmd.CommandArgumentCount == 0)
                {
                    RemoveAllCommandsWithName(cmd.CommandName);
                }    
            }

            return argToRemove;
        }

        /// <summary>
        /// Creates the command if needed, adds the argument through AppendAction and raises
        /// CommandAdded with the command's type.
        /// </summary>
        public void AddCommandArg(ICommandArgs cmdArgument)
        {
            ICadCommand command = AddCommandForArgsIfNeeded(cmdArgument);
            command.AppendAction(cmdArgument);

            SendBrokeredEvent(BrokeredEventType.CommandAdded, new[] { CadCommandNames.GetCommandEnumFromStringName(command.CommandName) });
        }

        /// <summary>
        /// Adds through AddCommandArgsToList instead of AppendAction and raises no CommandAdded
        /// event.
        /// </summary>
        public void AddCommandArgWithoutCheckingForMatchingCommandArg(ICommandArgs cmdArgument)
        {
            ICadCommand command = AddCommandForArgsIfNeeded(cmdArgument);

            command.AddCommandArgsToList(cmdArgument);
        }

        /// <summary>
        /// A missing command is created from the argument's command name and placed by the
        /// order-aware AddCommand.
        /// </summary>
        private ICadCommand AddCommandForArgsIfNeeded(ICommandArgs cmdArgument)
        {
            ICadCommand command = FindFirstCommandWithName(cmdArgument.CommandName) as ICadCommand;
            if (command == null)
            {
                command = NewCommand(CadCommandNames.GetCommandEnumFromStringName(cmdArgument.CommandName));
                AddCommand(command);
            }

            return command;
        }
        
        /// <summary>
        /// This method will add a new command to the multi-command list
        /// </summary>
        private void AddCommand(ICadCommand command)
        {
            // Order-dependent commands are inserted before the first existing order-dependent
            // command that comes later in CommandExecutionOrder; everything else is appended
            // through the base AddCommand. For example, with [AddAttributes, Delete] in the list,
            // a new View command (index 7) lands before Delete (index 11).
            if (command != null)
            {
                // First, see if the command list is order dependent
                bool found = false;
                int position = -1;

                if (command.IsOrderDependent)
                {
                    // already existing item is downstream of new command, and must be inserted
                    int targetExecuteOrder = FindCommandIndex(command);
                    if (!IsEmpty)
                    {
                        foreach (ICommand orderDependentCommand in from c in GetAllCommands()
                                                                   where (c.IsOrderDependent)
                                                                   select c)
                        {
                            ICadCommand c = orderDependentCommand as ICadCommand;
                            if (c == null)
                                continue;

                            int currentExecuteOrder = FindCommandIndex(c);
                            if (targetExecuteOrder < currentExecuteOrder)
                            {
                                // The position is taken from the full command list, so commands
                                // that are not order dependent and sit in between are counted.
                                position = GetAllCommands().IndexOf(c);
                                found = true;
                                break;
                            }
                        }
                    }
                }

                if (found)
                    Insert(position, command);
                else
                    AddCommand(command, null);
            }
        }

        /// <summary>
        /// Position of the command's type in CommandExecutionOrder; a type missing from the array,
        /// such as None, throws.
        /// </summary>
        private static int FindCommandIndex(ICadCommand command)
        {
            int index = 0;
            foreach (ECadCommandType pred in CommandExecutionOrder)
            {
                if (pred == command.CadCommandType)
                    return index;
                index++;
            }
            throw new Exception("Command is not of ECadCommandType");
        }

        /// <summary>
        /// TakeWhile counts the entries before the given type, which is its index; for
        /// InspectionPlanning, index 10, that yields Delete. A type missing from the array counts
        /// the whole length and returns None, as does the last type.
        /// </summary>
        public ECadCommandType GetNextCommandInOrder(ECadCommandType commandType)
        {
            if (commandType == ECadCommandType.None)
                throw new Exception("Next command does not exist");

            int index = CommandExecutionOrder.TakeWhile(cmdType => cmdType != commandType).Count();
            if (index + 1 >= CommandExecutionOrder.Length)
                return ECadCommandType.None;

            return CommandExecutionOrder[index + 1];
        }

        /// <summary>
        /// Both fixups hand a closure to each CAD command in list order; commands that are not
        /// ICadCommand are skipped.
        /// </summary>
        public void FixFingerprintEntityIds(ICadProduct cadProduct)
        {
            DoFingerprintFixup(cadCommand => cadCommand.FixFingerprintEntityIds(cadProduct));
        }

        public void AddMissingFingerprintInformation(ICadProduct cadProduct)
        {
            DoFingerprintFixup(cadCommand => cadCommand.AddMissingFingerprintInformation(cadProduct));
        }

        private void DoFingerprintFixup(FingerprintDelegate closure)
        {
            foreach (ScriptCommandContainer container in CommandList)
            {
                ICadCommand args = container.Command as ICadCommand;
                if (args != null)
                    closure(args);
            }
        }
        #endregion
        
        private delegate void FingerprintDelegate(ICadCommand cadCommand);

        /// <summary>
        /// Returns null when the recipe has no AddAttributesCmd; otherwise the command does the
        /// lookup.
        /// </summary>
        public IAddAttributesCmdArgs GetAttributeDataConnector(AttributeDataConnectorId dataConnectorId, int actionId)
        {
            IAddAttributesCmd command = FindFirstCommandWithName("AddAttributesCmd") as IAddAttributesCmd;
            if (command != null)
                return command.GetAttributeDataConnector(dataConnectorId, actionId);

            return null;
        }

        public IAddAttributesCmdArgs GetFirstAttributeDataConnectorWithId(AttributeDataConnectorId dataConnectorId)
        {
            IAddAttributesCmd command = FindFirstCommandWithName("AddAttributesCmd") as IAddAttributesCmd;
            if (command != null)
                return command.GetFirstAttributeDataConnectorWithId(dataConnectorId);

            return null;
        }

        #region ICadScriptDocument Views members
        /// <summary>
        /// Read-only snapshot of the views held by ViewCmd arguments, in argument order; empty
        /// without a ViewCmd.
        /// </summary>
        public IList<INamedView> Views
        {
            get
            {
                return (from IViewCmdArgs arg in GetViewCommandArgs() select arg.View).ToList().AsReadOnly();
            }
        }

        public IList<IAnimationSequence> Animations
        {
            get { return (from IAnimationCmdArgs arg in GetAnimationCommandArgs() select arg.Sequence).ToList().AsReadOnly(); }
        }

        /// <summary>
        /// First view whose name is exactly equal, or null.
        /// </summary>
        public INamedView GetViewByName(string viewName)
        {
            IViewCmdArgs args = GetViewCommandArgByViewName(viewName);
            if (args != null)
                return args.View;
            return null;
        }

        /// <summary>
        /// Both ids must exist, since their action ids are read unchecked; only the View command is
        /// replayed afterwards.
        /// </summary>
        public void ReorderViews(ViewId source, ViewId target)
        {
            IViewCmdArgs sourceView = GetViewCommandArgByViewId(source);
            IViewCmdArgs targetView = GetViewCommandArgByViewId(target);

            FindFirstCommandWithName("ViewCmd").ReorderCommandArgs(sourceView.ActionId, targetView.ActionId);

            RegenerateScript(ECadCommandType.View, ECadCommandType.View, new ProgressTracker());
        }

        public INamedView GetViewById(ViewId viewId)
        {
            IViewCmdArgs args = GetViewCommandArgByViewId(viewId);
            if (args != null)
                return args.View;
            return null;
        }

        private IViewCmdArgs GetViewCommandArgByViewName(string viewName)
        {

            return GetViewCommandArgs().Cast<IViewCmdArgs>().FirstOrDefault(args => args.View.Name == viewName);
        }

        private IViewCmdArgs GetViewCommandArgByViewId(ViewId viewId)
        {

            return GetViewCommandArgs().Cast<IViewCmdArgs>().FirstOrDefault(args => args.View.ViewId == viewId);
        }

        /// <summary>
        /// Rejects a name already used by a view. Progress has one step for the View replay, plus
        /// one when inspection planning exists or a query carries an inspection action. When
        /// inspection arguments exist, only they are replayed and queries are not refreshed, even
        /// if some query also has an inspection action.
        /// </summary>
        public void AddView(INamedView view, ICadProduct product, ProgressTracker progressTracker)
        {
            if (GetViewByName(view.Name) != null)
                throw new InvalidOperationException("Cannot add a view with the same name as an existing view.");

            IViewCmdArgs args = (IViewCmdArgs) ((ICommandSetProvider) CoreToolkitFactory.Instance).GetCommandSet("Selmevex Cad").GetNewCommandArgsInstance("ViewCmd");
            args.View = view;

            IInspectionPlanningCmdArgs inspectionArgs = GetInspectionPlanningCmdArgs(false);

            bool affectsQueries = Queries.Any(q => q.HasAction(ECadCommandType.InspectionPlanning));
            bool affectsInspection = inspectionArgs != null;
            int numStepsInProgressTracker = 1;
            if (affectsQueries || affectsInspection)
                ++numStepsInProgressTracker;

            progressTracker.Init(numStepsInProgressTracker);

            AddCommandArg(args);
            RegenerateScript(ECadCommandType.View, ECadCommandType.View, progressTracker.CreateSubtracker());
            progressTracker.FinishedItem();

            if (affectsInspection)
            {
                ForceInspectionPlanningRefresh();
                RegenerateSingleArg(inspectionArgs.ActionId, progressTracker.CreateSubtracker());
                progressTracker.FinishedItem();
            }
            else if (affectsQueries)
            {
                RefreshQueries(product, progressTracker.CreateSubtracker());
                progressTracker.FinishedItem();
            }
        }

        /// <summary>
        /// Returns false, changing nothing, when no view has the id. Progress counts the View
        /// replay, one more step when a query carries a restructure action, and one more for the
        /// inspection or query refresh. With both a restructure and an inspection query action but
        /// no inspection arguments, RefreshQueries runs twice.
        /// </summary>
        public bool RemoveView(ViewId viewId, ICadProduct product, ProgressTracker progressTracker)
        {
            IViewCmdArgs args = GetViewCommandArgByViewId(viewId);
            if (args == null)
                return false;

            // Make sure this occurs, to be sure the default view is added, so that this doesn't regenerate
            // incorrectly
            product.ClearUserDefinedViews();
            RemoveCommandArg(args);

            IInspectionPlanningCmdArgs inspectionArgs = GetInspectionPlanningCmdArgs(false);

            bool affectsQueries = Queries.Any(q => q.HasAction(ECadCommandType.InspectionPlanning));
            bool affectsGeometryFiltering = Queries.Any(q => q.HasAction(ECadCommandType.RestructureProduct));
            bool affectsInspection = inspectionArgs != null;
            
            int numStepsInProgressTracker = 1;
            if (affectsGeometryFiltering) ++numStepsInProgressTracker;
            if (affectsQueries || affectsInspection) ++numStepsInProgressTracker;
            progressTracker.Init(numStepsInProgressTracker);

            RegenerateScript(ECadCommandType.View, ECadCommandType.View, progressTracker.CreateSubtracker());
            progressTracker.FinishedItem();

            if (affectsGeometryFiltering)
            {
                RefreshQueries(product, progressTracker.CreateSubtracker());
                progressTracker.FinishedItem();
            }

            if (affectsInspection)
            {
                ForceInspectionPlanningRefresh();
                RegenerateSingleArg(inspectionArgs.ActionId, progressTracker.CreateSubtracker());
                progressTracker.FinishedItem();
            }
            else if (affectsQueries)
            {
                RefreshQueries(product, progressTracker.CreateSubtracker());
                progressTracker.FinishedItem();
            }

            return true;
        }

        /// <summary>
        /// Returns the ViewCmd arguments, or an empty list when there is no ViewCmd.
        /// </summary>
        private IEnumerable<ICommandArgs> GetViewCommandArgs()
        {
            ICommand viewCommand = FindFirstCommandWithName("ViewCmd");

            if (viewCommand != null)
                return viewCommand.CommandArgsList;
            return new List<ICommandArgs>(0);
        }
        #endregion

        #region ICadScriptDocument Animation members

        /// <summary>
        /// Adds the sequence as a new AnimationCmd argument and replays only the Animation command.
        /// </summary>
        public void AddAnimationSequence(IAnimationSequence animationSequence, ICadProduct product)
        {
            IAnimationCmdArgs args = (IAnimationCmdArgs)((ICommandSetProvider)CoreToolkitFactory.Instance).GetCommandSet("Selmevex Cad").GetNewCommandArgsInstance("AnimationCmd");
            args.Sequence = animationSequence;

            AddCommandArg(args);
            RegenerateScript(ECadCommandType.Animation, ECadCommandType.Animation, new ProgressTracker());
        }

        /// <summary>
        /// Returns false, changing nothing, for an unknown id. Otherwise the product's animation is
        /// removed first, then the argument, and only Animation is replayed. Queries are refreshed
        /// when any carries a restructure action, and AnimationRemoved is sent.
        /// </summary>
        public bool RemoveAnimationSequence(AnimationSequenceId sequenceId, ICadProduct product)
        {
            IAnimationCmdArgs args = GetAnimationCommandArgBySequenceId(sequenceId);
            if (args == null)
                return false;
            product.RemoveAnimation(sequenceId);
            RemoveCommandArg(args);
            RegenerateScript(ECadCommandType.Animation, ECadCommandType.Animation, new ProgressTracker());
            if (Queries.Any(q => q.HasAction(ECadCommandType.RestructureProduct)))
            {
                RefreshQueries(product, new ProgressTracker());
            }

            SendBrokeredEvent(BrokeredEventType.AnimationRemoved, null);

            return true;
        }

        /// <summary>
        /// A null EventBroker makes this a no-op.
        /// </summary>
        private void SendBrokeredEvent(BrokeredEventType eventType, IEnumerable data)
        {
            EventBroker?.ReceiveEvent(eventType, data);
        }

        public IAnimationSequence GetAnimationById(AnimationSequenceId sequenceId)
        {
            IAnimationCmdArgs args = GetAnimationCommandArgBySequenceId(sequenceId);
            if (args == null)
                return null;
            return args.Sequence;
        }

        /// <summary>
        /// The sequence must already exist in the recipe. The product's animation is replaced with
        /// the result of DeepCopy. Queries are refreshed and AnimationChanged is sent only when the
        /// frame count drops, for example from 5 to 3, not from 5 to 6.
        /// </summary>
        public void UpdateAnimationSequence(IAnimationSequence animationSequence, ICadDocument cadDocument)
        {
            IAnimationCmdArgs args = GetAnimationCommandArgBySequenceId(animationSequence.Id);

            args.Sequence = animationSequence;

            // Replace the entry in the current product, to reflect the updated values
            ICadProduct product = cadDocument.GetProduct();
            int originalFrameCount = product.GetAnimationFrameCount(animationSequence.Id);
            int updatedFrameCount = animationSequence.Frames.Count;
            product.ReplaceAnimation(args.Sequence.DeepCopy(cadDocument));

            if (updatedFrameCount < originalFrameCount)
            {
                if (Queries.Any(q => q.HasAction(ECadCommandType.RestructureProduct)))
                {
                    RefreshQueries(product, new ProgressTracker());
                }

                SendBrokeredEvent(BrokeredEventType.AnimationChanged, null);
            }
        }

        /// <summary>
        /// Returns null when the sequence is unknown or has no Sequence; otherwise the sequence
        /// finds the frame by its contained view id.
        /// </summary>
        public IAnimationFrame GetAnimationFrameById(AnimationSequenceId animationSequenceId, ViewId animationFrameContainedViewId)
        {
            IAnimationCmdArgs args = GetAnimationCommandArgBySequenceId(animationSequenceId);
            if (args == null || args.Sequence == null)
                return null;

            return args.Sequence.GetFrame(animationFrameContainedViewId);
        }

        /// <summary>
        /// Searches every animation in argument order and returns the first frame found for the
        /// view id.
        /// </summary>
        public IAnimationFrame GetAnimationFrameById(ViewId animationFrameContainedViewId)
        {
            return GetAnimationCommandArgs().Cast<IAnimationCmdArgs>().Select(a => a.Sequence).Select(a => a.GetFrame(animationFrameContainedViewId)).FirstOrDefault(step => step != null);
        }

        /// <summary>
        /// Returns the first sequence that has a frame for the view id, or null.
        /// </summary>
        public IAnimationSequence GetAnimationByStepId(ViewId animationFrameContainedViewId)
        {
            return GetAnimationCommandArgs().Cast<IAnimationCmdArgs>().Select(a => new { a.Sequence, step = a.Sequence.GetFrame(animationFrameContainedViewId) }).Where(a => a.step != null).Select(a => a.Sequence).FirstOrDefault();
        }

        /// <summary>
        /// Returns the first AnimationCmd argument whose sequence id matches, or null.
        /// </summary>
        private IAnimationCmdArgs GetAnimationCommandArgBySequenceId(AnimationSequenceId sequenceId)
        {

            return GetAnimationCommandArgs().FirstOrDefault(args => args.Sequence.Id == sequenceId);
        }

        private IEnumerable<IAnimationCmdArgs> GetAnimationCommandArgs()
        {
            ICommand animationCmd = FindFirstCommandWithName("AnimationCmd");

            if (animationCmd != null)
                return animationCmd.CommandArgsList.Cast<IAnimationCmdArgs>();
            return new List<IAnimationCmdArgs>(0);
        }
        #endregion

        /// <summary>
        /// Runs after a copy; minimal reads skip both upgrades.
        /// </summary>
        protected override void PostCopyFrom(bool onlyReadImportAndExport)
        {
            if (onlyReadImportAndExport)
                return;

            AddMissingStandardAttributes();
            ConvertOldDeleteBySizeActionsToQueries();
        }

        /// <summary>
        /// Turns each DeleteCmd argument that deletes by size into a query named "Small Parts" or
        /// "Large Parts" whose action deletes the matched entity. The query has two AND tokens:
        /// component geometry size below or above the old threshold, and occurrence type equal to
        /// the part text. The arguments are snapshotted with ToArray because RemoveCommandArg
        /// changes the list, and the DeleteCmd disappears once its last argument is gone.
        /// </summary>
        private void ConvertOldDeleteBySizeActionsToQueries()
        {
            ICadCommand deleteCommand = (ICadCommand)FindFirstCommandWithName("DeleteCmd");
            if (deleteCommand == null)
                return;

            ICommandSet commandSet = GetCadCommandSet();

            IDeleteCmdArgs[] sizeBasedArgs = deleteCommand.CommandArgsList.Cast<IDeleteCmdArgs>()
                .Where(arg => arg.DeleteAction == EPartDeletionMode.DeleteLargeParts || arg.DeleteAction == EPartDeletionMode.DeleteSmallParts)
                .ToArray();

            foreach (IDeleteCmdArgs oldArgs in sizeBasedArgs)
            {
                IDeleteCmdArgs deleteArgs = (IDeleteCmdArgs)commandSet.GetNewCommandArgsInstance("DeleteCmd");
                deleteArgs.DeleteAction = EPartDeletionMode.DeleteEntity;

                IQueryCmdArgs queryArgs = (IQueryCmdArgs)commandSet.GetNewCommandArgsInstance("QueryCmd");
                bool deletesSmallParts = oldArgs.DeleteAction == EPartDeletionMode.DeleteSmallParts;
                // The threshold is written as text in the current culture.
                string sizeText = oldArgs.SizeThreshold.ToString(CultureInfo.CurrentCulture);

                // The old size based deletion becomes a query on the geometry size of parts
                QueryExpression query = new QueryExpression();
                query.AddGroup();
                query.AddToken(new QueryToken
                {
                    Lbaid = new LateBindingAttributeId(StandardAttributeIds.GeometrySize),
                    ObjectTypeId = StandardDynamicObjectTypes.ComponentType.Id,
                    Operator = deletesSmallParts ? QueryOperator.LessThan : QueryOperator.GreaterThan,
                    Relationship = QueryRelationship.And,
                    SearchText = sizeText
                });
                query.AddToken(new QueryToken
                {
                    Lbaid = new LateBindingAttributeId(StandardAttributeIds.TypeOfEntity),
                    ObjectTypeId = StandardDynamicObjectTypes.OccurrenceType.Id,
                    Operator = QueryOperator.Equals,
                    Relationship = QueryRelationship.And,
                    SearchText = EntityTypeHelpers.GetOccurrenceText(EntityType.Part)
                });

                queryArgs.Name = String.Format("{0} Parts", deletesSmallParts ? "Small" : "Large");
                queryArgs.Query = query;
                queryArgs.AddAction(deleteArgs);

                AddCommandArg(queryArgs);
                RemoveCommandArg(oldArgs);
            }
        }

        #region Create names
        /// <summary>
        /// Maps each frame's contained view name to how many times it occurs beyond the first;
        /// names A, A, B give A→1 and B→0. Null frames are skipped, and callers use only the keys.
        /// </summary>
        private Dictionary<string, int> AnimationFrameNames
        {
            get
            {
                Dictionary<string, int> stepNames = new Dictionary<string, int>();

                ICommand animationCommand = FindFirstCommandWithName("AnimationCmd");

                if (null == animationCommand)
                    return stepNames;

                foreach (IAnimationCmdArgs animation in animationCommand.CommandArgsList)
                {
                    foreach (IAnimationFrame step in animation.Sequence.Frames)
                    {
                        if (null == step)
                            continue;

                        if (stepNames.ContainsKey(step.ContainedViewName))
                        {
                            stepNames[step.ContainedViewName] = stepNames[step.ContainedViewName] + 1;
                        }
                        else
                        {
                            stepNames.Add(step.ContainedViewName, 0);
                        }
                    }
                }

                return stepNames;
            }
        }

        /// <summary>
        /// Next free frame name, built by NameHelpers from the existing names and
        /// DefaultStepNameBase.
        /// </summary>
        public string GenerateNextAnimationFrameName()
        {
            return NameHelpers.GenerateNextName(AnimationFrameNames.Keys, DefaultStepNameBase, true, ' ');
        }

        /// <summary>
        /// Next free query name, built from the current query names and DefaultQueryNameBase.
        /// </summary>
        public string GenerateNextQueryName()
        {
            return NameHelpers.GenerateNextName(Queries.Select(q=>q.Name), DefaultQueryNameBase, true, ' ');
        }

        /// <summary>
        /// Finds the annotation argument by the GDT node's action id; returns null when the command
        /// or the argument is missing.
        /// </summary>
        public IAnnotation3d FindAnnotation3DFromGdtNode(ICadGdtOccurrence gdtNode)
        {
            IAddAnnotationsCmd command = (IAddAnnotationsCmd)FindFirstCommandWithName("AddAnnotationsCmd");
            if (command != null)
            {
                IAddAnnotationsCmdArgs cmdArg = (IAddAnnotationsCmdArgs)command.GetCommandArgByActionId(gdtNode.ActionId);
                if (cmdArg != null)
                {
                    return cmdArg.Annotation3D;
                }
            }

            return null;
        }

        /// <summary>
        /// Strips any trailing copy suffix, then tries " Copy", " Copy 1", " Copy 2" and so on
        /// until the name is unused. If "Step" and "Step Copy" both exist, "Step" becomes "Step
        /// Copy" and then "Step Copy 1". Starting from "Step Copy", the suffix is stripped, "Step
        /// Copy" is found taken, and the loop moves on to "Step Copy 1".
        /// </summary>
        public string GenerateDuplicateAnimationFrameName(string originalFrameName)
        {
            Dictionary<string, int> animationFrameNames = AnimationFrameNames;

            string candidateName = originalFrameName;
            int nameAddition = 0;
            Regex copyMatcher = new Regex(@"(\sCopy)\Z|(\sCopy) [0-9]+\Z", RegexOptions.Compiled | RegexOptions.CultureInvariant);

            while (animationFrameNames.ContainsKey(candidateName))
            {
                Match copyMatch = copyMatcher.Match(candidateName);
                // A failed match reports index 0, so the guard leaves names without a suffix
                // unchanged.
                if (copyMatch.Index > 0)
                    candidateName = candidateName.Substring(0, copyMatch.Index);

                if (nameAddition == 0)
                    candidateName = String.Format(CultureInfo.InvariantCulture, "{0} Copy", candidateName);
                else
                    candidateName = String.Format(CultureInfo.InvariantCulture, "{0} Copy {1}", candidateName, nameAddition);

                ++nameAddition;
            }
            return candidateName;
        }
        #endregion

        /// <summary>
        /// Collects attribute usages from each command in list order, resolved with the toolkit's
        /// preprocessor variables, as a read-only list.
        /// </summary>
        public IEnumerable<AttributeUsage> GetAttributeUsages()
        {
            List<AttributeUsage> usages = new List<AttributeUsage>();
            foreach (ScriptCommandContainer container in CommandList)
            {
                usages.AddRange(container.Command.GetAttributeUsages(CoreToolkitFactory.Instance.PreprocessorVariables));
            }
            return usages.AsReadOnly();
        }
        #region IXmlSerializable Members
        /// <summary>
        /// Commands are serialized into a temporary XmlDocument first, so the fingerprint catalog
        /// is filled by the time it is written. The output then holds the namespace declarations,
        /// Version, FingerprintCatalog and the buffered CommandList, in that order. Since ReadXml
        /// handles elements as they arrive, the catalog is loaded before the commands that use it.
        /// </summary>
        public void WriteXml(XmlWriter writer)
        {
            WriteOptimizedFingerprintCatalog catalog = new WriteOptimizedFingerprintCatalog();

            // Make a copy of the xml document so that we can use it to store all the commands 
            // while we encode them (and serialize them) and produce the fingerprint catalog.
            // Then, we know that the catalog is already populated as we serialize everything
            XmlDocument tempXmlDoc = new XmlDocument();
            using (XmlWriter tempWriter = tempXmlDoc.CreateNavigator().AppendChild())
            {
                tempWriter.WriteStartDocument();
                tempWriter.WriteStartElement("CommandList");
                
                // The command list is enumerated under sync, the same lock Insert uses.
                lock (sync)
                {
                    foreach (ScriptCommandContainer container in CommandList)
                    {
                        ICommand command = container.Command;
                        tempWriter.WriteStartElement("CoreCommand");
                        command.WriteXml(tempWriter, catalog);
                        tempWriter.WriteEndElement();
                    }
                }
                
                tempWriter.WriteEndElement();
                tempWriter.WriteEndDocument();
            }

            // Set up namespaces for the interop units
	        writer.WriteAttributeString("xmlns", "xsi", null, "http://www.w3.org/2001/XMLSchema-instance");
            writer.WriteAttributeString("xmlns", "xsd", null, "http://www.w3.org/2001/XMLSchema");
            writer.WriteElementString("Version", ApplicationInfo.AppVersionText);
            writer.WriteStartElement("FingerprintCatalog");
            catalog.WriteXml(writer);
            writer.WriteEndElement();
            tempXmlDoc.WriteContentTo(writer);

        }

        /// <summary>
        /// Processes Version, FingerprintCatalog and CommandList elements as they arrive. Minimal
        /// reading is chosen when the reader is an IMinimalXmlReader, and then no catalog is built.
        /// A recipe version newer than the application throws InvalidOperationException, and an
        /// empty version string falls back to a fixed default.
        /// </summary>
        public void ReadXml(XmlReader reader)
        {
            ReadOptimizedFingerprintCatalog catalog = new ReadOptimizedFingerprintCatalog();
            bool minimalRead = reader is IMinimalXmlReader;
            bool positionedOnNext = false;
            // ReadElementContentAsString already moves past the element, so positionedOnNext skips
            // the next Read to avoid losing the following node.
            while (positionedOnNext || reader.Read())
            {
                positionedOnNext = false;
                if (reader.NodeType == XmlNodeType.EndElement)
                    continue;

                string elementName = reader.Name;

                switch (elementName)
                {
                    case "Version":
                        string versionString = reader.ReadElementContentAsString();
                        positionedOnNext = true;

                        if (string.IsNullOrEmpty(versionString))
                        {
                            Console.WriteLine("EMPTY VERSION STRING FOUND IN THE CAX!");
                            versionString = "2.0.0.2073";
                        }

                        OriginalVersion = new Version(versionString);
                        if (OriginalVersion > ApplicationInfo.AppVersion)
                            throw new InvalidOperationException(
                                $"The recipe was created with a newer version of Selmevex Core and cannot be opened correctly with this version. Please use Selmevex Core version {OriginalVersion} or higher to open this recipe. Recipe version:  {OriginalVersion}  Software Version:  {ApplicationInfo.AppVersion}");

                        break;
                    case "FingerprintCatalog":
                    {
                        // If we're doing a fast read (minimal write), don't construct the catalog -
                        // it's too slow, and we don't need the info anyway
                        if (!minimalRead)
                            catalog.ReadXml(reader);
                        break;
                    }
                    case "CommandList":
                        ReadCommandList(reader, catalog, minimalRead);
                        break;

                }
            }

            {
                // Carries a legacy work-instruction table id from the first animation argument
                // that has one over to process planning, without replaying anything.
                var firstArgWithIbn = GetAnimationCommandArgs().Where(arg=>arg.LegacyWorkInstructionTableId!=DynamicAttributeId.InvalidId).FirstOrDefault();
                if (firstArgWithIbn != null)
                    SetProcessPlanTableId(firstArgWithIbn.LegacyWorkInstructionTableId, false);
            }
        }

        /// <summary>
        /// Reads each CoreCommand sibling: resolves its command set, using the CAD set when the
        /// attribute is absent, reads the required CommandName, creates the command, reads it, and
        /// appends it in file order through the base AddCommand. On minimal reads, commands not
        /// marked for minimal reading are skipped. The three listed names are skipped in every
        /// read, and any other unknown name or set throws.
        /// </summary>
        private void ReadCommandList(XmlReader reader, IFingerprintCatalog fingerprintCatalog, bool minimalRead)
        {
            if (!reader.ReadToDescendant("CoreCommand"))
            {
                return;
            }

            int seqCommand = 0;
            do
            {
                // pre 8/26/09, the CommandSetName was not stored in the XML.  Because this was the only robot command set, 
                // we have to have a default when opening old documents
                string commandSetName = "Selmevex Cad";
                if (reader.MoveToAttribute("CommandSetName"))
                    commandSetName = reader.ReadContentAsString();
                ICommandSet commandSet = commandSetProvider.GetCommandSet(commandSetName);

                if (commandSet != null)
                {
                    reader.MoveToElement();

                    string commandName;
                    if (reader.ReadToDescendant("CommandName"))
                        commandName = reader.ReadElementContentAsString();
                    else
                        throw new Exception("Error parsing CAX file: CommandName element not found.");

                    ICommand newUserAction = commandSet.GetNewCommandInstance(commandName);

                    if (newUserAction != null)
                    {
                        // The skip reads up to the command's closing element; continue jumps to
                        // the ReadToNextSibling check of the do-while.
                        if (minimalRead && !newUserAction.IncludeInMinimalRead)
                        {
                            // Skip over the rest of this command
                            while (!(reader.NodeType == XmlNodeType.EndElement && reader.Name == "CoreCommand"))
                            {
                                if (!reader.Read())
                                    break;
                            }
                            continue;
                        }

                        reader.MoveToElement();
                        newUserAction.ReadXml(reader, OriginalVersion, fingerprintCatalog);

                        // This code is so that inspection action args can have a hard-coded .ToString of 500, which is much
                        // faster than using .ToString on all the instance indices (id's) and avoids inconsistencies between 
                        // subsequent opens of the same document
                        seqCommand = seqCommand + 1;
                        // Only commands actually added are counted, so the first becomes "1" and
                        // the second "2", whatever was skipped.
                        newUserAction.InstanceName = seqCommand.ToString(CultureInfo.InvariantCulture);

                        AddCommand(newUserAction, newUserAction.DefaultBindings);
                    }
                    else if (commandName == "FillHolesCmd" || commandName == "RemoveFilletsCmd" || commandName == "SuppressViewCmd")
                    {
                        // For backwards compatibility (before 3.0) we need to skip over these commands
                        while (!(reader.NodeType == XmlNodeType.EndElement && reader.Name == "CoreCommand"))
                        {
                            if (!reader.Read())
                                break;
                        }
                        continue;
                    }
                    else
                    {
                        throw new Exception(String.Format(CultureInfo.CurrentUICulture, "Could not get the '{0}' command from the command set '{1}'.", commandName, commandSetName));
                    }
                }
                else
                {
                    throw new Exception("Could not retrieve the CAD command set from the factory.");
                }
            }
            while (reader.ReadToNextSibling("CoreCommand"));
        }

        #region IXmlSerializable Members
        /// <summary>
        /// No schema is provided.
        /// </summary>
        public XmlSchema GetSchema()
        {
            return null;
        }
        #endregion

        #endregion

        #region ICadScriptDocument Members

        #region Event Handlers
        /// <summary>
        /// The explicit interface event forwards subscriptions to the base DocumentModified event.
        /// </summary>
        event EventHandler<EventArgs> ICadScriptDocument.DocumentModified
        {
            add { base.DocumentModified += value; }
            remove { base.DocumentModified -= value; }
        }
        #endregion

        #endregion
    }
}
