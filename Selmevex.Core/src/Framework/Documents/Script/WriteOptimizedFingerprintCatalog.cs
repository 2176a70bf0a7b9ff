using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Xml;
using Selmevex.Core.Framework.Fingerprints;
using Selmevex.Core.Framework.Utility;

namespace Selmevex.Core.Framework.Documents.Script
{
    /// <summary>
    /// This catalog provides the fastest lookup and add capabilities.  It is write optimized.
    /// Use For:      toplevel rootrecipe catalog in transformationcommand in memory only
    /// Same As:      -
    /// Prefer Over:  -
    /// Synergies:    Whenever compressing all subrecipes into a single flat recipe
    /// Disabled:     -
    /// </summary>
    public class WriteOptimizedFingerprintCatalog : IFingerprintCatalog
    {
        /// <summary>
        /// Prohibit additions to this catalog.  Meant as a crash test dymmy to ensure the output is completely closed or frozen
        /// And that nothing new is being added.  In theory writing no more fingerprints out to an output is what we should
        /// expect and in fact want, so getting unexpected new catalog entries in output can be a real clue something unexpected is ia hand.
        /// On top of the catalog, the client methods should each call ToString( catalog ) so the fingerprint actually gets written
        /// to catalog, rather than just fingerprint being added to fingerprint.
        /// </summary>
        public bool DisableAdd { get; set; }

        /// <summary>
        /// Look up in catalog and add if its not there.
        /// </summary>
        /// <param name="fingerprint">fingerprint to lookup in the catalog</param>
        /// <returns></returns>
        public string AddToOrUpdateCatalog( ICoreFingerprint fingerprint )
        {
            int val;
            // The first lookup goes by object identity under the strict comparer, avoiding the
            // cost of serializing the fingerprint each time it is seen again.
            if ( !fastCatalog.TryGetValue( fingerprint, out val ) )
            {
                // It wasn't found in fastCatalog
                string self = fingerprint.ToString( this );
                // Distinct fingerprint objects with the same string form share one index, so the
                // written catalog holds each unique string once.
                if ( !masterCatalog.TryGetValue( self, out val ) )
                {
                    // It wasn't found in masterCatalog either
                    val = nextIndexValue++;
                    if ( DisableAdd )
                    {
                        throw new Exception( "The ability to add fingerprints to this catalog is disabled. No new fingerprints should be added to the catalog." );
                    }
                    masterCatalog.Add( self, val );
                }
                // Caching the object here means later calls with the same object skip the string
                // form entirely.
                fastCatalog.Add( fingerprint, val );
            }
            // The result is "#" and the index, for example "#42", which GetFingerprint on the read
            // catalog recognizes by the leading "#".
            return string.Format( CultureInfo.InvariantCulture, "#{0}", val );
        }

        /// <summary>
        /// Never called. Write only
        /// </summary>
        /// <param name="catalogIndex"></param>
        /// <returns></returns>
        public ICoreFingerprint GetFingerprint( string catalogIndex )
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Defines if this particular recipe is only performing fingerprint inheitance but not
        /// generating any new data from fingerprints.  As a result, the recipes that define the
        /// input streams of such recipes, do not need the entire corresponding, coordinated 
        /// corpus of data that a typical downstream recipe would depend on to complete their task.
        /// They are perfectly happy with just fingerprints and downstream recipes.  This is a key
        /// ingredient in optimal subrecipe manouverings. 
        /// </summary>
        public bool IsFingerprintOnlyPass { get; set; }
        
        /// <summary>
        /// Write the corpus of unique fingerprints with their catalog index value
        /// </summary>
        /// <param name="writer"></param>
        public void WriteXml( XmlWriter writer )
        {
            // Each entry is written as an "E" element whose "I" attribute is the index in
            // invariant culture and whose content is the fingerprint string, matching what ReadXml
            // expects.
            foreach ( KeyValuePair<string, int> fingerprint in masterCatalog )
            {
                writer.WriteStartElement( "E" );
                writer.WriteAttributeString( "I", fingerprint.Value.ToString( CultureInfo.InvariantCulture ) );
                writer.WriteString( fingerprint.Key );
                writer.WriteEndElement();
            }
        }

        /// <summary>
        /// Fast catalog for quick lookups with next index. Stores reference to object, and value data is index
        /// </summary>
        private readonly Dictionary<ICoreFingerprint, int> fastCatalog = new Dictionary<ICoreFingerprint, int>( 5000, new StrictFingerprintComparer() );
        
        /// <summary>
        /// Catalogs whole corpus of unique fingerprints. Stores reference to string, and value data is index
        /// </summary>
        private readonly Dictionary<string, int> masterCatalog = new Dictionary<string, int>( 5000 );

        /// <summary>
        /// Incrementing index value for catalog entries
        /// </summary>
        private int nextIndexValue;

        /// <summary>
        /// This comparer uses strict equality functions
        /// </summary>
        [Obfuscation( Exclude = true )] //Remvos the Cast CS0103 error after obfuscation
        private class StrictFingerprintComparer : IEqualityComparer<ICoreFingerprint>
        {
            /// <summary>
            /// Equality is FullEquals, but hashing uses the ordinary GetHashCode; two fingerprints
            /// that are FullEquals must hash alike or lookups miss and duplicate entries reach the
            /// master catalog.
            /// </summary>
            public bool Equals( ICoreFingerprint x, ICoreFingerprint y ) { return x.FullEquals( y ); }
            public int GetHashCode( ICoreFingerprint obj ) { return obj.GetHashCode(); }
        }
    }
}
