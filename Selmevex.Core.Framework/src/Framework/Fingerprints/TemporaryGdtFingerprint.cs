using System;
using Selmevex.Core.Framework.Documents;

namespace Selmevex.Core.Framework.Fingerprints
{
    /// <summary>
    /// Temporary fingerprint of a GD&amp;T annotation, made by importers before the document's
    /// fingerprints exist.
    /// </summary>
    [Serializable]
    public class TemporaryGdtFingerprint : TemporaryChildFingerprint
    {
        internal const string KindName = "tempgdt";

        public TemporaryGdtFingerprint(string gdtId, GdtType gdtType, string name, CadGeometricSignature signature, int componentId)
            : this(gdtId, gdtType, name, signature, componentId, null)
        {
        }

        private TemporaryGdtFingerprint(string gdtId, GdtType gdtType, string name, CadGeometricSignature signature, int componentId, CadDocBreadCrumbPath occurrencePath)
            : base(gdtId, name, signature, componentId, occurrencePath)
        {
            GdtType = gdtType;
        }

        internal TemporaryGdtFingerprint(FingerprintFields fields)
            : base(fields)
        {
            GdtType = (GdtType)Enum.Parse(typeof(GdtType), fields.GetString("type"));
        }

        protected override string Kind => KindName;

        /// <summary>
        /// The annotation's id in the source CAD file.
        /// </summary>
        public string GdtId => SourceId;

        public GdtType GdtType { get; }

        protected override string TypeText => GdtType.ToString();

        /// <summary>
        /// The same annotation, shown only under the occurrence at the given path.
        /// </summary>
        public TemporaryGdtFingerprint WithSpecifiedOccurrence(Formats.IdBasedPath<int> occurrencePath)
        {
            var path = occurrencePath as CadDocBreadCrumbPath
                ?? (occurrencePath == null ? null : TemporaryOccurrencesFingerprint.ToBreadCrumbPath(occurrencePath.Path));
            return new TemporaryGdtFingerprint(GdtId, GdtType, Name, Signature, ComponentId, path);
        }
    }
}
