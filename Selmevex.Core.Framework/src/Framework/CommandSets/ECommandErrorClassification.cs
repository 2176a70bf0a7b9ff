using System;

namespace Selmevex.Core.Framework.CommandSets
{
    /// <summary>
    /// Classification of a problem reported for one command argument. The value 0 marks a
    /// repairable warning (for example a fingerprint that matched with a different name); the
    /// recipe repairs only those.
    /// </summary>
    public enum ECommandErrorClassification
    {
        /// <summary>Repairable warning: the entity was found but did not match exactly.</summary>
        COMMAND_WARNING = 0,
        PROBLEM_ERROR = COMMAND_WARNING,

        /// <summary>Repairable warning raised by a command about one of its own values (a missing
        /// attribute, an unresolved reference); the command's RepairWarnings drops that value.</summary>
        WARNING = COMMAND_WARNING,
        Warning = COMMAND_WARNING,

        WARNING_CMD = 1,
        WARNING_HITL,
        Review,

        COMMAND_ERROR,
        ERROR,
        Error = ERROR,
        Failed,
        TransferFailure,
        LoadError,
        Fatal,
        CRITICAL,

        /// <summary>The run was stopped; later commands did not execute.</summary>
        ABORT_ERROR
    }
}
