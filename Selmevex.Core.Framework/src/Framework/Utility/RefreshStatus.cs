namespace Selmevex.Core.Framework.Utility
{
    /// <summary>
    /// What the last refresh did to an entity. Stored in recipe files as a number.
    /// </summary>
    public enum RefreshStatus
    {
        None = 0,
        Unknown = 1,
        MovedGDTOccurrence = 2
    }
}
