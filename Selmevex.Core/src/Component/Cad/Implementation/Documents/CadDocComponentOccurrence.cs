/*
 * Abstract base for one node of a CAD occurrence tree. It ties a DAG component to the assembly
 * instance that places it and to its parent assembly occurrence, and it owns the node's child
 * occurrences (GDT, view, supplemental geometry, body). Those children live in lazily created
 * fingerprinted collections, and a shared map from referenced entity id to child occurrence id
 * serves the by-entity lookups. World and view transforms come from walking the Parent chain and
 * composing each level's instance transform, optionally with a view placement and coordinate
 * system. Subtree queries recurse through assembly nodes, and stale-child removal keeps the
 * collections and the map in step.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Selmevex.Core.Component.Cad.Interfaces.Documents;
using Selmevex.Core.Component.Cad.Interfaces.Fingerprints;
using Selmevex.Core.Framework.Interfaces.DynamicObjectModel;
using Selmevex.Core.Framework.Interfaces.Utility;
using Selmevex.Core.Framework.Interfaces.Utility.Math;

namespace Selmevex.Core.Component.Cad.Implementation.Documents
{
    /// <summary>
    /// Subclasses supply breadcrumb search, centroid, collapse state and children; this base holds
    /// the shared tree, transform and child-occurrence logic.
    /// </summary>
    [Serializable]
    public abstract class CadDocComponentOccurrence : CadDocEntity,
                                                      ICadComponentOccurrence
    {
        /// <summary>
        /// Compared by reference against the product's root assembly in Matches.
        /// </summary>
        ICadDagComponent dagComponent;
        /// <summary>
        /// Tree parent, which is always an assembly occurrence because the Parent setter casts to
        /// that type; null for the root.
        /// </summary>
        ICadAssemblyOccurrence treeParent;
        /// <summary>
        /// Instance that places this occurrence inside its parent assembly; null gives the default
        /// matrix from InstanceTransform and ends the SourceCadIdTrail walk.
        /// </summary>
        ICadInstance parentAssemblyInstance;
        /// <summary>
        /// Flag set from outside; nothing in this class reads it to remove this occurrence itself.
        /// </summary>
        bool isStale;

        /// <summary>
        /// Each child collection stays null until its first Add, so every reader treats null as
        /// empty.
        /// </summary>
        FingerprintedCollection<ICadGdtOccurrence> gdtNodes;
        FingerprintedCollection<ICadViewOccurrence> viewNodes;
        FingerprintedCollection<ICadSupplementalGeometryOccurrence> supplementalGeometryNodes;
        FingerprintedCollection<ICadBodyOccurrence> bodyNodes;
        /// <summary>
        /// Maps ReferencedEntity.Id to child occurrence Id for GDT, supplemental geometry and body
        /// children only, and is shared by those three kinds; it is created on first use.
        /// </summary>
        Dictionary<int, int> referencedEntityIdToChildOccurrenceMap;

        internal abstract CadDocComponentOccurrence FindByBreadCrumb(IList<int> inBreadCrumb, int inDepth);

        internal abstract CadDocComponentOccurrence FindByNamedBreadCrumb(string[] inBreadCrumbNames, int inDepth);

        #region Constructors

        /// <summary>
        /// The tree parent is not set here and the breadcrumb starts as a new empty path, so
        /// subclasses must assign Parent and BreadCrumbPath.
        /// </summary>
        protected CadDocComponentOccurrence(ICadDocument inOwnerDoc, ICadInstance parentAssemblyInstance,
                                            ICadDagComponent dagComponent)
            : base(inOwnerDoc)
        {
            this.parentAssemblyInstance = parentAssemblyInstance;
            DagComponent = dagComponent;
        }

        #endregion Constructors

        #region ICadOccurrence Members

        public ICadComponentOccurrence Parent
        {
            get => treeParent;
            // The cast means assigning a component occurrence that is not an assembly throws
            // InvalidCastException; null is allowed.
            protected set => treeParent = (ICadAssemblyOccurrence)value;
        }

        public IList<int> BreadCrumb => breadCrumb.Path;

        private CadDocBreadCrumbPath breadCrumb = new CadDocBreadCrumbPath();

        public CadDocBreadCrumbPath BreadCrumbPath
        {
            get => breadCrumb;
            protected set => breadCrumb = value;
        }

        /// <summary>
        /// The breadcrumbs must be equal, and then either this is the product's root assembly
        /// component (same reference) or both parent instances have the same Id; outside the root
        /// case both instances must be non-null.
        /// </summary>
        public bool Matches(CadDocBreadCrumbPath path, ICadDagComponent occurrenceComponent,
                            ICadInstance parentInstance)
        {
            return breadCrumb.Equals(path) &&
                   ((dagComponent == occurrenceComponent && OwnerCadDoc.GetProduct().RootAssembly == dagComponent) ||
                    parentAssemblyInstance.Id == parentInstance.Id);
        }

        #endregion ICadOccurrence Members

        #region IChildOccurrence Members

        /// <summary>
        /// With no placing instance, as for the root, a freshly constructed matrix is returned
        /// instead of an instance transform.
        /// </summary>
        public Matrix4x4 InstanceTransform
        {
            get
            {
                if (parentAssemblyInstance == null)
                    return new Matrix4x4();
                return parentAssemblyInstance.Transform;
            }
        }

        /// <summary>
        /// Coordinate system of this occurrence in the default view, without the instance
        /// transform. The loop does not break, so with several default views the last one wins; no
        /// default view falls back to InstanceTransform.
        /// </summary>
        public Matrix4x4 GetDisplacedCoordinateSystemInDefaultView()
        {
            INamedView? defaultView = null;

            foreach (var view in OwnerCadDoc.GetProduct().Views)
            {
                if (view.IsDefault)
                {
                    defaultView = view;
                }
            }

            if (defaultView == null)
            {
                return InstanceTransform;
            }

            // A missing placement is replaced by a PlacementInfo built from four new matrices so
            // the property reads below have an object to work on.
            var placementInfo = defaultView.GetPlacement(Fingerprint) ?? new PlacementInfo(new Matrix4x4(), new Matrix4x4(), new Matrix4x4(), new Matrix4x4());
            var coordinateSystem = placementInfo.CoordinateSystem;

            if (coordinateSystem is null)
                return new Matrix4x4();

            return coordinateSystem;
        }

        /// <summary>
        /// Placement of this occurrence in the default view, multiplied by its instance transform;
        /// it falls back to InstanceTransform when there is no default view or no placement.
        /// </summary>
        public Matrix4x4 GetDisplacedPlacemantInDefaultView()
        {
            INamedView? defaultView = null;

            foreach (var view in OwnerCadDoc.GetProduct().Views)
            {
                if (view.IsDefault)
                {
                    defaultView = view;
                }
            }

            if (defaultView == null)
            {
                return InstanceTransform;
            }

            var placementInfo = defaultView.GetPlacement(Fingerprint) ?? new PlacementInfo(new Matrix4x4(), new Matrix4x4(), new Matrix4x4(), new Matrix4x4());
            var placement = placementInfo.Placement;

            if (placement == null)
            {
                return InstanceTransform;
            }
            else
            {
                Matrix4x4 placementAndInstanceTransforms = new Matrix4x4();
                placementAndInstanceTransforms.Set(placement);
                // The product placement × InstanceTransform is written back into the same matrix.
                placementAndInstanceTransforms.Set(placementAndInstanceTransforms.Multiply(InstanceTransform));

                return placementAndInstanceTransforms;
            }
        }

        /// <summary>
        /// Full default-view transform: coordinateSystem × placement × InstanceTransform. Without a
        /// default view or placement, InstanceTransform alone is returned even if a coordinate
        /// system exists.
        /// </summary>
        public Matrix4x4 GetDisplacedTransformInDefaultView()
        {
            INamedView? defaultView = null;

            foreach (var view in OwnerCadDoc.GetProduct().Views)
            {
                if (view.IsDefault)
                {
                    defaultView = view;
                }
            }

            if (defaultView == null)
            {
                return InstanceTransform;
            }

            var placementInfo = defaultView.GetPlacement(Fingerprint) ?? new PlacementInfo(new Matrix4x4(), new Matrix4x4(), new Matrix4x4(), new Matrix4x4());
            var placement = placementInfo.Placement;

            if (placement == null)
            {
                return InstanceTransform;
            }

            // A missing coordinate system is replaced by a new matrix, so only placement and
            // instance transform shape the result.
            var coordinateSystem = placementInfo.CoordinateSystem ?? new Matrix4x4();

            Matrix4x4 placementInAssembly = new Matrix4x4();
            placementInAssembly.Set(coordinateSystem);

            placementInAssembly.Set(placementInAssembly.Multiply(placement));
            placementInAssembly.Set(placementInAssembly.Multiply(InstanceTransform));

            return placementInAssembly;
        }

        public ICadDagComponent DagComponent
        {
            get => dagComponent;
            set => dagComponent = value;
        }

        public ICadInstance Instance
        {
            get => parentAssemblyInstance;
            set => parentAssemblyInstance = value;
        }

        /// <summary>
        /// Returns true if this occurrence is removed from the tree.
        /// This is determined by whether or not this node, or any of its ancestors
        /// has been removed, i.e. visitor.removeChild was called on them.
        /// For each of these removed ancestors, SelfDeleted should equal true.
        /// </summary>
        public bool IsDeleted
        {
            get
            {
                // The walk starts at this node, so the node's own flag counts. The root normally
                // has no instance and never reports itself deleted.
                for (ICadComponentOccurrence occ = this; occ != null; occ = occ.Parent)
                {
                    if (occ.IsSelfDeleted)
                    {
                        return true;
                    }
                }

                return false;
            }
        }

        /// <summary>
        /// Returns true if the occurrence was removed from the tree with
        /// visitor.removeChild.
        /// If this returns true, IsDeleted() should also return true
        /// unless "this" is the root occurrence.
        /// </summary>
        public bool IsSelfDeleted => Instance != null && Instance.IsDeleted;

        /// <summary>
        /// Returns true if this occurence has been tagged as stale.
        /// </summary>
        public bool IsStale
        {
            get => isStale;
            set => isStale = value;
        }

        #endregion IChildOccurrence Members

        /// <summary>
        /// The root gets a RootOccurrenceFingerprint; every other occurrence gets a fingerprint
        /// built from itself and the root.
        /// </summary>
        protected override ICoreFingerprint CreateFingerprint()
        {
            var root = OwnerCadDoc.GetProduct().RootOccurrence;

            if (Equals(root))
            {
                return new RootOccurrenceFingerprint();
            }

            return new OccurrenceFingerprint(this, root);
        }

        protected override ICoreFingerprint CreateCgxFingerprint()
        {
            return new EntityIdFingerprint(CoreEntityIdFactory.CreateCoreEntityId(this));
        }

        /// <summary>
        /// Composes transforms from this node upward: for D under C under B under root A the result
        /// is D.I × C.I × B.I × A.I, where the root contributes its default matrix.
        /// </summary>
        public Matrix4x4 GetFullyResolvedTransform()
        {
            var transform = new Matrix4x4();
            transform.Set(InstanceTransform);

            for (var current = Parent; current != null; current = current.Parent)
            {
                transform.Set(transform.Multiply(current.InstanceTransform));
            }

            return transform;
        }

        /// <summary>
        /// Same upward composition, but view placements are used for this node and for ancestors
        /// that have a grandparent. For D under C under B under root A, D and C use CS × placement
        /// × instance when the view has a placement, while B (child of root) and A use their plain
        /// instance transforms.
        /// </summary>
        public Matrix4x4 GetFullyResolvedTransformForView(IEvaluatedNamedView evalView)
        {
            var transform = new Matrix4x4();

            // With no placement for this node, only its instance transform is used.
            PlacementInfo? info = evalView.GetPlacement(this);
            if (info != null)
            {
                Matrix4x4 placement = info.Placement;
                Matrix4x4 coordinateSystem = info.CoordinateSystem;
                Matrix4x4 resultingPlacement = coordinateSystem.Multiply(placement).Multiply(InstanceTransform);
                transform.Set(resultingPlacement);
            }
            else
            {
                transform.Set(InstanceTransform);
            }

            for (var current = Parent; current != null; current = current.Parent)
            {
                PlacementInfo? parentInfo = evalView.GetPlacement(current);
                // The double parent check leaves out the root and its direct children, so their
                // view placements are never applied here.
                if (parentInfo != null && current.Parent != null && current.Parent.Parent != null)
                {
                    Matrix4x4 placement = parentInfo.Placement;
                    Matrix4x4 coordinateSystem = parentInfo.CoordinateSystem;
                    Matrix4x4 resultingPlacement = coordinateSystem.Multiply(placement).Multiply(current.InstanceTransform);
                    transform.Set(transform.Multiply(resultingPlacement));
                }
                else
                {
                    transform.Set(transform.Multiply(current.InstanceTransform));
                }
            }

            return transform;
        }

        /// <summary>
        /// Dictionary.Add throws on a duplicate key, so two children of this occurrence cannot
        /// reference the same entity id; callers add to the typed collection first.
        /// </summary>
        void AddToChildMap(ICadChildOccurrence childOccurrence)
        {
            if (referencedEntityIdToChildOccurrenceMap == null)
                referencedEntityIdToChildOccurrenceMap = new Dictionary<int, int>();
            referencedEntityIdToChildOccurrenceMap.Add(childOccurrence.ReferencedEntity.Id, childOccurrence.Id);
        }

        public void AddGdtOccurrence(ICadGdtOccurrence gdtOccurrence)
        {
            if (gdtNodes == null)
                gdtNodes = new FingerprintedCollection<ICadGdtOccurrence>();
            gdtNodes.Add(gdtOccurrence);
            AddToChildMap(gdtOccurrence);
        }

        public void AddSupplementalGeometryOccurrence(ICadSupplementalGeometryOccurrence supplementalOccurrence)
        {
            if (supplementalGeometryNodes == null)
                supplementalGeometryNodes = new FingerprintedCollection<ICadSupplementalGeometryOccurrence>();
            supplementalGeometryNodes.Add(supplementalOccurrence);
            AddToChildMap(supplementalOccurrence);
        }

        public void AddBodyOccurrence(ICadBodyOccurrence body)
        {
            if (bodyNodes == null)
                bodyNodes = new FingerprintedCollection<ICadBodyOccurrence>();
            bodyNodes.Add(body);
            AddToChildMap(body);
        }

        /// <summary>
        /// View occurrences are not put in the referenced-entity map and can only be found by their
        /// own id or by fingerprint.
        /// </summary>
        public void AddViewOccurrence(ICadViewOccurrence viewOccurrence)
        {
            if (viewNodes == null)
                viewNodes = new FingerprintedCollection<ICadViewOccurrence>();
            viewNodes.Add(viewOccurrence);
        }

        /// <summary>
        /// Order is GDT, views (sorted by view id), supplemental geometry, then bodies; never null
        /// because each property substitutes an empty array.
        /// </summary>
        public IEnumerable<ICadChildOccurrence> ChildNodes =>
            GdtNodes.Concat<ICadChildOccurrence>(ViewNodes).Concat(SupplementalGeometryNodes).Concat(BodyNodes);

        public IEnumerable<ICadGdtOccurrence> GdtNodes => gdtNodes ?? new ICadGdtOccurrence[] { };

        /// <summary>
        /// Returns the SourceCadIdTrail for the instance of this object.  Will be null
        /// if any instance in the tree does not have a SourceCadId mapping.
        /// </summary>
        public SourceCadIdTrail SourceCadIdTrail
        {
            get
            {
                bool allInstancesHadSourceCadIds = true;
                List<uint> traillist = new List<uint>();
                // Ids are gathered from this node up to the first occurrence without an instance,
                // normally the root. The first missing SourceCadId aborts the walk and yields
                // null; a node with no instance returns an empty trail.
                for (ICadComponentOccurrence occurrence = this;
                     occurrence.Instance != null;
                     occurrence = occurrence.Parent)
                {
                    var sourceCadId = occurrence.Instance.SourceCadId;
                    if (sourceCadId != null)
                    {
                        traillist.Add(sourceCadId.Value);
                    }
                    else
                    {
                        allInstancesHadSourceCadIds = false;
                        break;
                    }
                }

                if (allInstancesHadSourceCadIds)
                {
                    return GenerateStandardSourceTrail(traillist);
                }

                return null;
            }
        }

        /// <summary>
        /// Reverses the leaf-to-root list into root-to-leaf order: with a leaf id 7 under a parent
        /// id 3, the list [7, 3] becomes a trail of 3 then 7.
        /// </summary>
        private SourceCadIdTrail? GenerateStandardSourceTrail(List<uint> traillist)
        {
            SourceCadIdTrail trail = new SourceCadIdTrail();
            for (int current = traillist.Count - 1; current >= 0; --current)
            {
                trail.AddId(traillist[current]);
            }

            return trail;
        }

        public IEnumerable<ICadViewOccurrence> ViewNodes
        {
            get
            {
                if (viewNodes == null)
                {
                    return new ICadViewOccurrence[] { };
                }
                // Sorting is deferred, so every enumeration sorts the current contents again by
                // View.Id.
                return viewNodes.OrderBy(o => o.View.Id);
            }
        }

        public IEnumerable<ICadSupplementalGeometryOccurrence> SupplementalGeometryNodes =>
            supplementalGeometryNodes ?? new ICadSupplementalGeometryOccurrence[] { };

        public int GdtNodesCount => gdtNodes == null ? 0 : gdtNodes.Count;

        public int SupplementalGeometryNodesCount => supplementalGeometryNodes == null ? 0 : supplementalGeometryNodes.Count;

        public IEnumerable<ICadBodyOccurrence> BodyNodes => bodyNodes ?? new ICadBodyOccurrence[] { };

        public int BodyNodesCount => bodyNodes == null ? 0 : bodyNodes.Count;

        public int ViewNodesCount => viewNodes == null ? 0 : viewNodes.Count;

        /// <summary>
        /// Looks up by the child occurrence's own id, unlike GetGdtOccurrenceByGdtId, which goes
        /// through the referenced entity id.
        /// </summary>
        public ICadGdtOccurrence GetGdtOccurrenceById(int id)
        {
            if (gdtNodes == null)
                return null;
            return gdtNodes.FindByPrimaryId(id);
        }

        public ICadSupplementalGeometryOccurrence GetSupplementalGeometryOccurrenceById(int id)
        {
            if (supplementalGeometryNodes == null)
                return null;
            return supplementalGeometryNodes.FindByPrimaryId(id);
        }

        public ICadViewOccurrence GetViewOccurrenceById(int viewOccurrenceId)
        {
            if (viewNodes == null)
                return null;
            return viewNodes.FindByPrimaryId(viewOccurrenceId);
        }

        public ICadBodyOccurrence GetBodyOccurrenceById(int bodyOccurrenceId)
        {
            if (bodyNodes == null)
                return null;
            return bodyNodes.FindByPrimaryId(bodyOccurrenceId);
        }

        /// <summary>
        /// The shared map turns the entity id into a child occurrence id, which is then searched
        /// only in the passed collection; a null map or null collection returns null.
        /// </summary>
        T GetChildOccurrenceByReferencedEntityId<T>(int referencedEntityId, FingerprintedCollection<T> childNodes)
            where T : class, ICadChildOccurrence
        {
            if (referencedEntityIdToChildOccurrenceMap == null)
                return null;

            if (childNodes == null)
                return null;

            int occId;
            if (referencedEntityIdToChildOccurrenceMap.TryGetValue(referencedEntityId, out occId))
                return childNodes.FindByPrimaryId(occId);

            return null;
        }

        public ICadGdtOccurrence GetGdtOccurrenceByGdtId(int gdtId)
        {
            return GetChildOccurrenceByReferencedEntityId(gdtId, gdtNodes);
        }

        public ICadSupplementalGeometryOccurrence GetSupplementalGeometryOccurrenceBySupplementalId(int supId)
        {
            return GetChildOccurrenceByReferencedEntityId(supId, supplementalGeometryNodes);
        }

        public ICadBodyOccurrence GetBodyOccurrenceByBodyId(int bodyId)
        {
            return GetChildOccurrenceByReferencedEntityId(bodyId, bodyNodes);
        }

        /// <summary>
        /// Kinds are tried in the order GDT, supplemental geometry, body, view, so if ids coincide
        /// across kinds the earlier kind is returned.
        /// </summary>
        public ICadChildOccurrence GetChildOccurrenceById(int childOccurrenceId)
        {
            ICadChildOccurrence occurrence = GetGdtOccurrenceById(childOccurrenceId);
            if (occurrence != null)
                return occurrence;

            occurrence = GetSupplementalGeometryOccurrenceById(childOccurrenceId);
            if (occurrence != null)
                return occurrence;

            occurrence = GetBodyOccurrenceById(childOccurrenceId);
            if (occurrence != null)
                return occurrence;

            return GetViewOccurrenceById(childOccurrenceId);
        }

        /// <summary>
        /// This node itself is excluded; child occurrences of every visited node are included.
        /// </summary>
        public IEnumerable<ICadOccurrence> GetSubtreeOccurrences()
        {
            var nodes = new List<ICadOccurrence>();
            AddSubtreeOccurrences(this, nodes);
            return nodes;
        }

        /// <summary>
        /// Caches the subtree array per occurrence Id in a caller-owned dictionary. A cached entry
        /// is returned as is and does not reflect later tree changes unless the caller clears it.
        /// </summary>
        public ICadOccurrence[] GetSubtreeOccurrences(Dictionary<int, ICadOccurrence[]> occurrenceIdToSubTreeMap)
        {
            occurrenceIdToSubTreeMap.TryGetValue(Id, out ICadOccurrence[] nodes);
            if (nodes == null)
            {
                nodes = GetSubtreeOccurrences().ToArray();
                occurrenceIdToSubTreeMap.Add(Id, nodes);
            }
            return nodes;
        }

        /// <summary>
        /// Unlike GetSubtreeOccurrences, no GDT, view, supplemental or body children are included.
        /// </summary>
        public IEnumerable<ICadComponentOccurrence> GetSubtreeComponentOccurrences()
        {
            var nodes = new List<ICadComponentOccurrence>();
            AddSubtreeComponentOccurrences(this, nodes);
            return nodes;
        }

        public ICadEntity FindGdtOccurrenceByFingerprint(GdtOccurrenceFingerprint gdtOccurrenceFingerprint)
        {
            if (gdtNodes == null)
                return null;

            // The searched fingerprint is rebased onto this occurrence's fingerprint first, so a
            // fingerprint taken under another parent can still match a child here; the first match
            // wins.
            GdtOccurrenceFingerprint switched =
                gdtOccurrenceFingerprint.CloneWithNewParent((OccurrenceFingerprint)Fingerprint);
            IList<ICadGdtOccurrence> gdtOcc = gdtNodes.FindByFingerprint(switched);
            if (gdtOcc.Count > 0)
            {
                return gdtOcc[0];
            }

            return null;
        }

        public ICadEntity FindSupplementalGeometryOccurrenceByFingerprint(
            SupplementalGeometryOccurrenceFingerprint supplementalGeometryOccurrenceFingerprint)
        {
            if (supplementalGeometryNodes == null)
                return null;

            // Rebased onto this occurrence like the GDT search; only the first match is returned.
            SupplementalGeometryOccurrenceFingerprint switched =
                supplementalGeometryOccurrenceFingerprint.CloneWithNewParent((OccurrenceFingerprint)Fingerprint);
            IList<ICadSupplementalGeometryOccurrence> supOcc = supplementalGeometryNodes.FindByFingerprint(switched);
            if (supOcc.Count > 0)
            {
                return supOcc[0];
            }

            return null;
        }

        public ICadEntity FindViewOccurrenceByFingerprint(ViewOccurrenceFingerprint viewOccurrenceFingerprint)
        {
            if (viewNodes == null)
                return null;

            // Rebased onto this occurrence like the GDT search; only the first match is returned.
            ViewOccurrenceFingerprint switched =
                viewOccurrenceFingerprint.CloneWithNewParent((OccurrenceFingerprint)Fingerprint);
            IList<ICadViewOccurrence> viewOcc = viewNodes.FindByFingerprint(switched);
            if (viewOcc.Count > 0)
            {
                return viewOcc[0];
            }

            return null;
        }

        /// <summary>
        /// Each kind's stale children are copied to an array or list before removal so the
        /// collection is not modified while it is enumerated. Map entries are dropped with them;
        /// the map must exist whenever a mapped collection has items, which the Add methods ensure.
        /// The result lists GDT, supplemental geometry, body, then view removals.
        /// </summary>
        public IEnumerable<ICadChildOccurrence> RemoveStaleChildOccurrences()
        {
            List<ICadChildOccurrence> allRemoved = new List<ICadChildOccurrence>();
            ICadChildOccurrence[] removed = GdtNodes.Where(n => n.IsStale).ToArray();
            var removedCast = removed.Cast<ICadChildOccurrence>().ToList();
            foreach (ICadGdtOccurrence occ in removed)
            {
                gdtNodes.RemoveById(occ.Id);
                referencedEntityIdToChildOccurrenceMap.Remove(occ.ReferencedEntity.Id);
            }

            allRemoved.AddRange(removedCast);

            removedCast = SupplementalGeometryNodes.Where(n => n.IsStale).Cast<ICadChildOccurrence>().ToList();
            foreach (ICadSupplementalGeometryOccurrence occ in removedCast)
            {
                supplementalGeometryNodes.RemoveById(occ.Id);
                referencedEntityIdToChildOccurrenceMap.Remove(occ.ReferencedEntity.Id);
            }

            allRemoved.AddRange(removedCast);

            removedCast = BodyNodes.Where(n => n.IsStale).Cast<ICadChildOccurrence>().ToList();
            foreach (ICadBodyOccurrence occ in removedCast)
            {
                bodyNodes.RemoveById(occ.Id);
                referencedEntityIdToChildOccurrenceMap.Remove(occ.ReferencedEntity.Id);
            }

            allRemoved.AddRange(removedCast);

            // ToList runs the deferred sort before viewNodes is changed; views have no map entry
            // to remove.
            removedCast = ViewNodes.Where(n => n.IsStale).Cast<ICadChildOccurrence>().ToList();
            foreach (ICadChildOccurrence occ in removedCast)
            {
                viewNodes.RemoveById(occ.Id);
            }

            allRemoved.AddRange(removedCast);

            return allRemoved;
        }

        /// <summary>
        /// For an assembly, all direct nodes are appended before recursing, so for children B and C
        /// the order is B, C, B's subtree, C's subtree, and then this node's own child occurrences.
        /// </summary>
        static void AddSubtreeOccurrences(ICadComponentOccurrence occurrence, List<ICadOccurrence> nodes)
        {
            if (occurrence is ICadAssemblyOccurrence assembly)
            {
                nodes.AddRange(assembly.Nodes);
                foreach (var child in assembly.Nodes)
                {
                    AddSubtreeOccurrences(child, nodes);
                }
            }

            nodes.AddRange(occurrence.ChildNodes);
        }

        static void AddSubtreeComponentOccurrences(ICadComponentOccurrence occurrence, List<ICadComponentOccurrence> nodes)
        {
            if (occurrence is ICadAssemblyOccurrence assembly)
            {
                nodes.AddRange(assembly.Nodes);
                foreach (var child in assembly.Nodes)
                {
                    AddSubtreeComponentOccurrences(child, nodes);
                }
            }
        }

        /// <summary>
        /// The root has depth 0 and its direct children depth 1.
        /// </summary>
        public int GetDepth()
        {
            int depth = 0;
            ICadComponentOccurrence curr = this;
            while (curr.Parent != null)
            {
                curr = curr.Parent;
                depth++;
            }
            return depth;
        }

        /// <summary>
        /// Built from the type id and breadcrumb path, so occurrences with equal breadcrumbs get
        /// equal ids.
        /// </summary>
        public override DynamicObjectId UniqueId => new DynamicObjectId(ObjectType.Id, BreadCrumbPath);
        public override IDynamicObjectType ObjectType => Framework.Implementation.DynamicObjectModel.StandardDynamicObjectTypes.ComponentOccurrenceType;
        /// <summary>
        /// Returns null both for the root and for direct children of the root, which makes the
        /// latter top-level in the dynamic hierarchy.
        /// </summary>
        public IDynamicObjectWithHierarchy? ParentDynamic => Parent?.Parent is null ? null : Parent;
        public abstract Point3d GetCentroidInWcs();
        public abstract bool IsCoveredByCollapseAssembly { get; }
        public abstract bool IsRootOfCollapseTree { get; }
        public abstract IEnumerable<IDynamicObjectWithHierarchy> GetChildren();
        /// <summary>
        /// Includes child occurrences such as GDT and bodies, not only component occurrences.
        /// </summary>
        public IEnumerable<IDynamicObjectWithHierarchy> GetAllDescendants()
        {
            return GetSubtreeOccurrences();
        }

    }
}
