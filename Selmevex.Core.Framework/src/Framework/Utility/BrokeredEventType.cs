/*
 * Names the events carried through the broker; BrokeredEventArgs pairs one of these with its data.
 */
namespace Selmevex.Core.Framework.Utility
{
    /// <summary>
    /// Events that documents and recipes send to the application through its event broker.
    /// </summary>
    public enum BrokeredEventType
    {
        /// <summary>
        /// No values are given, so each member's number is its place in this list; putting in a new
        /// name moves the numbers of all names after it.
        /// </summary>
        AnimationEdited,
        AnimationsChanged,
        AttributeAdded,
        AttributeRemoved,
        CadCommandsAdded,
        CadDocumentCleared,
        CadDocumentViewAdded,
        CadDocumentViewReplaced,
        CloseCad,
        CommandsAdded,
        CommitSceneRegen,
        DocModifiedEnd,
        DocModifiedStart,
        DocQueryInfoChanged,
        DocScriptUpdated,
        DocumentAdded,
        DocumentFingerprintsChanged,
        DocumentImported,
        DocumentRemoved,
        DocumentReplaced,
        DocumentReplacing,
        DocumentSwitched,
        ExecutedCadCommands,
        FileChanged,
        FileRemoved,
        OccurrencesReindexed,
        ProductLoaded,
        ProductUpdated,
        QueryActionsChanged,
        QueryTemplatesUpdated,
        RefreshCommands,
        RefreshOnlyExports,
        Regenerated,
        RepresentationChangedAfter,
        RepresentationChangedBefore,
        Show3DTrans,
        TabContentSelected,
        UpdateRegenMode,
        ViewsChanged,
        ViewsReordered,
        WorkspaceUpdated
    }
}
