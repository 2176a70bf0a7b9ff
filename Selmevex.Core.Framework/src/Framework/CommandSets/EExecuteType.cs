using System;

namespace Selmevex.Core.Framework.CommandSets
{
    /// <summary>
    /// How a command argument is applied when its command runs. Several names are kept for the
    /// same mode because different commands name it their own way: every "apply" name means the
    /// normal forward run, every "revert" name undoes the argument's effect.
    /// </summary>
    public enum EExecuteType
    {
        /// <summary>Normal run: the argument's effect is applied.</summary>
        Create = 0,
        Apply = Create,
        Process = Create,
        ProcessNormally = Create,

        /// <summary>The argument's effect is undone (deleted items restored, settings reverted).</summary>
        RevertSuppressed,
        Undo = RevertSuppressed,
        KeepModel = RevertSuppressed,
        DELETE = RevertSuppressed,
        EDITED_ON_DELETED = RevertSuppressed,
        ExecuteAlwaysMode = RevertSuppressed,

        /// <summary>An existing argument replayed before a revert snippet; it is applied normally.</summary>
        MovePlacementAfterPrev,

        /// <summary>Applied as a set-up run (the whole entity is treated as freshly set up).</summary>
        ExecuteSetupMode,

        /// <summary>Only the annotation part of the argument is reverted.</summary>
        RevertOnlyAnnotation
    }
}
