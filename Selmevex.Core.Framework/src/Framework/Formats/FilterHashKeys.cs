namespace Selmevex.Core.Framework.Formats
{
    /// <summary>
    /// Keys of the filter tables that the database formats' RetrieveDocument(s) take. The callers
    /// spell the same filters in several ways; each spelling is the same key.
    /// </summary>
    public static class FilterHashKeys
    {
        /// <summary>The document's id (a Guid).</summary>
        public const string GUID = "guid";
        public const string ID = GUID;
        public const string Id = GUID;
        public const string Run_Id = GUID;
        public const string Recipe_Id = GUID;

        /// <summary>Several ids (a Guid[]).</summary>
        public const string GUIDS = "guids";
        public const string IDS = GUIDS;

        /// <summary>A recipe's name.</summary>
        public const string NAME = "name";
        public const string Recipe_Name = NAME;

        /// <summary>Text the run's metadata contains.</summary>
        public const string RUN_METADATA = "run_metadata";
        public const string Run_Metadata = RUN_METADATA;

        /// <summary>A run status (Run.Queued, Run.Completed...).</summary>
        public const string RUNSTATUS = "run_status";
        public const string Run_Status = RUNSTATUS;

        /// <summary>The run whose log entries are wanted (a Guid).</summary>
        public const string LogEntry_Run_Id = "logentry_run_id";
    }
}
