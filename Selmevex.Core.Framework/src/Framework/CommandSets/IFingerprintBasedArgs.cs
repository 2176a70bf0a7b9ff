using System;
using System.Collections.Generic;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Utility;

namespace Selmevex.Core.Framework.CommandSets
{
    /// <summary>
    /// Recipe arguments that act on one model entity, named by its fingerprint.
    /// </summary>
    public interface IFingerprintBasedArgs : ICadCommandArgs
    {
        /// <summary>
        /// Gets or sets the fingerprint of the entity the action targets.
        /// </summary>
        ICoreFingerprint Fingerprint { get; set; }

        /// <summary>
        /// Re-points the stored fingerprints at the entity ids of the given product.
        /// </summary>
        void FixFingerprintEntityIds(ICadProduct cadProduct);

        /// <summary>
        /// Fills in fingerprint details that older recipes did not store.
        /// </summary>
        void AddMissingFingerprintInformation(ICadProduct cadProduct);
    }
}
