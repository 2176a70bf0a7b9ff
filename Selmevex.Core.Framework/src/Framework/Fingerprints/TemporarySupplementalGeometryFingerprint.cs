/*
 * Describes one supplemental geometry by its source id, type, name, signature and component id,
 * and optionally ties it to one occurrence path. The type is held here; every other value goes to
 * the base. Instances come from the public constructor with no path, from stored fields, or from
 * WithSpecifiedOccurrence, which copies all values into a new instance that carries a path.
 */
using System;
using Selmevex.Core.Framework.Documents;

namespace Selmevex.Core.Framework.Fingerprints
{
    /// <summary>
    /// Temporary fingerprint of a supplemental geometry, made by importers before the document's
    /// fingerprints exist.
    /// </summary>
    [Serializable]
    public class TemporarySupplementalGeometryFingerprint : TemporaryChildFingerprint
    {
        internal const string KindName = "tempsuppgeom";

        public TemporarySupplementalGeometryFingerprint(string supplementalGeometryId, SupplementalGeometryType supplementalGeometryType, string name,
            CadGeometricSignature signature, int componentId)
            : this(supplementalGeometryId, supplementalGeometryType, name, signature, componentId, null)
        {
        }

        /// <summary>
        /// Only this constructor sets the occurrence path. The public one passes null, so those
        /// fingerprints have no occurrence.
        /// </summary>
        private TemporarySupplementalGeometryFingerprint(string supplementalGeometryId, SupplementalGeometryType supplementalGeometryType, string name,
            CadGeometricSignature signature, int componentId, CadDocBreadCrumbPath occurrencePath)
            : base(supplementalGeometryId, name, signature, componentId, occurrencePath)
        {
            SupplementalGeometryType = supplementalGeometryType;
        }

        internal TemporarySupplementalGeometryFingerprint(FingerprintFields fields)
            : base(fields)
        {
            // Enum.Parse turns the stored "type" text back into the enum. Text that names no value
            // of SupplementalGeometryType makes it throw.
            SupplementalGeometryType = (SupplementalGeometryType)Enum.Parse(typeof(SupplementalGeometryType), fields.GetString("type"));
        }

        protected override string Kind => KindName;

        /// <summary>
        /// The geometry's id in the source CAD file.
        /// </summary>
        public string SupplementalGeometryId => SourceId;

        public SupplementalGeometryType SupplementalGeometryType { get; }

        protected override string TypeText => SupplementalGeometryType.ToString();

        /// <summary>
        /// The same geometry, shown only under the occurrence at the given path.
        /// </summary>
        public TemporarySupplementalGeometryFingerprint WithSpecifiedOccurrence(Formats.IdBasedPath<int> occurrencePath)
        {
            // A CadDocBreadCrumbPath is used as it is, and any other path is converted from its
            // Path list. A null argument stays null, which gives the same unbound result as the
            // public constructor. This instance is left unchanged.
            var path = occurrencePath as CadDocBreadCrumbPath
                ?? (occurrencePath == null ? null : TemporaryOccurrencesFingerprint.ToBreadCrumbPath(occurrencePath.Path));
            return new TemporarySupplementalGeometryFingerprint(SupplementalGeometryId, SupplementalGeometryType, Name, Signature, ComponentId, path);
        }
    }
}
