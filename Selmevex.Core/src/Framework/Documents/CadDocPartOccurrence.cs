/*
 * Models a part as a leaf of the assembly occurrence tree. It stores its breadcrumb path, name and
 * tree parent, and answers numeric or named path lookups only when the path ends exactly at
 * itself. Mesh and polygon queries pass through to the referenced part, while colour, opacity and
 * flashing overrides are kept per occurrence for display. Collapse-on-export status comes from the
 * parent chain.
 */
using Selmevex.Core.Framework.DynamicObjectModel;
using Selmevex.Core.Framework.Utility;
using Selmevex.Core.Framework.Utility.Math;
using Selmevex.Core.Framework.Primitives.Mesh;
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Selmevex.Core.Framework.Documents
{
    [Serializable]
    public class CadDocPartOccurrence : CadDocComponentOccurrence, ICadPartOccurrence
    {
        private Color4f overrideColor;
        private Color4f viewOverrideColor;
        private float? viewOverrideOpacity;
        private bool viewViewFlashing;

        /// <summary>
        /// The path is checked against the referenced part's id, since a part occurrence ends its
        /// path and cannot appear earlier in it.
        /// </summary>
        internal CadDocPartOccurrence(ICadDocument inOwnerDoc, 
                             ICadPart inPart, CadDocBreadCrumbPath inBreadCrumb, string inName, 
                             ICadAssemblyOccurrence inTreeParent, ICadInstance inParentAssemblyInstance)
            : base(inOwnerDoc, inParentAssemblyInstance, inPart)
        {
            BreadCrumbPath = inBreadCrumb;
            Name = inName;
            Parent = inTreeParent;

            inBreadCrumb.VerifyLastId(DagComponent.Id);
            inBreadCrumb.VerifyLastIdIsNotRepeated();
        }

        public override EntityType TypeOfEntity => EntityType.PartOccurrence;

        /// <summary>
        /// Paths alternate component ids and instance ids, and the assembly side recurses with
        /// depth plus two. With path [10, 3, 20] at depth 2, instance 3 must match BreadCrumb[1]
        /// and 20 must match BreadCrumb[2]. Because 2 is the last index of both, this part is
        /// returned.
        /// </summary>
        internal override CadDocComponentOccurrence FindByBreadCrumb(IList<int> inBreadCrumb, int inDepth)
        {
            if (inDepth >= BreadCrumb.Count || inDepth >= inBreadCrumb.Count)
            {
                return null;
            }

            if (inDepth > 0)
            {
                int parCrumb = inBreadCrumb[inDepth - 1];
                if (BreadCrumb[inDepth - 1] != parCrumb)
                {
                    return null;
                }
            }

            int crumb = inBreadCrumb[inDepth];
            if (BreadCrumb[inDepth] != crumb)
            {
                return null;
            }

            if (inDepth == BreadCrumb.Count - 1 && inDepth == inBreadCrumb.Count - 1)
            {
                return this;
            }

            // A part has no child occurrences, so a longer path cannot be resolved below it.
            return null;
        }

        /// <summary>
        /// Same walk as the numeric lookup. Names are compared instead of ids, and "*" matches any
        /// name at a step.
        /// </summary>
        internal override CadDocComponentOccurrence FindByNamedBreadCrumb(string[] inBreadCrumbNames, int inDepth)
        {
            if (inDepth >= BreadCrumb.Count || inDepth >= inBreadCrumbNames.Length)
            {
                return null;
            }

            if (inDepth > 0)
            {
                string parName = inBreadCrumbNames[inDepth - 1];
                // The instance step is checked against this occurrence's instance name, as in the
                // assembly version.
                if (parName != "*" && Instance.Name != parName)
                {
                    return null;
                }
            }

            string name = inBreadCrumbNames[inDepth];
            string dagName = DagComponent.Name;
            if (name != "*" && dagName != name)
            {
                return null;
            }

            if (inDepth == BreadCrumb.Count - 1 && inDepth == inBreadCrumbNames.Length - 1)
            {
                return this;
            }

            return null;
        }

        public override Vector3d GetCentroidInWcs()
        {
            // The bounding-box midpoint is taken in the part's own space and then mapped to world
            // space through the full chain of transforms.
            Vector3d centroidInObjectSpace = ReferencedPart.BBox.Max.MidPoint(ReferencedPart.BBox.Min);
            return GetFullyResolvedTransform().TransformPosition(centroidInObjectSpace);
        }

        /// <summary>
        /// A part never starts a collapse tree itself, so coverage depends only on its assembly
        /// ancestors.
        /// </summary>
        public override bool IsCoveredByCollapseAssembly => Parent.IsCoveredByCollapseAssembly;

        public override bool IsRootOfCollapseTree => false;

        public override IEnumerable<IDynamicObjectWithHierarchy> GetChildren() { return ChildNodes; }

        public ICadPart ReferencedPart => DagComponent as ICadPart;

        public PartMesh GetMesh()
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

        public Color4f OverrideColor
        {
            get { return overrideColor; }
            set { overrideColor = value; }
        }

        public Color4f ViewOverrideColor
        {
            get { return viewOverrideColor; }
            set { viewOverrideColor = value; }
        }

        /// <summary>
        /// A non-null view override takes precedence over the document-level override colour.
        /// </summary>
        public Color4f OverrideColorToDisplay => ViewOverrideColor ?? OverrideColor;

        public float? QueryViewOverrideOpacity
        {
            get { return viewOverrideOpacity; }
            set { viewOverrideOpacity = value; }
        }

        /// <summary>
        /// An explicit view opacity wins. Otherwise the alpha of the displayed colour is used. If
        /// both colours are null, the result is null.
        /// </summary>
        public float? OverrideOpacityToDisplay => QueryViewOverrideOpacity.HasValue ? viewOverrideOpacity : OverrideColorToDisplay?.A;

        public bool ViewFlashing
        {
            get { return viewViewFlashing; }
            set { viewViewFlashing = value; }
        }

        public int BodyOccurrenceIdToSupportLegacyStylePartOccurrence { get; set; }

        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "CadDocPartOccurrence {0}, id {1}", Name, Id);
        }
    }
}
