using System;
using System.Collections.Generic;
using System.Linq;
using Selmevex.Core.Framework.Documents;

namespace Selmevex.Core.Framework.Fingerprints
{
    /// <summary>
    /// Base of the short-lived fingerprints that importers put into views before the document's
    /// own fingerprints exist: the item's source CAD id, kind, name and signature, the document
    /// id of its owning component and, optionally, the breadcrumb path of the occurrence it is
    /// shown under. Import replaces them with real fingerprints.
    /// </summary>
    [Serializable]
    public abstract class TemporaryChildFingerprint : CoreFingerprint
    {
        protected TemporaryChildFingerprint(string sourceId, string name, CadGeometricSignature signature, int componentId, CadDocBreadCrumbPath occurrencePath)
        {
            SourceId = sourceId;
            Name = name;
            Signature = signature != null ? new CadGeometricSignature(signature) : new CadGeometricSignature();
            ComponentId = componentId;
            OccurrencePath = occurrencePath;
        }

        internal TemporaryChildFingerprint(FingerprintFields fields)
            : this(fields.GetString("scid"), fields.GetString("name"), fields.GetSignature("sig"), fields.GetInt("component", -1),
                fields.Has("crumb") ? TemporaryOccurrencesFingerprint.ToBreadCrumbPath(fields.GetIds("crumb")) : null)
        {
        }

        public string Name { get; }

        public CadGeometricSignature Signature { get; }

        /// <summary>
        /// The document id of the owning part or assembly.
        /// </summary>
        public int ComponentId { get; private set; }

        /// <summary>
        /// Moves the fingerprint to another owning component, e.g. when the owner is merged away.
        /// </summary>
        public void ResetComponentId(int componentId)
        {
            ComponentId = componentId;
        }

        /// <summary>
        /// The occurrence the item is shown under, or null for every occurrence.
        /// </summary>
        public CadDocBreadCrumbPath OccurrencePath { get; }

        protected string SourceId { get; }

        protected abstract string TypeText { get; }

        public override string GetTargetName()
        {
            return Name ?? string.Empty;
        }

        internal override void WriteFields(FingerprintFields fields)
        {
            fields.Add("scid", SourceId);
            fields.Add("type", TypeText);
            fields.Add("name", Name);
            fields.Add("sig", Signature);
            fields.Add("component", ComponentId);
            if (OccurrencePath != null)
            {
                fields.Add("crumb", OccurrencePath.Path);
            }
        }

        protected override bool EqualsSameKind(CoreFingerprint other)
        {
            TemporaryChildFingerprint temporary = (TemporaryChildFingerprint)other;
            return SourceId == temporary.SourceId &&
                   TypeText == temporary.TypeText &&
                   Name == temporary.Name &&
                   ComponentId == temporary.ComponentId &&
                   Signature.Equals(temporary.Signature) &&
                   PathsEqual(OccurrencePath, temporary.OccurrencePath);
        }

        protected override int GetSameKindHashCode()
        {
            return (HashOf(Name) * 397) ^ ComponentId ^ HashOf(SourceId);
        }

        protected override int CompareSameKind(CoreFingerprint other, bool withTolerance)
        {
            TemporaryChildFingerprint temporary = (TemporaryChildFingerprint)other;
            int result = ComponentId.CompareTo(temporary.ComponentId);
            if (result == 0)
            {
                result = CompareNames(TypeText, temporary.TypeText);
            }
            if (result == 0)
            {
                result = CompareNames(SourceId, temporary.SourceId);
            }
            if (result == 0)
            {
                result = CompareNames(Name, temporary.Name);
            }
            if (result == 0)
            {
                result = TemporaryOccurrencesFingerprint.ComparePaths(OccurrencePath, temporary.OccurrencePath);
            }
            return result != 0 ? result : CompareSignatures(Signature, temporary.Signature, withTolerance);
        }

        private static bool PathsEqual(CadDocBreadCrumbPath a, CadDocBreadCrumbPath b)
        {
            return TemporaryOccurrencesFingerprint.ComparePaths(a, b) == 0;
        }
    }
}
