using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml;
using Selmevex.Core.Component.Cad.Interfaces.Fingerprints;
using Selmevex.Core.Framework.Interfaces.Utility;

namespace Selmevex.Core.Component.Cad.Implementation.Documents.Script
{
    public class WriteOptimizedFingerprintCatalog : IFingerprintCatalog
    {
        /// <summary>
        /// Makes the cache match on FullEquals rather than the fingerprint's default equality.
        /// </summary>
        [System.Reflection.Obfuscation(Exclude = true)]
          private class StrictFingerprintComparer : IEqualityComparer<ICoreFingerprint>
          {
            public Boolean Equals(ICoreFingerprint x, ICoreFingerprint y)
            {
              return x.FullEquals(y);
            }

            public Int32 GetHashCode(ICoreFingerprint obj)
            {
            return obj.GetHashCode();
          }
        }

        /// <summary>
        /// Cache keyed by fingerprint object, so a repeat lookup does not need to build the
        /// fingerprint's string.
        /// </summary>
        private readonly Dictionary<ICoreFingerprint, Int32> fastCatalog = new Dictionary<ICoreFingerprint, Int32>(5000, new StrictFingerprintComparer());
        public bool DisableAdd { get; set; }
        /// <summary>
        /// Authoritative map from fingerprint string to index, and the only table that WriteXml
        /// writes out.
        /// </summary>
        private readonly Dictionary<String, Int32> masterCatalog = new Dictionary<String, Int32>(5000);
        private Int32 nextIndexValue;

        public string AddToOrUpdateCatalog(ICoreFingerprint fingerprint)
        {
            Int32 indexValue;
            if (!fastCatalog.TryGetValue(fingerprint, out indexValue))
              {
                String fpString = fingerprint.ToString(this);
                // Two different fingerprint objects whose strings are the same share one index,
                // and each is then cached separately in fastCatalog.
                if (!masterCatalog.TryGetValue(fpString, out indexValue))
                {
                  indexValue = nextIndexValue++;
                  if(DisableAdd)
                    throw new Exception("The ability to add fingerprints to this catalog is disabled. No new fingerprints should be added to the catalog.");
                    masterCatalog.Add(fpString, indexValue);
                }
                fastCatalog.Add(fingerprint, indexValue);
            }

            // An index of 5 is returned as "#5", the prefix that GetFingerprint on the read side
            // strips.
            return string.Format(CultureInfo.InvariantCulture, "#{0}", indexValue);
        }


        public ICoreFingerprint GetFingerprint(string catalogIndex)
        {
          throw new NotSupportedException();
        }

        public bool IsFingerprintOnlyPass { get; set; }

        public void WriteXml(XmlWriter writer)
        {
            foreach (KeyValuePair<string, int> pair in masterCatalog)
              {
                writer.WriteStartElement("E");
                writer.WriteAttributeString("I", pair.Value.ToString(CultureInfo.InvariantCulture));
                writer.WriteString(pair.Key);
                writer.WriteEndElement();
              }
        }
    }
}
