namespace Selmevex.Core.Framework.Utility.CustomEventArgs
{
    /// <summary>
    /// How a document entity changed, as told to the observers of the document.
    /// </summary>
    public enum DocUpdateType
    {
        CadEntityUpdate,
        ColorChanged,
        Deleted,
        DocModified,
        EChangeActivation,
        ERemove,
        End,
        ModifyOccurrencesInScene,
        NameChange,
        NonSpatialEdit,
        ObjectMoved,
        Occurrence_ColorChange,
        Occurrence_RepresentationChange,
        Recipe,
        Revert,
        SpatialEdit,
        ViewOverride,
        ViewOverrideRebuild,
        Viewable,
        Visible
    }
}
