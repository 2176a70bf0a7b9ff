namespace Selmevex.Core.Framework.Documents
{
    /// <summary>
    /// How a delete or reorganize action removes parts.
    /// </summary>
    public enum EPartDeletionMode
    {
        Default,
        DeletePartsWithSizeGreaterThan,
        DeletePartsWithSizeLessThan,
        DeleteRecord,
        Erase,
        Hidden,
        LogicalDelete,
        LogicalMove,
        None,
        OnlyDeleteOccurrence,
        TwoDManufacturing,
        VisibleOnly
    }
}
