namespace Selmevex.Core.Framework.Documents
{
    /// <summary>
    /// Settings shared by the database documents that are handled without a parent document of
    /// their own (the web services load and save recipes, runs and log entries one by one).
    /// </summary>
    public static class CoreDatabaseAnonymousDocument
    {
        /// <summary>
        /// When set, a change to a child document does not mark its owner changed; the web services
        /// set it because they save each document themselves.
        /// </summary>
        public static bool IgnoreChildChanges { get; set; }
    }
}
