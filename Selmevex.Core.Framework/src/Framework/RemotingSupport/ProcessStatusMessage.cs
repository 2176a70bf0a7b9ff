namespace Selmevex.Core.Framework.RemotingSupport
{
    /// <summary>
    /// The topic of a status message that a helper process sends to the daemon. The process states
    /// (Working, Finished...) are what the daemon's ProcessController acts on; the PDF helper's
    /// *Topic names are the same states where they end the job (CompleteTopic is Finished, an
    /// ErrorTopic or FatalErrorTopic is FinishedWithError) and steps of a running job otherwise.
    /// </summary>
    public enum ProcessStatusMessage
    {
        NotStarted,

        Working,

        Finished,

        FinishedWithWarning,

        FinishedWithError,

        DidNotExecuteMacro,

        /// <summary>The import of a CAD file ended; the process keeps running.</summary>
        CF7ImportFinished,

        /// <summary>A step of the job began; the process keeps running.</summary>
        ProgressTopic,

        /// <summary>A step found something to warn about; the process keeps running.</summary>
        WarningTopic,

        /// <summary>The job could not be done (bad arguments, missing file) and the process stops.</summary>
        ErrorTopic = FinishedWithError,

        /// <summary>The job failed and the process stops.</summary>
        FatalErrorTopic = FinishedWithError,

        /// <summary>The job ended successfully.</summary>
        CompleteTopic = Finished
    }
}
