/*
 * Tracks the ids of visible entities together with each one's fingerprint, so callers can test
 * membership, count the visible ids and enumerate them. Populate rebuilds the set from tree
 * objects. Update applies visibility changes one entry at a time. RefreshIds rebuilds the ids by
 * resolving each stored fingerprint through a provider. The data is held twice, once as an
 * id-to-fingerprint dictionary and once as a list of fingerprint–id pairs, and each method that
 * changes one store changes the other to match.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Selmevex.Core.Workstation.Controllers
{
    [System.Reflection.Obfuscation(Exclude=true)]
    public class MaxVisibleSet : IEnumerable<Int32>
    {
        /// <summary>
        /// Both stores are cleared first, so a repeated call replaces the contents instead of
        /// merging. A duplicate id among the kept objects makes Dictionary.Add throw.
        /// </summary>
        public void Populate( IEnumerable<Component.UI.Interfaces.DataObjects.ITreeObject> treeObjects )
        {
            set.Clear();
            fingerprintedSet.Clear();
            foreach ( var e in treeObjects )
            {
                // Only Hide excludes an object; every other flag counts as visible. Objects
                // without a fingerprint are also skipped.
                if ( e.Visibility != Framework.Documents.EHideFlag.Hide )
                {
                    var fp = e.Fingerprint;
                    if ( fp != null )
                    {
                        var id = e.ID;
                        set.Add( id, fp );
                        fingerprintedSet.Add( new FingerprintIdPair( fp, id ) );
                    }
                }
            }
        }

        public Int32 Count => set.Count;

        public void RefreshIds( Framework.Documents.IHideableEntityProvider hideableEntityProvider )
        {
            // The fingerprints are copied out before the stores are cleared, because the loop
            // below refills those same collections.
            var fps = new List<Framework.Utility.ICoreFingerprint>( fingerprintedSet.Select( p => p.fp ) );
            fingerprintedSet.Clear();
            set.Clear();
            foreach ( var fp in fps )
            {
                // A fingerprint that no longer resolves to an entity is dropped from the set.
                var entity = hideableEntityProvider.FindHideableEntityByFingerprint( fp );
                if ( entity != null )
                {
                    var fpp = new FingerprintIdPair( fp, entity.Id );
                    if ( !fingerprintedSet.Contains( fpp ) && !set.ContainsKey( entity.Id ) )  //Need this test because FindHideableEntityByFingerprint can (often) return more than
                    {                                           //  one entity - means this code does not work if it is.
                        // The pair is added only when neither the exact pair nor the id is already
                        // stored, so each id appears once and the list and dictionary stay in
                        // step.
                        fingerprintedSet.Add( fpp );
                        set.Add( entity.Id, fp );
                    }
                    else  //This condition is buggy. Using fingerprints as unique id's is in general a flawed solution. Use for development only.
                    {
                        Console.WriteLine( "ERROR (Alex fix me): fp = " + fp );
                        Console.WriteLine( "ERROR (Alex fix me): entity.Id = " + entity.Id );
                    }
                }
            }
        }
        
        /// <summary>
        /// Update set to reflect current entity visibility. Note - relies on Visibility.Hide; every other
        /// flag is treated as shown. Hidden entities are removed from the set.
        /// </summary>
        public Int32 Update( Dictionary<Int32, Framework.Documents.EHideFlag> changedEntityIds, Framework.Documents.IFastEntityProvider fastEntityProvider )
        {
            // The result is the number of hide entries minus the number of show entries, counted
            // whether or not membership changed. For example, two Hide entries and one Shown entry
            // return 1.
            Int32 changeInCount = 0;
            foreach ( var ci in changedEntityIds )
            {
                var id = ci.Key;
                var newState = ci.Value;

                var areHiding = ( newState == Framework.Documents.EHideFlag.Hide );

                Framework.Utility.ICoreFingerprint fp;
                // fp stays null when the id is absent; presence is taken from TryGetValue's
                // result, since a stored fingerprint may itself be null.
                var present = set.TryGetValue( id, out fp );

                if ( areHiding )
                {
                    ++changeInCount;
                    if ( present )
                    {
                        set.Remove( id );
                        // RemoveAll drops every list pair with this id, which keeps the list
                        // matched to the dictionary.
                        fingerprintedSet.RemoveAll( p => p.id == id );
                    }
                }
                else
                {
                    --changeInCount;
                    if ( !present )
                    {
                        // A shown id not yet in the set is looked up, and an id the provider
                        // cannot find is left out.
                        var entity = fastEntityProvider.EntityById( id );
                        if ( entity != null )
                        {
                            // Unlike Populate, this path stores the entity's fingerprint even when
                            // it is null.
                            set.Add( id, entity.Fingerprint );
                            fingerprintedSet.Add( new FingerprintIdPair( entity.Fingerprint, id ) );
                        }
                    }
                }
            }
            return changeInCount;
        }

        public Boolean Contains( Int32 id )
        { return set.ContainsKey( id ); }

        /// <summary>
        /// The keys come from the dictionary, so their order is not defined, and changing the set
        /// during enumeration makes the enumerator throw.
        /// </summary>
        public IEnumerator<Int32> GetEnumerator()
        { return set.Keys.GetEnumerator(); }

        IEnumerator IEnumerable.GetEnumerator()
        { return GetEnumerator(); }

        /// <summary>
        /// Both stores are preallocated for 10000 entries. This sets capacity only and does not
        /// limit size.
        /// </summary>
        private readonly Dictionary<Int32, Framework.Utility.ICoreFingerprint> set = new Dictionary<Int32,Framework.Utility.ICoreFingerprint>( 10000 );
        private readonly List<FingerprintIdPair> fingerprintedSet = new List<FingerprintIdPair>( 10000 );

        /// <summary>
        /// As a struct without its own Equals, a pair is compared by List.Contains through default
        /// value equality over both fields.
        /// </summary>
        private struct FingerprintIdPair
        {
            public readonly Framework.Utility.ICoreFingerprint fp;
            public readonly Int32 id;
            public FingerprintIdPair( Framework.Utility.ICoreFingerprint fp, Int32 id )
            {
               this.fp = fp; this.id = id;
            }
        }
    }
}
