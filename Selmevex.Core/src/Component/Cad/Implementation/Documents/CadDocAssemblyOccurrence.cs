/*
 * Represents one placed copy of a subassembly in an assembly tree and holds its direct child
 * occurrences, indexed two ways: by occurrence id in a sorted map, and by the child's instance id
 * through a second map into the first. AddChild and RemoveChildNode keep both maps in step.
 * Lookups descend the tree. The numeric breadcrumb search jumps straight to the child named by
 * instance id, the named breadcrumb search tries every child with "*" as a wildcard, and the name
 * search walks depth-first counting matches. Collapse-on-export state is resolved by walking the
 * Parent chain upward.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Selmevex.Core.Component.Cad.Interfaces.Documents;
using Selmevex.Core.Framework.Interfaces.DynamicObjectModel;
using Selmevex.Core.Framework.Interfaces.Utility;
using Selmevex.Core.Framework.Interfaces.Utility.Math;

namespace Selmevex.Core.Component.Cad.Implementation.Documents
{
    /// <summary>
    /// An instance of a sub Assembly in an assembly layout tree.
    /// </summary>
    [Serializable]
    public class CadDocAssemblyOccurrence : CadDocComponentOccurrence, ICadAssemblyOccurrence
    {
        /// <summary>
        /// Children keyed by occurrence id. The sorted map makes Nodes, GetChildren and both name
        /// searches visit children in ascending id order, so which match comes "first" depends on
        /// the ids.
        /// </summary>
        private readonly SortedDictionary<int, ICadComponentOccurrence> occurrenceIdToChildOccurrenceMap
            = new SortedDictionary<int, ICadComponentOccurrence>();
        /// <summary>
        /// Secondary index from a child's instance id to its occurrence id. FindByBreadCrumb uses
        /// it to pick the one child a breadcrumb step names without scanning, so it must cover the
        /// same children as the map above.
        /// </summary>
        private readonly Dictionary<int, int> instanceIdToChildOccurrenceIdMap = new Dictionary<int, int>();

        /// <summary>
        /// Parent is null for a tree root, which is where the upward collapse walks stop.
        /// </summary>
        public CadDocAssemblyOccurrence(ICadDocument inOwnerDoc, ICadAssembly inAssembly,
            CadDocBreadCrumbPath breadCrumb,
            string name,
            ICadAssemblyOccurrence parent, ICadInstance inParentAssemblyInstance)
            : base(inOwnerDoc, inParentAssemblyInstance, inAssembly)
        {
            BreadCrumbPath = breadCrumb;
            Name = name;
            Parent = parent;
        }

        /// <summary>
        /// A child whose occurrence id is already present replaces the old entry. A second child
        /// with the same instance id takes over the instance index entry, while the earlier child
        /// stays in the occurrence map.
        /// </summary>
        public void AddChild(ICadComponentOccurrence child)
        {
            var occurrenceId = child.Id;
            occurrenceIdToChildOccurrenceMap[occurrenceId] = child;
            instanceIdToChildOccurrenceIdMap[child.Instance.Id] = occurrenceId;
        }

        private CadDocComponentOccurrence FindByName(string inSearchName, int inCount)
        {
            return FindByNameRef(inSearchName, ref inCount);
        }

        /// <summary>
        /// Depth-first search for the inCount-th (zero-based) occurrence named inSearchName,
        /// checking this node first and then its children in id order. inCount is passed by ref so
        /// every match anywhere in the tree decrements one shared counter. For example, with
        /// inCount 1 the first "Bolt" found drops it to 0 and the next "Bolt" is returned. A
        /// negative count returns null at once.
        /// </summary>
        private CadDocComponentOccurrence FindByNameRef(string inSearchName, ref int inCount)
        {
            if (inCount < 0)
            {
                return null;
            }
            if (Name == inSearchName)
            {
                if (inCount == 0)
                {
                    return this;
                }

                inCount -= 1;
            }

            foreach (CadDocComponentOccurrence child in occurrenceIdToChildOccurrenceMap.Values)
            {
                // Only part children are matched by name here. An assembly child matches its own
                // name inside the recursive call below, so it is not counted twice.
                if (child as CadDocPartOccurrence != null && child.Name == inSearchName)
                {
                    if (inCount == 0)
                    {
                        return child;
                    }

                    inCount -= 1;
                }

                var childAssembly = child as CadDocAssemblyOccurrence;
                if (childAssembly == null)
                {
                    continue;
                }
                // The counter is shared, so matches used up inside a subtree that returned nothing
                // still count against later siblings.
                var foundOccurrence = childAssembly.FindByNameRef(inSearchName, ref inCount);
                if (foundOccurrence != null)
                {
                    return foundOccurrence;
                }
            }
            return null;
        }

        public ICadComponentOccurrence FindByPath(IList<int> inBreadCrumb)
        {
            return FindByBreadCrumb(inBreadCrumb, 0);
        }

        /// <summary>
        /// Gets the type of this entity.
        /// </summary>
        public override EntityType TypeOfEntity
        {
            get
            {
                return Framework.Interfaces.Utility.EntityType.AssemblyOccurrence;
            }
        }

        /// <summary>
        /// Breadcrumbs hold component slots at even indexes and instance-id slots at odd ones, and
        /// each occurrence's BreadCrumb is the prefix leading to it. At depth d this checks
        /// instance slot d-1 and component slot d, then uses slot d+1 to pick a child and resumes
        /// there at d+2. For example, a root with BreadCrumb [10] and the query [10, 3, 20]: slot 0
        /// matches 10, instance 3 selects a child, and that child matches slots 1 and 2 and returns
        /// itself.
        /// </summary>
        internal override CadDocComponentOccurrence FindByBreadCrumb(IList<int> inBreadCrumb, int inDepth)
        {
            if (inDepth >= BreadCrumb.Count || inDepth >= inBreadCrumb.Count)
            {
                return null;
            }
            int currentValue;
            if (inDepth > 0)
            {
                var breadCrumbValue = inBreadCrumb[inDepth - 1];
                if (BreadCrumb[inDepth - 1] != breadCrumbValue)
                {
                    return null;
                }
            }
            currentValue = inBreadCrumb[inDepth];
            if (BreadCrumb[inDepth] != currentValue)
            {
                return null;
            }
            // A match needs both paths to end at this depth; a longer query carries on into a
            // child below.
            if (inDepth == BreadCrumb.Count - 1 && inDepth == (inBreadCrumb.Count - 1))
            {
                return this;
            }
            // A query that ends on an instance slot reaches the child at a depth past its end, so
            // the child returns null.
            if (inDepth < (inBreadCrumb.Count - 1))
            {
                var instanceId = inBreadCrumb[inDepth + 1];
                if (instanceIdToChildOccurrenceIdMap.ContainsKey(instanceId))
                {
                    var occurrence = ((CadDocComponentOccurrence) occurrenceIdToChildOccurrenceMap[instanceIdToChildOccurrenceIdMap[instanceId]]).FindByBreadCrumb(inBreadCrumb, inDepth + 2);
                    if (occurrence != null)
                    {
                        return occurrence;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Same slot layout as FindByBreadCrumb, but compared by name: odd slots against the
        /// instance name and even slots against the component name, with "*" matching any name.
        /// Names are not indexed, so every child is tried in id order and the first non-null result
        /// wins.
        /// </summary>
        internal override CadDocComponentOccurrence FindByNamedBreadCrumb(string[] inBreadCrumbNames, int inDepth)
        {
            if (inDepth >= BreadCrumb.Count || inDepth >= inBreadCrumbNames.Length)
            {
                return null;
            }
            string breadCrumbName;
            string currentValue;
            if (inDepth > 0)
            {
                breadCrumbName = inBreadCrumbNames[inDepth - 1];
                if (breadCrumbName != "*" && Instance.Name != breadCrumbName)
                {
                    return null;
                }
            }
            currentValue = inBreadCrumbNames[inDepth];
            breadCrumbName = DagComponent.Name;
            if (currentValue != "*" && breadCrumbName != currentValue)
            {
                return null;
            }
            if (inDepth == BreadCrumb.Count - 1 && inDepth == inBreadCrumbNames.Length - 1)
            {
                return this;
            }
            foreach (var childAsComponentOccurrence in occurrenceIdToChildOccurrenceMap.Values)
            {
                var foundOccurrence = ((CadDocComponentOccurrence)childAsComponentOccurrence).FindByNamedBreadCrumb(inBreadCrumbNames, inDepth + 2);
                if (foundOccurrence != null)
                {
                    return foundOccurrence;
                }
            }                    
            return null;
        }

        public override Point3d GetCentroidInWcs()
        {
            // The overriden implementation for each class returns a reasonable centroid for this node in WCS except for this
            // particular version.
            // Simply return a dummy centroid.
            return new Point3d(Math.PI,Math.PI,Math.PI);
        }

        /// <summary>
        /// True when this assembly or any assembly above it is flagged CollapseOnExport; the
        /// recursion ends at a null Parent.
        /// </summary>
        public override bool IsCoveredByCollapseAssembly
        {
            get
            {
                if (ReferencedAssembly.CollapseOnExport)
                {
                    return true;
                }
                // ancestors
                return Parent != null && Parent.IsCoveredByCollapseAssembly;

            }
        }

        /// <summary>
        /// True only for the topmost collapsing assembly on its branch: this one collapses and no
        /// ancestor assembly does. The loop stops at the first parent that is not an assembly
        /// occurrence.
        /// </summary>
        public override bool IsRootOfCollapseTree
        {
            get
            {
                if (!ReferencedAssembly.CollapseOnExport)
                {
                    return false;
                }
                for (var parentAssembly = Parent as ICadAssemblyOccurrence; parentAssembly != null;
                    parentAssembly = parentAssembly.Parent as ICadAssemblyOccurrence)
                {
                    if (parentAssembly.ReferencedAssembly.CollapseOnExport)
                    {
                        return false;
                    }
                }
                return true;
            }
        }

        /// <summary>
        /// Occurrence children come first, followed by the base ChildNodes.
        /// </summary>
        public override IEnumerable<IDynamicObjectWithHierarchy> GetChildren()
        {
            return Nodes.Cast<IDynamicObjectWithHierarchy>().Concat(ChildNodes);
        }

        /// <summary>
        /// Null when the referenced component is not an ICadAssembly.
        /// </summary>
        public ICadAssembly ReferencedAssembly
        {
            get { return DagComponent as ICadAssembly; }
        }

        public IEnumerable<ICadComponentOccurrence> Nodes
        {
            get { return occurrenceIdToChildOccurrenceMap.Values;  }
        }

        public int NodeCount
        {
            get
            { 
                return occurrenceIdToChildOccurrenceMap.Count; 
            }
        }

        /// <summary>
        /// Public entry for the counted name search. inCount is passed by value here, so the
        /// caller's variable is unchanged.
        /// </summary>
        public ICadComponentOccurrence SearchByName(string inSearchName, int inCount)
        {
            return FindByName(inSearchName, inCount);
        }

        /// <summary>
        /// Both indexes are cleared using the given occurrence's own ids. Dictionary.Remove ignores
        /// keys that are not present.
        /// </summary>
        public void RemoveChildNode(ICadComponentOccurrence occurrence)
        {
            occurrenceIdToChildOccurrenceMap.Remove(occurrence.Id);
            instanceIdToChildOccurrenceIdMap.Remove(occurrence.Instance.Id);
        }

        public override string ToString()
        {
            return String.Format(CultureInfo.InvariantCulture,"CadDocAssemblyOccurrence {0}, id {1}", Name, Id);
        }
    }
}
