using System;
using System.Data.Linq.Mapping;
using System.Xml.Serialization;

using Selmevex.Core.Framework.Documents;

namespace Selmevex.Core.Component.Automation.Implementation.Documents
{
	/// <summary>
    /// This refers to a run created from a recipe.
	/// </summary>
    [Serializable]
	public class Run : CoreDatabaseDocument
    {
        #region Data Fields

        /// <summary>
        /// Status values are stored as these short strings. Renaming one breaks the match for
        /// existing rows.
        /// </summary>
        public const string Queued = "queued";
        public const string Accepted = "accepted";
        public const string InProgress = "inprogress";
        public const string Error = "error";
        public const string FinishedWithError = "finwitherr";
        public const string FinishedWithWarning = "finwarn";
        public const string Killed = "killed";
        public const string Completed = "completed";

        /// <summary>
        /// The uniq identifier of this public class
        /// </summary>
        private Guid runId = Guid.NewGuid();
        /// <summary>
        /// A new run gets a random id. Assigning a different one marks the document dirty.
        /// </summary>
        public override Guid Id { get { return runId; } set { this.SetDirty(); runId = value; } }

        /// <summary>
        /// Name of the server represented by the server object
        /// </summary>
        private string serverName;
        public string ServerName { get { return serverName; } set { this.SetDirty(); serverName = value; } }


        /// <summary>
        /// The status of the run
        /// </summary>
        public const string HighPriority = "high";
        public const string NormalPriority = "normal";
        public const string LowPriority = "low";

        private string runStatus;
        public string RunStatus { get { return runStatus; } set { this.SetDirty(); runStatus = value; } }

        private string runPriority = string.Empty;
        public string RunPriority { get { return runPriority; } set { this.SetDirty(); runPriority = value; } }

        [XmlIgnore]
        public string RunStatusLongString
        {
            get
            {
                // Only the two finished-with states are spelled out. Every other status comes back
                // as its raw code, and null stays null.
                if (runStatus == FinishedWithError)
                {
                    return "completed with error";
                }
                else if (runStatus == FinishedWithWarning)
                {
                    return "completed with warning";
                }
                else
                {
                    return runStatus;
                }
            }
        }

        /// <summary>
        /// When the run was queued: Note that this is in local time
        /// </summary>
        private DateTime runQueuedTime;
        /// <summary>
        /// The field always holds UTC. This setter converts local input, while the UTC setter
        /// stores the value exactly as given. A value whose Kind is Unspecified is treated as local
        /// by ToUniversalTime.
        /// </summary>
        public DateTime RunQueuedTime { get { return runQueuedTime.ToLocalTime(); } set { this.SetDirty(); runQueuedTime = value.ToUniversalTime(); } }
        public DateTime RunQueuedTimeUTC { get { return runQueuedTime; } set { this.SetDirty(); runQueuedTime = value; } }

        /// <summary>
        /// When the Core execution started
        /// </summary>
        private DateTime runStart;
        /// <summary>
        /// Same rule as the queued time: the field holds UTC, and only this local setter converts.
        /// </summary>
        public DateTime RunStart { get { return runStart.ToLocalTime(); } set { this.SetDirty(); runStart = value.ToUniversalTime(); } }
        public DateTime RunStartUTC { get { return runStart; } set { this.SetDirty(); runStart = value; } }

        /// <summary>
        /// When the Core execution finished
        /// </summary>
        private DateTime runFinish;
        /// <summary>
        /// Same rule again: the field holds UTC, and the local view is built on each read.
        /// </summary>
        public DateTime RunFinish { get { return runFinish.ToLocalTime(); } set { this.SetDirty(); runFinish = value.ToUniversalTime(); } }
        public DateTime RunFinishUTC { get { return runFinish; } set { this.SetDirty(); runFinish = value; } }

        /// <summary>
        /// Whether to delete the automation file after the run
        /// </summary>
        private bool deleteCaxFileAfterRun;
        /// <summary>
        /// Unlike the status and time setters, the delete flags, recipe fields and metadata do not
        /// mark the document dirty.
        /// </summary>
        public bool DeleteAutomationFileAfterRun { get { return deleteCaxFileAfterRun; } set { deleteCaxFileAfterRun = value; } }

        /// <summary>
        /// Whether to delete the CAD files after the run
        /// </summary>
        private bool deleteCadFileAfterRun;
        public bool DeleteCadFileAfterRun { get { return deleteCadFileAfterRun; } set { deleteCadFileAfterRun = value; } }

        private System.Guid recipeId;
        public System.Guid RecipeId { get { return recipeId; } set { recipeId = value; } }

        private string recipeName;
        public string RecipeName { get { return recipeName; } set { recipeName = value; } }

        private string runMetaData = string.Empty;
        public string RunMetaData { get { return runMetaData; } set { runMetaData = value; } }
        #endregion
	}
}
