using System;
using Selmevex.Core.Framework.CommandSets;

namespace Selmevex.Core.Framework.Documents
{
    /// <summary>
    /// The command args that govern one entity during a recipe run (its "sticker"), how that
    /// command runs on it, and the flags set while the changed entities are worked out.
    /// </summary>
    public class EntityStickerCoverage
    {
        public EntityStickerCoverage(ICommandArgs governingSticker, EExecuteType executeMode)
        {
            GoverningSticker = governingSticker;
            ExecuteMode = executeMode;
        }

        /// <summary>
        /// The args of the command that governs the entity; null when none does.
        /// </summary>
        public ICommandArgs GoverningSticker { get; }

        public EExecuteType ExecuteMode { get; }

        /// <summary>
        /// Set when a command changes the entity.
        /// </summary>
        public bool IsDirty { get; set; }

        /// <summary>
        /// Set once the entity has been walked, so that walks stop at entities already seen.
        /// </summary>
        public bool IsVisited { get; set; }
    }
}
