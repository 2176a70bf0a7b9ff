/*
 * Read-only fingerprint catalog filled from XML. It answers lookups by reference, and adding
 * through AddToOrUpdateCatalog is not supported.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using Selmevex.Core.Component.Cad.Interfaces.Fingerprints;
using Selmevex.Core.Framework.Interfaces.Utility;

namespace Selmevex.Core.Component.Cad.Implementation.Documents.Script
{
    public class ReadOptimizedFingerprintCatalog : IFingerprintCatalog
    {
        private readonly Dictionary<string, ICoreFingerprint> catalog = new Dictionary<string, ICoreFingerprint>(5000);

        public string AddToOrUpdateCatalog(ICoreFingerprint fingerprint)
        {
            throw new NotSupportedException();
        }

        public ICoreFingerprint GetFingerprint(string catalogIndex)
        {
            // An index with a leading "#" is a catalog reference, so "#12" looks up key "12". Any
            // other string is parsed inline as a fingerprint.
            if (catalogIndex.StartsWith("#"))
              return catalog[catalogIndex.Substring(1)];
            return CoreFingerprint.FromString(catalogIndex, this);
        }

        public bool IsFingerprintOnlyPass
        {
            get { return false; }
            set { }
        }

        public void ReadXml(XmlReader reader)
        {
            if (!reader.ReadToDescendant("E"))
              {
            return;
              }

              do
              {
            catalog[reader.GetAttribute("I")] = CoreFingerprint.FromString(reader.ReadString(), this);
              }
              while (reader.ReadToNextSibling("E"));
        }
    }
}
