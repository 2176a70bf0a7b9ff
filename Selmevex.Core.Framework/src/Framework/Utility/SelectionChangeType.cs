namespace Selmevex.Core.Framework.Utility
{
    /// <summary>How a selection changed.</summary>
    public enum SelectionChangeType
    {
        Add,
        Remove,
        /// <summary>The selection was emptied.</summary>
        RemoveAll,
        /// <summary>Items were removed and others added in one change.</summary>
        Replace
    }
}
