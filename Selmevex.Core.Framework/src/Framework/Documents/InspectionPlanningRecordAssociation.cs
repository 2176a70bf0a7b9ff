using System;
using System.Collections.Generic;
using Selmevex.Core.Framework.Utility;

namespace Selmevex.Core.Framework.Documents
{
    /// <summary>
    /// Links an inspection characteristic to a model entity by fingerprint. The fragment index
    /// picks one fragment of a tolerance annotation: 0 stands for the annotation as a whole,
    /// higher values for a single fragment, -1 for an entity that has no fragments (a face).
    /// </summary>
    public class InspectionPlanningRecordAssociation
    {
        /// <summary>
        /// Initializes an association with an entity that has no fragments.
        /// </summary>
        public InspectionPlanningRecordAssociation(ICoreFingerprint fingerprint)
            : this(fingerprint, -1)
        {
        }

        public InspectionPlanningRecordAssociation(ICoreFingerprint fingerprint, int entityFragmentIndex)
        {
            Fingerprint = fingerprint;
            EntityFragmentIndex = entityFragmentIndex;
        }

        public ICoreFingerprint Fingerprint { get; }

        public int EntityFragmentIndex { get; }
    }
}
