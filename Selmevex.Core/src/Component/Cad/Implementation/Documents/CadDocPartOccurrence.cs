/*
 * Represents one placed copy of a part inside an assembly occurrence tree. It is always a leaf, so
 * breadcrumb lookups only confirm that a path ends exactly here. Geometry, mesh and polygon
 * queries forward to the referenced part, and the centroid is moved into world space by the
 * occurrence's resolved transform. Collapse state comes from the parent assembly, and a view
 * override color takes the place of the occurrence's own override color when set.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Selmevex.Core.Component.Cad.Interfaces.Documents;
using Selmevex.Core.Component.Cad.Interfaces.Documents.Primitives;
using Selmevex.Core.Framework.Interfaces.DynamicObjectModel;
using Selmevex.Core.Framework.Interfaces.Utility;
using Selmevex.Core.Framework.Interfaces.Utility.Math;

namespace Selmevex.Core.Component.Cad.Implementation.Documents
{
    /// <summary>
    /// This is an instance of a part within an assembly. For good measure, it contains the
    /// BodyOccurrence Ids used by some export paths.
    /// </summary>
    [Serializable]
    public class CadDocPartOccurrence : CadDocComponentOccurrence, ICadPartOccurrence
    {
        /// <summary>
        /// The breadcrumb checks are given DagComponent.Id, so they rely on the base constructor
        /// having already received the part.
        /// </summary>
        internal CadDocPartOccurrence(ICadDocument inOwnerDoc, ICadPart inPart, CadDocBreadCrumbPath inBreadCrumb, string inName, ICadAssemblyOccurrence inTreeParent, ICadInstance inParentAssemblyInstance)
            : base(inOwnerDoc, inParentAssemblyInstance, inPart)
        {
            BreadCrumbPath = inBreadCrumb;
            Name = inName;
            Parent = inTreeParent;

            inBreadCrumb.VerifyLastId(DagComponent.Id);
            inBreadCrumb.VerifyLastIdIsNotRepeated();
        }

        /// <summary>
        /// Gets the type of this entity.
        /// </summary>
        public override EntityType TypeOfEntity
        {
            get
            {
                return Framework.Interfaces.Utility.EntityType.PartOccurrence;
            }
        }

        /// <summary>
        /// Leaf form of the assembly lookup. It checks instance slot d-1 and component slot d in
        /// the same layout, and succeeds only when both this path and the query end at d. A longer
        /// query returns null, since a part has no children to descend into.
        /// </summary>
        internal override CadDocComponentOccurrence FindByBreadCrumb(IList<int> inBreadCrumb, int inDepth)
        {
            if (inDepth >= BreadCrumb.Count || inDepth >= inBreadCrumb.Count)
            {
                return null;
            }

            if (inDepth > 0)
            {
                var breadCrumbValue = inBreadCrumb[inDepth - 1];
                if (BreadCrumb[inDepth - 1] != breadCrumbValue)
                {
                    return null;
                }
            }

            var currentValue = inBreadCrumb[inDepth];
            if (BreadCrumb[inDepth] != currentValue)
            {
                return null;
            }
            if (inDepth == BreadCrumb.Count - 1 && inDepth == (inBreadCrumb.Count - 1))
            {
                return this;
            }
            return null;
        }

        /// <summary>
        /// As in the assembly version, "*" matches any name in either slot. There is no descent, so
        /// the query must end at this part's depth.
        /// </summary>
        internal override CadDocComponentOccurrence FindByNamedBreadCrumb(string[] inBreadCrumbNames, int inDepth)
        {
            if (inDepth >= BreadCrumb.Count || inDepth >= inBreadCrumbNames.Length)
            {
                return null;
            }

            if (inDepth > 0)
            {
                string breadCrumbName = inBreadCrumbNames[inDepth - 1];
                // Here the instance step is checked against this occurrence's instance name, as
                // in the assembly version.
                if (breadCrumbName != "*" && Instance.Name != breadCrumbName)
                {
                    return null;
                }
            }

            string currentValue = inBreadCrumbNames[inDepth];
            string parentName = DagComponent.Name;
            if (currentValue != "*" && parentName != currentValue)
            {
                return null;
            }
            if (inDepth == BreadCrumb.Count - 1 && inDepth == (inBreadCrumbNames.Length - 1))
            {
                return this;
            }
            return null;
        }

        /// <summary>
        /// Takes the point MidPoint gives for the corners of the part's own bounding box, then maps
        /// it through this occurrence's full transform into world coordinates. Copies of one part
        /// at different placements therefore get different centroids.
        /// </summary>
        public override Point3d GetCentroidInWcs()
        {
            var referencedPartCentroid = ReferencedPart.BBox.Max.MidPoint(ReferencedPart.BBox.Min);
            return GetFullyResolvedTransform().Transform(referencedPartCentroid);
        }

        /// <summary>
        /// A part cannot collapse by itself, so coverage comes only from its ancestors. Parent must
        /// be set, because it is dereferenced without a check.
        /// </summary>
        public override bool IsCoveredByCollapseAssembly
        {
            get
            {
                // ancestors
                return Parent.IsCoveredByCollapseAssembly;
            }
        }

        /// <summary>
        /// Never a collapse root, because only an assembly flagged CollapseOnExport can start a
        /// collapse tree.
        /// </summary>
        public override bool IsRootOfCollapseTree
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// A part has no occurrence children, only the base ChildNodes.
        /// </summary>
        public override IEnumerable<IDynamicObjectWithHierarchy> GetChildren()
        {
            return ChildNodes;
        }

        public ICadPart ReferencedPart
        {
            get { return DagComponent as ICadPart; }
        }

        /// <summary>
        /// These forward to the referenced part without passing anything about this occurrence, so
        /// the placement of the occurrence plays no part in the result.
        /// </summary>
        public IPartMesh GetMesh()
        {
            return ReferencedPart.GetMesh();
        }

        public ICadSharableMeshData GetSharableMesh()
        {
            return ReferencedPart.GetSharableMesh();
        }

        public int CountUserDefinedPolygonsForPartInstance()
        {
            return ReferencedPart.CountUserDefinedPolygons();
        }

        /// <summary>
        /// Color stored per occurrence; it is shown only while ViewOverrideColor is null.
        /// </summary>
        private Color4f overrideColor;
        
        public Color4f OverrideColor
        {
            get { return overrideColor; }
            set { overrideColor = value; }
        }

        private Color4f viewOverrideColor;

        public Color4f ViewOverrideColor
        {
            get { return viewOverrideColor; }
            set { viewOverrideColor = value; }
        }

        public Color4f OverrideColorToDisplay
        {
            // The view override takes precedence when non-null. Otherwise OverrideColor is
            // returned, which may itself be null.
            get { return ViewOverrideColor != null ? ViewOverrideColor : OverrideColor; }
        }

        //Used for backward compatibility with legacy-style PartOccurrence only
        public int BodyOccurrenceIdToSupportLegacyStylePartOccurrence { get; set; }

        public override string ToString()
        {
            return String.Format(CultureInfo.InvariantCulture,"CadDocPartOccurrence {0}, id {1}", Name, Id);
        }
    }
}
