using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Utility;
using Selmevex.Core.Framework.Utility.Math;

namespace Selmevex.Core.Framework.Fingerprints
{
    /// <summary>
    /// The fingerprint of a component occurrence: the path of instance fingerprints from the
    /// root down to the occurrence, plus the occurrence's resolved transform at the time the
    /// fingerprint was made, which serves as a fallback when the path no longer matches.
    /// </summary>
    [Serializable]
    public class OccurrenceFingerprint : CoreFingerprint
    {
        internal const string KindName = "occurrence";

        private readonly List<InstanceFingerprint> path;

        /// <summary>
        /// Builds the path by walking from the occurrence up to the root occurrence.
        /// </summary>
        public OccurrenceFingerprint(ICadComponentOccurrence occurrence, ICadComponentOccurrence rootOccurrence)
        {
            path = new List<InstanceFingerprint>();
            for (ICadComponentOccurrence node = occurrence; node != null && !ReferenceEquals(node, rootOccurrence) && node.Instance != null; node = node.Parent)
            {
                path.Insert(0, (InstanceFingerprint)node.Instance.Fingerprint);
            }
            OriginalTransform = occurrence.GetFullyResolvedTransform();
        }

        /// <summary>
        /// An occurrence fingerprint with an empty path, as used for the root.
        /// </summary>
        protected OccurrenceFingerprint()
        {
            path = new List<InstanceFingerprint>();
        }

        internal OccurrenceFingerprint(FingerprintFields fields)
        {
            path = fields.GetFingerprintList("p").Cast<InstanceFingerprint>().ToList();
            OriginalTransform = fields.GetMatrix("transform");
        }

        protected override string Kind => KindName;

        /// <summary>
        /// The instances from the root down to this occurrence.
        /// </summary>
        public IList<InstanceFingerprint> Path => path;

        /// <summary>
        /// The fully resolved transform of the occurrence when the fingerprint was made, or null.
        /// </summary>
        public Matrix4x4 OriginalTransform { get; }

        /// <summary>
        /// The name of the component at the end of the path.
        /// </summary>
        public override string GetTargetName()
        {
            return path.Count == 0 ? string.Empty : path[path.Count - 1].ComponentFingerprint?.GetTargetName() ?? path[path.Count - 1].GetTargetName();
        }

        public override ICoreFingerprint FixFingerprintEntityIds(ICadProduct product)
        {
            foreach (InstanceFingerprint instance in path)
            {
                instance.FixEntityId(product);
            }
            return this;
        }

        public override ICoreFingerprint AddMissingFingerprintInformation(ICadProduct product)
        {
            foreach (InstanceFingerprint instance in path)
            {
                instance.AddMissingFingerprintInformation(product);
            }
            return this;
        }

        internal override void WriteFields(FingerprintFields fields)
        {
            for (int i = 0; i < path.Count; i++)
            {
                fields.Add("p" + i.ToString(CultureInfo.InvariantCulture), path[i]);
            }
            fields.Add("transform", OriginalTransform);
        }

        protected override bool EqualsSameKind(CoreFingerprint other)
        {
            return path.SequenceEqual(((OccurrenceFingerprint)other).path);
        }

        protected override int GetSameKindHashCode()
        {
            int hash = path.Count;
            foreach (InstanceFingerprint instance in path)
            {
                hash = (hash * 397) ^ instance.GetHashCode();
            }
            return hash;
        }

        protected override int CompareSameKind(CoreFingerprint other, bool withTolerance)
        {
            List<InstanceFingerprint> otherPath = ((OccurrenceFingerprint)other).path;
            int result = path.Count.CompareTo(otherPath.Count);
            for (int i = 0; result == 0 && i < path.Count; i++)
            {
                result = CompareFingerprints(path[i], otherPath[i], withTolerance);
            }
            return result;
        }
    }
}
