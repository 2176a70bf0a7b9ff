using Selmevex.Core.Framework.DynamicObjectModel;
using Selmevex.Core.Framework.Utility;
using Selmevex.Core.Framework.Utility.Math;
using Selmevex.Core.Framework.Primitives.Mesh;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Selmevex.Core.Framework.Documents
{
    /// <summary>
    /// A ICadAssemblyOccurrence manifests a specific instance of a ICadAssembly.
    /// A specific instance of a ICadAssembly is a ICadComponentInstance. 
    /// So in the same way that a specific ICadPart instanceof some ICadPart is prepesented by an ICadAssemblyOccurrence with a function 
    /// ICadComponent, a part of an assembly is represented by a ICadAssemblyOccurrence with a function ICadPartOccurrence.
    /// </summary>
    [Serializable]
    public class CadDocAssemblyOccurrence : CadDocComponentOccurrence, ICadAssemblyOccurrence
    {
        /// <summary>
        /// Child occurrences keyed by occurrence id; the sorted order fixes the enumeration order
        /// of Nodes and of every search below, so name searches with a count are deterministic.
        /// </summary>
        private readonly SortedDictionary<int, ICadComponentOccurrence> occurrenceIdToChildOccurrenceMap =
            new SortedDictionary<int, ICadComponentOccurrence>();

        /// <summary>
        /// Maps a child's instance id to its occurrence id so a breadcrumb step, which holds
        /// instance ids, can reach the child without scanning. Must stay in step with the map
        /// above.
        /// </summary>
        private readonly Dictionary<int, int> instanceIdToChildOccurrenceIdMap = new Dictionary<int, int>();

        public CadDocAssemblyOccurrence(ICadDocument inOwnerDoc,
                               ICadAssembly inAssembly, CadDocBreadCrumbPath breadCrumb, string name,
                               ICadAssemblyOccurrence parent, ICadInstance inParentAssemblyInstance)
            : base(inOwnerDoc, inParentAssemblyInstance, inAssembly)
        {
            BreadCrumbPath = breadCrumb;
            Name = name;
            Parent = parent;
        }

        /// <summary>
        /// Adding a child with an existing occurrence id or instance id replaces the earlier entry
        /// rather than failing.
        /// </summary>
        public void AddChild(ICadComponentOccurrence child)
        {
            int occurrenceId = child.Id;
            occurrenceIdToChildOccurrenceMap[occurrenceId] = child;
            instanceIdToChildOccurrenceIdMap[child.Instance.Id] = occurrenceId;
        }

        /// <summary>
        /// Order matters to callers: for each child part, its non child-data nodes come before the
        /// part itself, then this assembly's own non child-data nodes come last.
        /// </summary>
        public List<ICadOccurrence> GetVisibilityChildren()
        {
            List<ICadOccurrence> visChildren = new List<ICadOccurrence>();

            foreach (ICadComponentOccurrence node in Nodes)
            {
                ICadPartOccurrence partOccurrence = node as ICadPartOccurrence;
                if (partOccurrence != null)
                {
                    foreach (var childNode in partOccurrence.ChildNodes.Where(childNode => childNode.TypeOfEntity != EntityType.ChildDataOccurrence))
                    {
                        visChildren.Add(childNode);
                    }
                }

                visChildren.Add(node);
            }

            foreach (var childNode in ChildNodes.Where(childNode => childNode.TypeOfEntity != EntityType.ChildDataOccurrence))
            {
                visChildren.Add(childNode);
            }

            return visChildren;
        }

        public override EntityType TypeOfEntity => EntityType.AssemblyOccurrence;

        /// <summary>
        /// The count is passed by value here, so the decrements made during the recursive search
        /// never leak back to the caller.
        /// </summary>
        private CadDocComponentOccurrence FindByName(string inSearchName, int inCount)
        {
            return FindByNameRef(inSearchName, ref inCount);
        }

        /// <summary>
        /// This version of the function:
        /// - takes a count as a reference so that it may decrement it
        /// - uses some recursion to avoid the need for starting over again at leaves of the node tree.
        /// </summary>
        private CadDocComponentOccurrence FindByNameRef(string inSearchName, ref int inCount)
        {
            // A negative count can never reach zero by decrementing, so nothing can match.
            if (inCount < 0)
            {
            	return null;
            }

            // This assembly counts as a candidate before its children. With count 2 and matches at
            // this assembly, a child part and a deeper part, the deeper part is returned.
            if (Name == inSearchName)
            {
                if (inCount == 0)
                {
                    return this;
                }

                inCount--;
            }

            // Part of this function is to look in the node tree and select a node matching provided string.
            // There is optimization here to shortcut the enumeration as soon as the requested element is pulled
            // but it does not know if there will be duplicate lookup values in the tree, so we can exit early anyway
            // if we find one that matches but is not the one requested.  In this way, the search may fail to find the 
            // object which would shortcut enumeration, but will not report incorrect data.
            foreach (CadDocComponentOccurrence occurrence in occurrenceIdToChildOccurrenceMap.Values)
            {
                // Only parts are tested here; child assemblies test their own name at the top of
                // their recursive call, so no occurrence is counted twice.
                if (occurrence is CadDocPartOccurrence && occurrence.Name == inSearchName)
                {
                    if (inCount == 0)
                    {
                        return occurrence;
                    }

                    inCount--;
                }

                CadDocAssemblyOccurrence cdao = occurrence as CadDocAssemblyOccurrence;
                if (cdao != null)
                {
                    // The shared count keeps falling across sibling subtrees, so an unsuccessful
                    // subtree still uses up the matches it passed.
                    CadDocComponentOccurrence found = cdao.FindByNameRef(inSearchName, ref inCount);
                    if (found != null)
                    {
                        return found;
                    }
                }
            }

            return null;
        }

        /// <inheritdoc />
        public ICadComponentOccurrence FindByPath(IList<int> inBreadCrumb)
        {
            return FindByBreadCrumb(inBreadCrumb, 0);
        }

        /// <summary>
        /// The breadcrumb alternates ids, with instance ids at odd positions, so each assembly
        /// level moves two steps deeper. Both this node's path and the query must cover the depth.
        /// </summary>
        internal override CadDocComponentOccurrence FindByBreadCrumb(IList<int> inBreadCrumb, int inDepth)
        {
            if (inDepth >= BreadCrumb.Count || inDepth >= inBreadCrumb.Count)
            {
                return null;
            }

            // Also checks the instance id that led here, so the same component reached through
            // another instance does not match.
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

            // Matches only when both paths end at this depth; a longer query continues into the
            // children.
            if (inDepth == BreadCrumb.Count - 1 && inDepth == inBreadCrumb.Count - 1)
            {
                return this;
            }

            if (inDepth + 1 < inBreadCrumb.Count)
            {
                int childInstanceId = inBreadCrumb[inDepth + 1];
                // An unknown instance id at the next step means no match here; no other child is
                // tried.
                if (instanceIdToChildOccurrenceIdMap.TryGetValue(childInstanceId, out int childOccurrenceId))
                {
                    var result = ((CadDocComponentOccurrence)occurrenceIdToChildOccurrenceMap[childOccurrenceId])
                        .FindByBreadCrumb(inBreadCrumb, inDepth + 2);

                    if (result != null)
                    {
                        return result;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Same two-step walk as the id search, using names. "*" matches any name at that position.
        /// Every child is tried in occurrence id order and the first hit wins.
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

            foreach (ICadComponentOccurrence occurrence in occurrenceIdToChildOccurrenceMap.Values)
            {
                var result = ((CadDocComponentOccurrence)occurrence).FindByNamedBreadCrumb(inBreadCrumbNames,
                         inDepth + 2);
                if (result != null)
                {
                    return result;
                }
            }

            return null;
        }

        public override Vector3d GetCentroidInWcs()
        {
            return new Vector3d(Math.PI, Math.PI, Math.PI);
        }

        /// <summary>
        /// True when this assembly or any ancestor is marked to collapse on export.
        /// </summary>
        public override bool IsCoveredByCollapseAssembly =>
            ReferencedAssembly.CollapseOnExport || Parent != null && Parent.IsCoveredByCollapseAssembly;

        /// <summary>
        /// True only for the topmost collapsing assembly on the path to the root; a collapsing
        /// ancestor makes this one an inner part of that collapse tree.
        /// </summary>
        public override bool IsRootOfCollapseTree
        {
            get
            {
                if (!ReferencedAssembly.CollapseOnExport)
                    return false;
                for (var p = Parent as ICadAssemblyOccurrence; p != null; p = p.Parent as ICadAssemblyOccurrence)
                {
                    if (p.ReferencedAssembly.CollapseOnExport)
                        return false;
                }

                return true;
            }
        }

        /// <summary>
        /// Occurrence children come first, followed by the other child nodes.
        /// </summary>
        public override IEnumerable<IDynamicObjectWithHierarchy> GetChildren() { return Nodes.Cast<IDynamicObjectWithHierarchy>().Concat(ChildNodes); }

        public ICadAssembly ReferencedAssembly => DagComponent as ICadAssembly;

        public IEnumerable<ICadComponentOccurrence> Nodes => occurrenceIdToChildOccurrenceMap.Values;

        public int NodeCount => occurrenceIdToChildOccurrenceMap.Count;

        public ICadComponentOccurrence SearchByName(string inSearchName, int inCount)
        {
            return FindByName(inSearchName, inCount);
        }

        /// <summary>
        /// Removes both index entries; leaving one behind would let breadcrumb searches reach a
        /// removed child.
        /// </summary>
        public void RemoveChildNode(ICadComponentOccurrence occurrence)
        {
            occurrenceIdToChildOccurrenceMap.Remove(occurrence.Id);
            instanceIdToChildOccurrenceIdMap.Remove(occurrence.Instance.Id);
        }

        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "CadDocAssemblyOccurrence {0}, id {1}", Name, Id);
        }
    }
}
