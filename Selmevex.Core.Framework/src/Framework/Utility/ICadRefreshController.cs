/*
 * Declares the operations that change a recipe and regenerate the CAD document from it. These are
 * single edits, batched edits bracketed by BeginUpdate and EndUpdate, fast clearing bracketed by
 * BeginFastClearAction and EndFastClearAction, and copies of parts or assemblies.
 */
using System;
using System.Collections.Generic;
using Selmevex.Core.Framework.CommandSets;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Documents.Script;

namespace Selmevex.Core.Framework.Utility
{
    /// <summary>
    /// Edits a recipe and brings the CAD document up to date by replaying the affected part of
    /// the recipe. Between BeginUpdate and EndUpdate edits are collected and replayed once.
    /// </summary>
    public interface ICadRefreshController
    {
        /// <summary>
        /// Must be paired with EndUpdate, which takes the recipe and a progress tracker and returns
        /// the output of the single replay.
        /// </summary>
        void BeginUpdate();

        IScriptOutputArgs EndUpdate(ICadScriptDocument scriptDocument, ProgressTracker progressTracker);

        IScriptOutputArgs ModifyAndRegenerate(IFingerprintBasedArgs cmdArgAction, List<ICadEntity> selectedEntities,
            EStickerType stickerMode, ECadCommandType downstreamMarker, ICadScriptDocument scriptDocument);

        IScriptOutputArgs ModifyAndRegenerateWithoutCheckingForMatchingCommandArg(IFingerprintBasedArgs cmdArgAction,
            List<ICadEntity> selectedEntities, EStickerType stickerMode, ECadCommandType downstreamMarker,
            ICadScriptDocument scriptDocument);

        void ClearActionOnEntity(string commandName, ICadEntity entity, ICadScriptDocument recipe, ProgressTracker progressTracker);

        /// <summary>
        /// FastClearAction calls belong between this and EndFastClearAction, which is the only one
        /// of the three that takes a progress tracker.
        /// </summary>
        void BeginFastClearAction(ICadScriptDocument recipe);

        void FastClearAction(ICadScriptDocument recipe, ICadCommandArgs arg);

        void EndFastClearAction(ICadScriptDocument recipe, ProgressTracker progressTracker);

        bool RemoveOrphanedUserCreatedComponents(ICadScriptDocument scriptDocument);

        /// <summary>
        /// The new part or assembly comes back through the out parameter, separate from the script
        /// output that is returned.
        /// </summary>
        IScriptOutputArgs CopyPart(ICadPart partToCopy, ICadScriptDocument scriptDocument, out ICadPart newlyCreatedPart);

        IScriptOutputArgs CopyAssembly(ICadAssembly assemblyToCopy, ICadScriptDocument scriptDocument, out ICadAssembly newlyCreatedAssembly);
    }
}
