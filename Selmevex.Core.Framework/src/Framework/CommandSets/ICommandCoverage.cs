using System;
using System.Collections.Generic;
using Selmevex.Core.Framework.Documents;

namespace Selmevex.Core.Framework.CommandSets
{
    /// <summary>
    /// Which of a command's actions governs each entity, and which entities the actions alter.
    /// </summary>
    public interface ICommandCoverage
    {
        /// <summary>
        /// Problems met while the actions' fingerprints were resolved.
        /// </summary>
        ICommandOutputArgs FingerprintErrorStatus { get; }

        EntityStickerCoverage LookupEntity(ICadEntity entity);

        IEnumerable<ICadEntity> GetAlteredEntities();
    }
}
