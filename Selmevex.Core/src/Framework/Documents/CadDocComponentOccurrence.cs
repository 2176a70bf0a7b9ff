/*
 * Models one node of an assembly occurrence tree: each node links to the component it places, the
 * instance that places it in its parent assembly, its parent occurrence and a breadcrumb path, and
 * it owns five collections of child occurrences that are created on first use. Transforms are
 * resolved by walking Parent links upward and composing each level's instance transform,
 * optionally replaced by the displaced placement that a named view records for an occurrence. The
 * Add methods also record referenced-entity ids in a shared map that the lookups by GDT,
 * supplemental, body and overlay text box id depend on, so a removal must clear both the
 * collection and the map, as RemoveStaleChildOccurrences does. Subtree, ancestor and depth queries
 * recurse through Parent links or through assembly Nodes.
 */
using System.Collections.Generic;
using System.Linq;
using Selmevex.Core.Framework.DynamicObjectModel;
using Selmevex.Core.Framework.Fingerprints;
using Selmevex.Core.Framework.Utility;
using Selmevex.Core.Framework.Utility.Math;
#pragma warning disable 660,661

namespace Selmevex.Core.Framework.Documents
{
   /// <summary>
   /// Concrete subclasses supply breadcrumb search, centroid, collapse flags and the dynamic
   /// children; the tree links, transforms and child bookkeeping below are shared by every
   /// subclass.
   /// </summary>
   [System.Serializable]
   public abstract class CadDocComponentOccurrence
      : CadDocEntity, ICadComponentOccurrence, IDynamicObjectWithHierarchy
   {
      /// <summary>
      /// Component placed by this occurrence; Matches compares it by reference against the
      /// product's root assembly.
      /// </summary>
      private ICadDagComponent dagComponent;
      /// <summary>
      /// Parent in the occurrence tree; a null value ends every upward walk in this class
      /// (IsDeleted, GetDepth, GetAncestors and the transform resolvers).
      /// </summary>
      private ICadAssemblyOccurrence treeParent;
      /// <summary>
      /// May be null, in which case InstanceTransform returns a new default matrix and
      /// IsSelfDeleted reports false.
      /// </summary>
      private ICadInstance parentAssemblyInstance;
      private bool isStale;

      // Child Occurrence Collections
      private FingerprintedCollection<ICadGdtOccurrence> gdtNodes;
      /// <summary>
      /// Each collection stays null until its first Add call; the public getters hide this by
      /// returning empty arrays, zero counts or null lookups.
      /// </summary>
      private FingerprintedCollection<ICadViewOccurrence> viewNodes;
      private FingerprintedCollection<ICadSupplementalGeometryOccurrence> supplementalGeometryNodes;
      private FingerprintedCollection<ICadBodyOccurrence> bodyNodes;
      private FingerprintedCollection<ICadOverlayTextBoxOccurrence> overlayTextBoxNodes;

      /// <summary>
      /// Maps a referenced entity id to the id of the child occurrence that refers to it, shared by
      /// the GDT, supplemental, body and overlay text box kinds; view occurrences are never
      /// entered, and the map stays null until the first such Add.
      /// </summary>
      private Dictionary<int, int> referencedEntityIdToChildOccurrenceMap;

      internal abstract CadDocComponentOccurrence FindByBreadCrumb( IList<int> inBreadCrumb, int inDepth );

      internal abstract CadDocComponentOccurrence FindByNamedBreadCrumb( string[] inBreadCrumbNames, int inDepth );

      public abstract Vector3d GetCentroidInWcs();

      public abstract bool IsCoveredByCollapseAssembly { get; }

      public abstract bool IsRootOfCollapseTree { get; }

      public abstract IEnumerable<IDynamicObjectWithHierarchy> GetChildren();

      /// <summary>
      /// Starts as a default-constructed path; subclasses replace it through the protected
      /// BreadCrumbPath setter.
      /// </summary>
      private CadDocBreadCrumbPath breadCrumb = new CadDocBreadCrumbPath();

      /// <summary>
      /// Passes null as the second base argument and leaves Parent unset, so Parent stays null
      /// until a subclass assigns it through the protected setter.
      /// </summary>
      protected CadDocComponentOccurrence( ICadDocument inOwnerDoc, ICadInstance parentAssemblyInstance, ICadDagComponent dagComponent )
         : base( inOwnerDoc, null )
      {
         this.parentAssemblyInstance = parentAssemblyInstance;
         DagComponent = dagComponent;
      }

      public ICadComponentOccurrence Parent
      {
         get
         {
            return treeParent;
         }
         protected set
         {
            // The cast means only an assembly occurrence or null can be stored; assigning any
            // other occurrence type throws InvalidCastException.
            treeParent = (ICadAssemblyOccurrence)value;
         }
      }

      public IList<int> BreadCrumb
      {
         get { return breadCrumb.Path; }
      }

      public CadDocBreadCrumbPath BreadCrumbPath
      {
         get
         {
            return breadCrumb;
         }
         protected set
         {
            breadCrumb = value;
         }
      }

      /// <summary>
      /// True when the breadcrumbs are equal and either both components are the same object and
      /// that object is the product's root assembly, or the placing instances have equal Id values.
      /// </summary>
      public bool Matches( CadDocBreadCrumbPath path, ICadDagComponent occurrenceComponent, ICadInstance parentInstance )
      {
         return breadCrumb.Equals( path ) && ((dagComponent == occurrenceComponent && (dagComponent == OwnerCadDoc.GetProduct().RootAssembly)) || parentAssemblyInstance.Id == parentInstance.Id);
      }

      // return the instance transform of the parent
      public Matrix4x4 InstanceTransform
      {
         get
         {
            // With no placing instance a new default matrix is returned instead of null, so
            // callers can multiply without a null check.
            if (parentAssemblyInstance == null)
            {
               return new Matrix4x4();
            }
            return parentAssemblyInstance.Transform;
         }
      }

      public Matrix4x4 GetDisplacedCoordinateSystemInDefaultView()
      {
         // If several views are flagged default, the loop keeps the last one.
         INamedView defaultView = null;

         foreach (var v in OwnerCadDoc.GetProduct().Views )
         {
            if( v.IsDefault )
            {
               defaultView = v;
            }
         }

         // Without a default view there is no displacement to apply, so the undisplaced instance
         // transform is returned.
         if( defaultView == null )
         {
            return InstanceTransform;
         }

         // When the view has no placement for this fingerprint, a placeholder built from four new
         // matrices is used so the property reads below do not fail.
         var displacedPlacement = defaultView.GetPlacement( Fingerprint ) ?? new PlacementInfo( new Matrix4x4(), new Matrix4x4(), new Matrix4x4(), new Matrix4x4() );

         // Returns only the displaced coordinate system, not composed with the instance transform,
         // unlike the two methods that follow.
         return displacedPlacement.CoordinateSystem ?? new Matrix4x4();
      }

      /// <summary>
      /// Same default-view search as above, but returns the displaced placement composed with this
      /// occurrence's instance transform.
      /// </summary>
      public Matrix4x4 GetDisplacedPlacementInDefaultView()
      {
         INamedView defaultView = null;

         foreach (var v in OwnerCadDoc.GetProduct().Views )
         {
            if( v.IsDefault )
            {
               defaultView = v;
            }
         }

         if( defaultView == null )
         {
            return InstanceTransform;
         }

         var displacedPlacement = defaultView.GetPlacement( Fingerprint ) ?? new PlacementInfo( new Matrix4x4(), new Matrix4x4(), new Matrix4x4(), new Matrix4x4() );
         var displacedPlacementMatrix = displacedPlacement.Placement;

         // A view entry with no placement matrix counts as not displaced, so the plain instance
         // transform is returned.
         if( displacedPlacementMatrix == null )
         {
            return InstanceTransform;
         }

         var placementInWcs = new Matrix4x4();
         placementInWcs.Set( displacedPlacementMatrix );
         // Multiplies the displaced placement by InstanceTransform, with the placement on the
         // left, and stores the product back into the same matrix.
         placementInWcs.Set( placementInWcs.Multiply( InstanceTransform ) );

         return placementInWcs;
      }

      /// <summary>
      /// Combines all three layers in the order CoordinateSystem, then Placement, then
      /// InstanceTransform, each step multiplying the running result on the right.
      /// </summary>
      public Matrix4x4 GetDisplacedTransformInDefaultView()
      {
         INamedView defaultView = null;

         foreach (var v in OwnerCadDoc.GetProduct().Views )
         {
            if( v.IsDefault )
            {
               defaultView = v;
            }
         }

         if( defaultView == null )
         {
            return InstanceTransform;
         }

         var displacedPlacement = defaultView.GetPlacement( Fingerprint ) ?? new PlacementInfo( new Matrix4x4(), new Matrix4x4(), new Matrix4x4(), new Matrix4x4() );

         var placementMatrix = displacedPlacement.Placement;

         if( placementMatrix == null )
         {
            return InstanceTransform;
         }

         // A missing coordinate system is replaced by a new default matrix so the composition
         // below can still run.
         var coordinateSystemMatrix = displacedPlacement.CoordinateSystem ?? new Matrix4x4();

         var partTransformInWcs = new Matrix4x4();
         partTransformInWcs.Set( coordinateSystemMatrix );
         partTransformInWcs.Set( partTransformInWcs.Multiply( placementMatrix ) );
         partTransformInWcs.Set( partTransformInWcs.Multiply( InstanceTransform ) );

         return partTransformInWcs;
      }

      // component that this occurrence refers to.
      public ICadDagComponent DagComponent
      {
         get
         {
            return dagComponent;
         }
         set
         {
            dagComponent = value;
         }
      }

      /// <summary>
      /// Represents an instance as defined within its parent assembly component definition
      /// </summary>
      public ICadInstance Instance
      {
         get
         {
            return parentAssemblyInstance;
         }
         set
         {
            parentAssemblyInstance = value;
         }
      }

      public bool IsDeleted
      {
         get
         {
            // Walks from this node up through every ancestor; for example, a part under a deleted
            // subassembly reports deleted even though its own instance is not.
            for (ICadComponentOccurrence node = this; node != null; node = node.Parent)
            {
               if (node.IsSelfDeleted)
               {
                  return true;
               }
            }

            return false;
         }
      }

      public bool IsSelfDeleted
      {
         // An occurrence with no placing instance can only be deleted through an ancestor.
         get { return Instance != null && Instance.IsDeleted; }
      }

      public bool IsStale
      {
         get
         {
            return isStale;
         }
         set
         {
            isStale = value;
         }
      }

      protected override ICoreFingerprint CreateFingerprint()
      {
         // The root occurrence gets a fixed root fingerprint; every other occurrence gets one
         // built from itself relative to the root, which the Find…ByFingerprint methods later cast
         // back to OccurrenceFingerprint.
         ICadAssemblyOccurrence rootOccurrence = OwnerCadDoc.GetProduct().RootOccurrence;
         if (this.Equals( rootOccurrence ))
         {
            return new RootOccurrenceFingerprint();
         }

         return new OccurrenceFingerprint( this, rootOccurrence );
      }

      protected override ICoreFingerprint CreateCgxFingerprint()
      {
         // Identity here comes from the core entity id alone, independent of the tree path used by
         // CreateFingerprint.
         return new EntityIdFingerprint( CoreEntityIdFactory.CreateCoreEntityId( this ) );
      }

      public Matrix4x4 GetFullyResolvedTransform()
      {
         Matrix4x4 result = new Matrix4x4();
         result.Set( InstanceTransform );

         // Starting from its own instance transform, the result is multiplied on the right by each
         // ancestor's transform going upward; for part P in assembly A in root R it is P·A·R,
         // using each level's InstanceTransform.
         for( ICadComponentOccurrence node = Parent; node != null; node = node.Parent )
         {
            result.Set( result.Multiply( node.InstanceTransform ) );
         }

         return result;
      }

      /// <summary>
      /// View-aware counterpart of GetFullyResolvedTransform, which swaps in displaced placements
      /// taken from an evaluated view wherever the view has one.
      /// </summary>
      public Matrix4x4 GetFullyResolvedTransformForView( IEvaluatedNamedView evalView )
      {
         Matrix4x4 result = new Matrix4x4();
         // This occurrence's own displacement is applied whenever the view reports a placement,
         // whatever its depth.
         PlacementInfo displacedPlacementInfo = evalView.GetPlacement( this );
         if( displacedPlacementInfo != null )
         {

            Matrix4x4 displacedPlacement = displacedPlacementInfo.Placement;

            Matrix4x4 partTransform = displacedPlacementInfo.CoordinateSystem.Multiply( displacedPlacement ).Multiply( InstanceTransform );

            result.Set( partTransform );
         }
         else
         {
            result.Set( InstanceTransform );
         }

         for( ICadComponentOccurrence node = Parent; node != null; node = node.Parent )
         {
            PlacementInfo assemblyDisplacedPlacementInfo = evalView.GetPlacement( node );

            // An ancestor's displacement is used only when that ancestor has a grandparent; for P
            // in A2 in A1 in root R, A2 is displaced if the view has a placement, while A1 (parent
            // R) and R itself always contribute plain instance transforms.
            if( assemblyDisplacedPlacementInfo != null
                && node.Parent != null && node.Parent.Parent != null )
            {
               Matrix4x4 assemblyDisplacedCoordinateSystem = assemblyDisplacedPlacementInfo.Placement;

               Matrix4x4 assemblyPartTransform = assemblyDisplacedPlacementInfo.CoordinateSystem.Multiply( assemblyDisplacedCoordinateSystem ).Multiply( node.InstanceTransform );

               result.Set( result.Multiply( assemblyPartTransform ) );
            }
            else
            {
               result.Set( result.Multiply( node.InstanceTransform ) );
            }
         }

         return result;
      }

      /// <summary>
      /// Creates the shared map on first use, then records which occurrence refers to the child's
      /// referenced entity.
      /// </summary>
      private void AddToChildMap( ICadChildOccurrence childOccurrence )
      {
         if( referencedEntityIdToChildOccurrenceMap == null )
         {
            referencedEntityIdToChildOccurrenceMap = new Dictionary<int, int>();
         }

         // Dictionary.Add throws ArgumentException if the referenced entity id is already present,
         // so two children of any registered kind cannot refer to the same entity under one
         // occurrence.
         referencedEntityIdToChildOccurrenceMap.Add( childOccurrence.ReferencedEntity.Id, childOccurrence.Id );
      }

      /// <summary>
      /// Each Add creates its collection on first use, stores the child and registers it in the
      /// reference map; AddViewOccurrence alone skips the map.
      /// </summary>
      public void AddGdtOccurrence( ICadGdtOccurrence gdtOccurrence )
      {
         if( gdtNodes == null )
         {
            gdtNodes = new FingerprintedCollection<ICadGdtOccurrence>();
         }

         gdtNodes.Add( gdtOccurrence );

         AddToChildMap( gdtOccurrence );
      }

      public void AddOverlayTextBoxOccurrence( ICadOverlayTextBoxOccurrence overlayTextBoxOccurrence )
      {
         if( overlayTextBoxNodes == null )
         {
            overlayTextBoxNodes = new FingerprintedCollection<ICadOverlayTextBoxOccurrence>();
         }

         overlayTextBoxNodes.Add( overlayTextBoxOccurrence );

         AddToChildMap( overlayTextBoxOccurrence );
      }

      public void AddSupplementalGeometryOccurrence( ICadSupplementalGeometryOccurrence supplementalOccurrence )
      {
         if( supplementalGeometryNodes == null )
         {
            supplementalGeometryNodes = new FingerprintedCollection<ICadSupplementalGeometryOccurrence>();
         }

         supplementalGeometryNodes.Add( supplementalOccurrence );

         AddToChildMap( supplementalOccurrence );
      }

      public void AddBodyOccurrence( ICadBodyOccurrence body )
      {
         if( bodyNodes == null )
         {
            bodyNodes = new FingerprintedCollection<ICadBodyOccurrence>();
         }

         bodyNodes.Add( body );

         AddToChildMap( body );
      }

      public void AddViewOccurrence( ICadViewOccurrence viewOccurrence )
      {
         if( viewNodes == null )
         {
            viewNodes = new FingerprintedCollection<ICadViewOccurrence>();
         }

         // Views are not registered in the reference map, so there is no lookup of a view
         // occurrence by the view it refers to.
         viewNodes.Add( viewOccurrence );
      }

      // enumerate all child nodes.
      public IEnumerable<ICadChildOccurrence> ChildNodes
      {
         get
         {
            // Order is GDT, views sorted by view id, supplemental geometry, bodies, then overlay
            // text boxes; each part is read through its getter, so empty kinds add nothing.
            return
               GdtNodes
                  .Concat<ICadChildOccurrence>( ViewNodes )
                  .Concat( SupplementalGeometryNodes )
                  .Concat( BodyNodes )
                  .Concat( OverlayTextBoxNodes );
         }
      }
      public IEnumerable<ICadGdtOccurrence> GdtNodes
      {
         get
         {
            if( gdtNodes == null )
            {
               return new ICadGdtOccurrence[] { };
            }

            return gdtNodes;
         }
      }

      public IEnumerable<ICadOverlayTextBoxOccurrence> OverlayTextBoxNodes
      {
         get
         {
            if( overlayTextBoxNodes == null )
            {
               return new ICadOverlayTextBoxOccurrence[] { };
            }

            return overlayTextBoxNodes;
         }
      }

      public SourceCadIdTrail SourceCadIdTrail
      {
         get
         {
            List<uint> uints = new List<uint>();
            // Collects source CAD ids from this node upward until a node without an instance is
            // reached; a single missing id anywhere on that path makes the whole trail null.
            for( ICadComponentOccurrence node = this; node.Instance != null; node = node.Parent )
            {
               uint? sourceCadId = node.Instance.SourceCadId;
               if( sourceCadId.HasValue )
               {
                  uints.Add( sourceCadId.Value );
               }
               else
               {
                  // no trail can exist since we do not have any source cad ids
                  return null;
               }
            }

            SourceCadIdTrail result = new SourceCadIdTrail();
            // Ids were gathered leaf first, so they are added in reverse to make the trail run
            // from the top down; for example, collected [7, 3] becomes the trail 3, 7, and a node
            // without an instance yields an empty trail.
            for( int i = uints.Count - 1; i >= 0; i-- )
            {
               result.AddId( uints[i] );
            }

            return result;
         }
      }

      public IEnumerable<ICadViewOccurrence> ViewNodes
      {
         get
         {
            if( viewNodes == null )
            {
               return new ICadViewOccurrence[] { };
            }

            // Unlike the other getters, views come back sorted by their view's Id, re-sorted
            // lazily on every enumeration.
            return viewNodes.OrderBy( o => o.View.Id );
         }
      }

      public IEnumerable<ICadSupplementalGeometryOccurrence> SupplementalGeometryNodes
      {
         get
         {
            if( supplementalGeometryNodes == null )
            {
               return new ICadSupplementalGeometryOccurrence[] { };
            }

            return supplementalGeometryNodes;
         }
      }

      public int GdtNodesCount
      {
         get
         {
            if( gdtNodes == null )
            {
               return 0;
            }

            return gdtNodes.Count;
         }
      }

      public int SupplementalGeometryNodesCount
      {
         get
         {
            if( supplementalGeometryNodes == null )
            {
               return 0;
            }

            return supplementalGeometryNodes.Count;
         }
      }

      public IEnumerable<ICadBodyOccurrence> BodyNodes
      {
         get
         {
            if( bodyNodes == null )
            {
               return new ICadBodyOccurrence[] { };
            }

            return bodyNodes;
         }
      }

      public int BodyNodesCount
      {
         get
         {
            if( bodyNodes == null )
            {
               return 0;
            }

            return bodyNodes.Count;
         }
      }

      public int ViewNodesCount
      {
         get
         {
            if( viewNodes == null )
            {
               return 0;
            }

            return viewNodes.Count;
         }
      }

      /// <summary>
      /// Retrieve an GD&amp;T occurrence by its id
      /// </summary>
      public ICadGdtOccurrence GetGdtOccurrenceById( int id )
      {
         if( gdtNodes == null )
         {
            return null;
         }

         return gdtNodes.FindByPrimaryId( id );
      }

      /// <summary>
      /// Retrieve an annotation text box occurrence by its id
      /// </summary>
      public ICadOverlayTextBoxOccurrence GetOverlayTextBoxOccurrenceById( int id )
      {
         if( overlayTextBoxNodes == null )
         {
            return null;
         }

         return overlayTextBoxNodes.FindByPrimaryId( id );
      }

      /// <summary>
      /// Retrieve an supplemental geometry occurrence by its id
      /// </summary>
      public ICadSupplementalGeometryOccurrence GetSupplementalGeometryOccurrenceById( int id )
      {
         if( supplementalGeometryNodes == null )
         {
            return null;
         }

         return supplementalGeometryNodes.FindByPrimaryId( id );
      }

      /// <summary>
      /// Retrieve an view occurrence by its id
      /// </summary>
      public ICadViewOccurrence GetViewOccurrenceById( int viewOccurrenceId )
      {
         if( viewNodes == null )
         {
            return null;
         }

         return viewNodes.FindByPrimaryId( viewOccurrenceId );
      }

      /// <summary>
      /// Retrieve a body occurrence by id
      /// </summary>
      public ICadBodyOccurrence GetBodyOccurrenceById( int bodyOccurrenceId )
      {
         if( bodyNodes == null )
         {
            return null;
         }

         return bodyNodes.FindByPrimaryId( bodyOccurrenceId );
      }

      /// <summary>
      /// Two-step lookup: the map turns the referenced entity id into an occurrence id, and that id
      /// is then resolved within the given collection, so a null map or collection, or an unmapped
      /// id, yields null.
      /// </summary>
      private T GetChildOccurrenceByReferencedEntityId<T>( int referencedEntityId, FingerprintedCollection<T> childNodes )
         where T : class, ICadChildOccurrence
      {
         if( referencedEntityIdToChildOccurrenceMap == null )
         {
            return null;
         }

         if( childNodes == null )
         {
            return null;
         }

         int occurrenceId;
         if(referencedEntityIdToChildOccurrenceMap.TryGetValue( referencedEntityId, out occurrenceId ))
         {
            return childNodes.FindByPrimaryId( occurrenceId );
         }

         return null;
      }

      public ICadGdtOccurrence GetGdtOccurrenceByGdtId( int gdtId )
      {
         return GetChildOccurrenceByReferencedEntityId( gdtId, gdtNodes );
      }

      public ICadSupplementalGeometryOccurrence GetSupplementalGeometryOccurrenceBySupplementalId( int supId )
      {
         return GetChildOccurrenceByReferencedEntityId( supId, supplementalGeometryNodes );
      }

      /// <summary>
      /// Retrieve the body occurrence whose body matches the input body id
      /// </summary>
      public ICadBodyOccurrence GetBodyOccurrenceByBodyId( int bodyId )
      {
         return GetChildOccurrenceByReferencedEntityId( bodyId, bodyNodes );
      }

      public ICadChildOccurrence GetChildOccurrenceById( int childOccurrenceId )
      {
         // Kinds are searched in the order GDT, overlay text box, supplemental geometry, body,
         // view, and the first non-null hit is returned, so an id present in two kinds resolves to
         // the earlier one.
         ICadChildOccurrence retVal = GetGdtOccurrenceById( childOccurrenceId );

         if( retVal != null )
            return retVal;

         retVal = GetOverlayTextBoxOccurrenceById( childOccurrenceId );

         if( retVal != null )
            return retVal;

         retVal = GetSupplementalGeometryOccurrenceById( childOccurrenceId );

         if( retVal != null )
            return retVal;

         retVal = GetBodyOccurrenceById( childOccurrenceId );

         if( retVal != null )
            return retVal;

         return GetViewOccurrenceById( childOccurrenceId );
      }

      public ICadOverlayTextBoxOccurrence GetOverlayTextBoxOccurrenceByOverlayTextBoxId( int overlayTextBoxId )
      {
         return GetChildOccurrenceByReferencedEntityId( overlayTextBoxId, overlayTextBoxNodes );
      }

      /// <summary>
      /// return a list of all the occurrences in the subtree not including this occurrence.
      /// </summary>
      /// <returns></returns>
      public IEnumerable<ICadOccurrence> GetSubtreeOccurrences()
      {
         List<ICadOccurrence> children = new List<ICadOccurrence>();
         // Result order per assembly is its direct component occurrences, then each of their
         // subtrees in turn, then this occurrence's own child occurrences last; this occurrence
         // itself is never included.
         AddSubtreeOccurrences( this, children );
         return children;
      }

      /// <summary>
      /// Memoizes subtree arrays by occurrence Id in a dictionary the caller owns; a cached array
      /// is returned as is on later calls, so the caller decides when to discard the dictionary.
      /// </summary>
      public ICadOccurrence[] GetSubtreeOccurrences( Dictionary<int, ICadOccurrence[]> occurrenceIdToSubTreeMap )
      {
         ICadOccurrence[] candidate;
         // TryGetValue leaves candidate null when the key is absent, which is the signal to
         // compute and store the subtree.
         occurrenceIdToSubTreeMap.TryGetValue( Id, out candidate );
         if( candidate == null )
         {
            candidate = GetSubtreeOccurrences().ToArray();
            occurrenceIdToSubTreeMap.Add( Id, candidate );
         }

         return candidate;
      }

      // Enumerates all the ancestors, starting with the root component occurrence.
      public IEnumerable<ICadOccurrence> GetAncestors()
      {
         // Recurses to the top, then appends each parent; for P in A in root R, R yields none, A
         // yields [R] and P yields [R, A].
         if( Parent == null )
         {
            return new List<ICadOccurrence>();
         }

         return Parent.GetAncestors().Concat( new[] { Parent } );
      }

      /// <summary>
      /// Enumerates all the component occurrences in the subassembly
      /// </summary>
      public IEnumerable<ICadComponentOccurrence> GetSubtreeComponentOccurrences()
      {
         List<ICadComponentOccurrence> children = new List<ICadComponentOccurrence>();
         AddSubtreeComponentOccurrences( this, children );
         return children;
      }

      /// <summary>
      /// find the matching occurrence whose fingerprint is given
      /// </summary>
      public ICadEntity FindGdtOccurrenceByFingerprint( GdtOccurrenceFingerprint gdtOccurrenceFingerprint )
      {
         if( gdtNodes == null )
         {
            return null;
         }

         // The given fingerprint is re-parented onto this occurrence's fingerprint before
         // searching, so a fingerprint taken from an equivalent occurrence elsewhere can match a
         // child here.
         GdtOccurrenceFingerprint fingerprint = gdtOccurrenceFingerprint.CloneWithNewParent( (OccurrenceFingerprint)Fingerprint );
         IList<ICadGdtOccurrence> occurrences = gdtNodes.FindByFingerprint( fingerprint );

         // When several children match, the first one returned by the collection is used.
         return occurrences.Count <= 0 ? null : occurrences[0];
      }

      /// <summary>
      /// find the matching occurrence whose fingerprint is given
      /// </summary>
      public ICadEntity FindOverlayTextBoxOccurrenceByFingerprint( OverlayTextBoxOccurrenceFingerprint overlayTextBoxOccurrenceFingerprint )
      {
         if( overlayTextBoxNodes == null )
         {
            return null;
         }

         OverlayTextBoxOccurrenceFingerprint fingerprint = overlayTextBoxOccurrenceFingerprint.CloneWithNewParent( (OccurrenceFingerprint)Fingerprint );
         IList<ICadOverlayTextBoxOccurrence> occurrences = overlayTextBoxNodes.FindByFingerprint( fingerprint );

         return occurrences.Count <= 0 ? null : occurrences[0];
      }

      /// <summary>
      /// find the matching occurrence whose fingerprint is given
      /// </summary>
      public ICadEntity FindSupplementalGeometryOccurrenceByFingerprint( SupplementalGeometryOccurrenceFingerprint supplementalGeometryOccurrenceFingerprint )
      {
         if( supplementalGeometryNodes == null )
         {
            return null;
         }

         SupplementalGeometryOccurrenceFingerprint fingerprint = supplementalGeometryOccurrenceFingerprint.CloneWithNewParent( (OccurrenceFingerprint)Fingerprint );
         IList<ICadSupplementalGeometryOccurrence> occurrences = supplementalGeometryNodes.FindByFingerprint( fingerprint );

         return occurrences.Count <= 0 ? null : occurrences[0];
      }

      /// <summary>
      /// find the matching occurrence whose fingerprint is given
      /// </summary>
      public ICadEntity FindViewOccurrenceByFingerprint( ViewOccurrenceFingerprint viewOccurrenceFingerprint )
      {
         if( viewNodes == null )
         {
            return null;
         }

         ViewOccurrenceFingerprint fingerprint = viewOccurrenceFingerprint.CloneWithNewParent( (OccurrenceFingerprint)Fingerprint );
         IList<ICadViewOccurrence> occurrences = viewNodes.FindByFingerprint( fingerprint );

         return occurrences.Count <= 0 ? null : occurrences[0];
      }

      /// <summary>
      /// Removes every stale child occurrence of each kind and returns the removed ones in the
      /// order GDT, supplemental geometry, bodies, views, overlay text boxes.
      /// </summary>
      public IEnumerable<ICadChildOccurrence> RemoveStaleChildOccurrences()
      {
         List<ICadChildOccurrence> retVal = new List<ICadChildOccurrence>();

         // Matches are copied into an array before removing, so the collection is not changed
         // while the Where query is still enumerating it.
         var gdtsToRemove = GdtNodes.Where( n => n.IsStale ).ToArray();
         var gdts = gdtsToRemove.Cast<ICadChildOccurrence>().ToList();
         foreach (var gdt in gdtsToRemove)
         {
            gdtNodes.RemoveById( gdt.Id );
            // The map entry must go too, or the lookup by referenced entity id would resolve to an
            // occurrence id that no longer exists.
            referencedEntityIdToChildOccurrenceMap.Remove( gdt.ReferencedEntity.Id );
         }
         retVal.AddRange( gdts );

         var supGeoms = SupplementalGeometryNodes.Where( n => n.IsStale ).Cast<ICadChildOccurrence>().ToList();
         foreach( var x in supGeoms )
         {
            supplementalGeometryNodes.RemoveById( x.Id );
            referencedEntityIdToChildOccurrenceMap.Remove( x.ReferencedEntity.Id );
         }
         retVal.AddRange( supGeoms );

         var bodies = BodyNodes.Where( n => n.IsStale ).Cast<ICadChildOccurrence>().ToList();
         foreach( var x in bodies )
         {
            bodyNodes.RemoveById( x.Id );
            referencedEntityIdToChildOccurrenceMap.Remove( x.ReferencedEntity.Id );
         }
         retVal.AddRange( bodies );

         // View occurrences were never put in the reference map, so only the collection is
         // updated.
         var views = ViewNodes.Where( n => n.IsStale ).Cast<ICadChildOccurrence>().ToList();
         foreach( var x in views )
         {
            viewNodes.RemoveById( x.Id );
         }
         retVal.AddRange( views );

         var overlayTextBoxes = OverlayTextBoxNodes.Where( n => n.IsStale ).Cast<ICadChildOccurrence>().ToList();
         foreach( var x in overlayTextBoxes )
         {
            overlayTextBoxNodes.RemoveById( x.Id );
            referencedEntityIdToChildOccurrenceMap.Remove( x.ReferencedEntity.Id );
         }
         retVal.AddRange( overlayTextBoxes );

         return retVal;
      }

      // helper function that adds the subtree occurrences to the list of nodes.
      private static void AddSubtreeOccurrences( ICadComponentOccurrence occurrence, List<ICadOccurrence> nodes )
      {
         // Only assembly occurrences have component children; a part adds just its own child
         // occurrences.
         var assemblyOccurrence = occurrence as ICadAssemblyOccurrence;
         if( assemblyOccurrence != null )
         {
            // Direct children are added before recursing, so each level's component occurrences
            // appear ahead of their descendants.
            nodes.AddRange( assemblyOccurrence.Nodes );

            foreach( ICadComponentOccurrence childNode in assemblyOccurrence.Nodes )
            {
               AddSubtreeOccurrences( childNode, nodes );
            }
         }

         nodes.AddRange( occurrence.ChildNodes );
      }

      /// <summary>
      /// Same traversal as AddSubtreeOccurrences but without child occurrences, so only component
      /// occurrences are collected.
      /// </summary>
      private static void AddSubtreeComponentOccurrences( ICadComponentOccurrence occurrence, List<ICadComponentOccurrence> nodes )
      {
         var assemblyOccurrence = occurrence as ICadAssemblyOccurrence;
         if( assemblyOccurrence != null )
         {
            nodes.AddRange( assemblyOccurrence.Nodes );

            foreach( ICadComponentOccurrence childNode in assemblyOccurrence.Nodes )
            {
               AddSubtreeComponentOccurrences( childNode, nodes );
            }
         }
      }
      /// <summary>
      /// Counts Parent hops up to the top: the root is 0, its direct children 1, and a part in a
      /// top-level subassembly 2.
      /// </summary>
      public int GetDepth()
      {
         int depth = 0;
         ICadComponentOccurrence node = this;
         while (node.Parent != null)
         {
            node = node.Parent;
            ++depth;
         }
         return depth;
      }

      public override DynamicObjectId UniqueId
      {
         // Identity is built from the component occurrence type id and the breadcrumb path.
         get { return new DynamicObjectId( ObjectType.Id, BreadCrumbPath ); }
      }

      /// <summary>
      /// This property is part of the implementation of <see cref="IDynamicObject" />.
      /// </summary>
      public override IDynamicObjectType ObjectType
      {
         get { return StandardDynamicObjectTypes.ComponentOccurrenceType; }
      }

      public IDynamicObjectWithHierarchy ParentDynamic
      {
         get
         {
            // Both the root and its direct children report no dynamic parent, so the root never
            // shows up as a parent in the dynamic hierarchy.
            if (Parent?.Parent == null)
            {
               return null;
            }

            return Parent;
         }
      }

      public IEnumerable<IDynamicObjectWithHierarchy> GetAllDescendants()
      {
         // Returns the same list as GetSubtreeOccurrences, including child occurrences such as
         // bodies and views alongside component occurrences.
         return GetSubtreeOccurrences();
      }

      /// Copy our imported attribute pairs over to the other component occurrence. We use this to aggregate values up the
      /// assembly tree.
      public void CopyImportedAttributesFromComponentOccurrence( CadDocComponentOccurrence other )
      {
         // Nothing is copied when the other occurrence has no imported attributes; existing
         // entries here are left untouched either way.
         if( other.importedAttributePairs != null )
         {
            Dictionary<DynamicAttributeId, AttributeInfo> pairsToCopy = other.importedAttributePairs;

            if( importedAttributePairs == null )
            {
               // Created with the source's count as capacity, since at least that many entries
               // will be added.
               importedAttributePairs = new Dictionary<DynamicAttributeId, AttributeInfo>( pairsToCopy.Count );
            }

            foreach( var pair in pairsToCopy )
            {
               // Removing before Add makes a key already present here be overwritten instead of
               // throwing, so the other occurrence's value always wins.
               if( importedAttributePairs.ContainsKey( pair.Key ) )
               {
                  importedAttributePairs.Remove( pair.Key );
               }

               AttributeInfo attributeInfoToCopy = pair.Value;
               // Each copy is a new AttributeInfo carrying the source value and ImportFinished
               // flag but this object's actionId, so the two occurrences do not share
               // AttributeInfo objects.
               importedAttributePairs.Add( pair.Key, new AttributeInfo( attributeInfoToCopy.Value, actionId ) { ImportFinished = attributeInfoToCopy.ImportFinished } );
            }
         }
      }
   }

}
