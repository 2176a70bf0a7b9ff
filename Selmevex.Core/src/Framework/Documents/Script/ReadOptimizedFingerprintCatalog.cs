using System.Collections.Generic;
using System.Xml;
using Selmevex.Core.Framework.Fingerprints;
using Selmevex.Core.Framework.Utility;

namespace Selmevex.Core.Framework.Documents.Script
{
    /// <summary>
    /// This catalog provides a fast fingerprint from index
    /// Use For:      thickening instruction when thickening is toggled on
    /// Same As:      -
    /// Prefer Over:  -
    /// Synergies:    -
    /// Disabled:     -
    /// </summary>
    public class ReadOptimizedFingerprintCatalog : IFingerprintCatalog
    {
        /// <summary>
        /// Never used. Read only
        /// </summary>
        /// <param name="fingerprint"></param>
        /// <returns></returns>
        public string AddToOrUpdateCatalog( ICoreFingerprint fingerprint )
        {
            throw new System.NotSupportedException();
        }

        /// <summary>
        /// Looks up a fingerprint in the catalog by index
        /// </summary>
        /// <param name="catalogIndex"></param>
        /// <returns></returns>
        public ICoreFingerprint GetFingerprint( string catalogIndex )
        {
            // An index starting with "#" is a catalog key, the "#" being stripped before lookup; a
            // missing key throws KeyNotFoundException. Any other string is parsed as an inline
            // fingerprint.
            if ( catalogIndex.StartsWith( "#" ) )
            {
                return catalog[catalogIndex.Substring( 1 )];
            }
            return CoreFingerprint.FromString( catalogIndex, this );
        }

        /// <summary>
        ///  Not relevant to this IFingerprintCatalog
        /// </summary>
        public bool IsFingerprintOnlyPass
        {
            get
            {
                return false;
            }
            set
            {

            }
        }

        /// <summary>
        /// Reads the catalog entries from xml
        /// </summary>
        /// <param name="reader"></param>
        public void ReadXml( XmlReader reader )
        {
            // With no "E" element the catalog stays as it was. Each "E" carries its key in
            // attribute "I" and the fingerprint text as content, the same layout the write catalog
            // produces.
            if ( !reader.ReadToDescendant( "E" ) )
            {
                return;
            }
            do
            {
                // A repeated "I" replaces the earlier entry rather than throwing. The fingerprint
                // is parsed with this catalog, so nested "#" references resolve against entries
                // already read.
                catalog[reader.GetAttribute( "I" )] = CoreFingerprint.FromString( reader.ReadString(), this );
            } while ( reader.ReadToNextSibling( "E" ) );
        }
        
        /// <summary>
        /// Lookup fingerprint table. Which stores an index & a pointer to the raw data (which may be redirected)
        /// </summary>
        private readonly Dictionary<string, ICoreFingerprint> catalog = new Dictionary<string, ICoreFingerprint>( 5000 );
    }

}
