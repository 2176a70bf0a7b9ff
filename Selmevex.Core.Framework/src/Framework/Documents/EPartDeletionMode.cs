namespace Selmevex.Core.Framework.Documents
{
    /// <summary>
    /// How a delete or reorganize action removes parts. Recipes erase with Erase; the
    /// workstation's names for deleting (the context menu's record, the reorganize tab's delete
    /// box, the hidden state a query's delete gives and the move's removal of the source
    /// occurrence) are one mode, DeleteRecord; LogicalMove keeps the entity.
    /// </summary>
    public enum EPartDeletionMode
    {
        Default,
        DeletePartsWithSizeGreaterThan,
        DeletePartsWithSizeLessThan,
        DeleteRecord,
        Erase,
        LogicalMove,
        None,
        TwoDManufacturing,
        VisibleOnly,
        Hidden = DeleteRecord,
        LogicalDelete = DeleteRecord,
        OnlyDeleteOccurrence = DeleteRecord
    }
}
