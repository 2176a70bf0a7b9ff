/*
 * Declares what a CAD recipe offers: it holds commands and their arguments, and it can replay
 * parts of them on a model. Commands and arguments enter through NewCommand, InsertAtBeginning and
 * the two AddCommandArg members, and leave through RemoveCommandArg. The regenerate and refresh
 * members return IScriptOutputArgs. That same type is what RepairWarningsInScript and
 * DiscardErrorClassificationFromScript take back in. Many per-entity, query, view and annotation
 * members also take an ICadProduct and a ProgressTracker. Queries are addressed by int ids, views
 * by ViewId, animations by AnimationSequenceId and inspection characteristics by Guid.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Selmevex.Core.Framework.Applications;
using Selmevex.Core.Framework.CommandSets;
using Selmevex.Core.Framework.DynamicObjectModel;
using Selmevex.Core.Framework.Utility;
using Selmevex.Core.Framework.Utility.Math;

namespace Selmevex.Core.Framework.Documents.Script
{
    /// <summary>
    /// A CAD recipe: the commands that import, edit and export a CAD model, with the operations
    /// that edit the recipe and replay the affected part of it on the model.
    /// </summary>
    public interface ICadScriptDocument : IScriptDocument
    {
        /// <summary>
        /// Plain EventArgs: subscribers learn only that the document changed, not what changed.
        /// </summary>
        event EventHandler<EventArgs> DocumentModified;

        /// <summary>
        /// Apart from Stale, this is the only property with a public setter.
        /// </summary>
        IEventBroker EventBroker { get; set; }

        /// <summary>
        /// Set when callers should stop using this document because the recipe may have changed.
        /// </summary>
        bool Stale { get; set; }

        int ImportCount { get; }

        /// <summary>
        /// Imports and Exports share one argument type, IImportExportCmdArgs; the property, not the
        /// type, tells them apart.
        /// </summary>
        IEnumerable<IImportExportCmdArgs> Imports { get; }

        IEnumerable<IImportExportCmdArgs> Exports { get; }

        IEnumerable<IExecutePlugInCmdArgs> PlugInActions { get; }

        IEnumerable<IQueryCmdArgs> Queries { get; }

        /// <summary>
        /// Views and Animations are exposed as mutable lists, while AddView, RemoveView,
        /// AddAnimationSequence and RemoveAnimationSequence also take the product.
        /// </summary>
        IList<INamedView> Views { get; }

        IList<IAnimationSequence> Animations { get; }

        DataTable ProcessPlanningUserDefinedTable { get; }

        /// <summary>
        /// Read-only here; SetProcessPlanTableId changes it and takes a flag for whether the CAD
        /// document is updated as well.
        /// </summary>
        DynamicAttributeId ProcessPlanAttributeId { get; }

        // Building and running.

        ICadCommand NewCommand(ECadCommandType commandType);

        void InsertAtBeginning(ICommand command);

        void AddCommandArg(ICommandArgs cmdArgument);

        void AddCommandArgWithoutCheckingForMatchingCommandArg(ICommandArgs cmdArgument);

        ICommandArgs RemoveCommandArg(ICommandArgs arg);

        ECadCommandType GetNextCommandInOrder(ECadCommandType commandType);

        ICadCommand BuildCoverageCommandSnippet(bool expectCommandPresent, ECadCommandType commandType, IEnumerable<ICadEntity> selectedEntities);

        /// <summary>
        /// Returns another ICadScriptDocument, bounded by the two command types and the selected
        /// entities, which has its own RegenerateScript to replay it.
        /// </summary>
        ICadScriptDocument PrepareReplayScript(ECadCommandType upstreamCmdType, ECadCommandType downstreamCommandType, IEnumerable<ICadEntity> selectedEntities);

        /// <summary>
        /// Replays the part of the recipe between the two command types and returns the outcome as
        /// IScriptOutputArgs, the type the repair and discard members accept.
        /// </summary>
        IScriptOutputArgs RegenerateScript(ECadCommandType upstreamCmdType, ECadCommandType downstreamCommandType, ProgressTracker progressTracker);

        /// <summary>
        /// Same bounds as RegenerateScript but returns nothing, so callers get no IScriptOutputArgs
        /// to inspect.
        /// </summary>
        void RegenerateScriptWithoutFullRefreshErrorCheck(ECadCommandType upstreamCmdType, ECadCommandType downstreamCommandType, ProgressTracker progressTracker);

        /// <summary>
        /// Narrows regeneration to the one argument with this action id.
        /// </summary>
        IScriptOutputArgs RegenerateSingleArg(int actionId, ProgressTracker progressTracker);

        IScriptOutputArgs RefreshPlugInActions(ProgressTracker progressTracker);

        /// <summary>
        /// Takes the status returned by a regenerate or refresh call together with the CAD document
        /// it was replayed on.
        /// </summary>
        void RepairWarningsInScript(IScriptOutputArgs replayStatus, ICadDocument cadDocument);

        /// <summary>
        /// Works from the errors in a replay status and one classification, and returns an
        /// ECommandsDiscarded value describing the result.
        /// </summary>
        ECommandsDiscarded DiscardErrorClassificationFromScript(IScriptOutputArgs errors, ECommandErrorClassification classification);

        void AcceptVisitor(IRecipeVisitor visitor);

        IEnumerable<AttributeUsage> GetAttributeUsages();

        void FixFingerprintEntityIds(ICadProduct cadProduct);

        void AddMissingFingerprintInformation(ICadProduct cadProduct);

        // Actions per entity.

        List<ICadEntity> GatherDeadEntities(int actionId, ICadProduct product);

        IEnumerable<ICadEntity> FindAllDependentEntities(ICadEntity targetEntity, ICadProduct cadProduct);

        /// <summary>
        /// A dictionary keyed by entity, so this overload yields at most one argument per entity
        /// for the given command type.
        /// </summary>
        IDictionary<ICadEntity, ICadCommandArgs> GetAllEntitiesWithActions(ECadCommandType cadCommandType, ICadProduct product);

        /// <summary>
        /// A list of pairs rather than a dictionary, so the same entity may appear together with
        /// several command types.
        /// </summary>
        IList<KeyValuePair<ICadEntity, ECadCommandType>> GetAllEntitiesWithActions(ICadProduct product);

        IList<IFingerprintBasedArgs> GetCommandArgsForCommandTypeAndEntity(ECadCommandType commandType, ICadEntity entity, ICadProduct product);

        IList<IFingerprintBasedArgs> GetCommandArgsForEntity(ICadEntity entity, ICadProduct product);

        IDeleteCmdArgs GetDeleteCommandArgsForEntity(ICadEntity entity, ICadProduct cadProduct);

        /// <summary>
        /// Hands back the deletion mode through an out parameter instead of returning it.
        /// </summary>
        void GetDeleteValuesFromCommandArgs(ICadProduct cadProduct, ICadEntity entity, out EPartDeletionMode mode);

        ITessellateCmdArgs GetTessellationCommandArgs(ICadProduct cadProduct, ICadDagComponent component);

        bool EntityHasRestructureArg(ICadEntity entity, ERestructureAction restructureAction, ICadProduct product);

        /// <summary>
        /// Takes a transform per instance, while ClearInitialPositions needs only the instances.
        /// </summary>
        void SetInitialPositions(Dictionary<ICadInstance, Matrix4x4> instanceTransformMap, ICadProduct product);

        void ClearInitialPositions(IEnumerable<ICadInstance> instances, ICadProduct product);

        // Attributes.

        IAddAttributesCmdArgs GetAttributeDataConnector(AttributeDataConnectorId dataConnectorId, int actionId);

        /// <summary>
        /// Unlike GetAttributeDataConnector, takes no action id and returns the first match, so
        /// several arguments may carry one connector id.
        /// </summary>
        IAddAttributesCmdArgs GetFirstAttributeDataConnectorWithId(AttributeDataConnectorId dataConnectorId);

        // Process and inspection planning.

        void SetProcessPlanTableId(DynamicAttributeId value, bool updateCadDocument);

        void ChangeProcessStepSceneInfo(LinkingText processStepName, ProcessStepEvaluatedAdditionalSceneInfo additionalSceneInfo);

        void AssignToProcessStep(LinkingText processStepName, ICadComponentOccurrence occurrence, bool isAdditive);

        bool UnassignFromProcessStep(LinkingText processStepName, ICadComponentOccurrence occurrence, ICadProduct product);

        void ExecuteProcessPlanningCommand();

        IInspectionPlanningCmdArgs GetInspectionPlanningCmdArgs(bool createIfMissing);

        void RemoveInspectionPlanningCmdArgs(ProgressTracker progressTracker);

        /// <summary>
        /// Characteristics are addressed by Guid here; the query members below use int ids.
        /// </summary>
        void ReorderInspectionCharacteristics(Guid sourceCharacteristicId, Guid targetCharacteristicId, ICadProduct product, ProgressTracker progressTracker);

        void RemoveCharacteristic(Guid id, ProgressTracker progressTracker);

        void UpdateCharacteristicAssociations(Guid id, IEnumerable<InspectionPlanningRecordAssociation> associations, ProgressTracker progressTracker, ICameraSettings cameraSettings);

        void UpdateCharacteristicDetails(Guid id, InspectionPlanningDetails details);

        void ForceInspectionPlanningRefresh();

        // Queries.

        void ApplyOrUpdateActionsOnQuery(IQueryCmdArgs query, ICadProduct product, ProgressTracker progressTracker, params ICadCommandArgs[] actions);

        void RevertContainedQueryActions(int queryId, ICadProduct product, ECadCommandType actionType, ProgressTracker progressTracker);

        void RemoveQuery(int queryId, ICadProduct product, ProgressTracker progressTracker);

        void UpdateQuery(int queryId, string queryName, QueryExpression queryExpression, ICadProduct product, ProgressTracker progressTracker);

        /// <summary>
        /// Takes the action ids of the source and target queries, while the other query members
        /// take query ids.
        /// </summary>
        void ReorderQueries(int sourceQueryActionId, int targetQueryActionId, ICadProduct product, ProgressTracker progressTracker);

        void UpdateQueryOptions(int queryId, bool logNumberOfResults);

        void RefreshQueries(ICadProduct product, ProgressTracker progressTracker, bool rollBackActions = true);

        string GenerateNextQueryName();

        // Annotations, callouts and text boxes.

        void AddNewAnnotation(IAddAnnotationsCmdArgs addAnnotationsCmdArgs, ICadProduct product, ProgressTracker progressTracker);

        void AddNewCharm(IAddCharmCmdArgs charmCmdArgs, ICadProduct product, ProgressTracker progressTracker);

        void AddNewOverlayTextBox(IAddOverlayTextBoxCmdArgs addOverlayTextBoxCmdArgs, ICadProduct product, ProgressTracker progressTracker);

        IAnnotation3d FindAnnotation3DFromGdtNode(ICadGdtOccurrence gdtNode);

        // Views.

        INamedView GetViewById(ViewId viewId);

        void AddView(INamedView view, ICadProduct product, ProgressTracker progressTracker);

        /// <summary>
        /// Returns a bool where AddView returns nothing; RemoveAnimationSequence does the same.
        /// </summary>
        bool RemoveView(ViewId viewId, ICadProduct product, ProgressTracker progressTracker);

        void ReorderViews(ViewId source, ViewId target);

        // Animations.

        void AddAnimationSequence(IAnimationSequence animationSequence, ICadProduct product);

        bool RemoveAnimationSequence(AnimationSequenceId sequenceId, ICadProduct product);

        /// <summary>
        /// Takes the whole ICadDocument, where AddAnimationSequence and RemoveAnimationSequence
        /// take a product.
        /// </summary>
        void UpdateAnimationSequence(IAnimationSequence animationSequence, ICadDocument cadDocument);

        IAnimationSequence GetAnimationById(AnimationSequenceId sequenceId);

        IAnimationSequence GetAnimationByStepId(ViewId animationFrameContainedViewId);

        IAnimationFrame GetAnimationFrameById(AnimationSequenceId animationSequenceId, ViewId animationFrameContainedViewId);

        /// <summary>
        /// Overload without the sequence id: the frame is looked up from its contained view id
        /// alone.
        /// </summary>
        IAnimationFrame GetAnimationFrameById(ViewId animationFrameContainedViewId);

        string GenerateNextAnimationFrameName();

        /// <summary>
        /// Builds a name from an existing frame name, while GenerateNextAnimationFrameName takes no
        /// input.
        /// </summary>
        string GenerateDuplicateAnimationFrameName(string originalFrameName);
    }
}
