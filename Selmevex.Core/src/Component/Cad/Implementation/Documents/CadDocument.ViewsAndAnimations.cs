/*
 * Keeps the document's process and inspection planning, its animation sequences, its user-defined
 * views and query state, and its parts and occurrences. Assigning either planning object clears
 * and rebuilds a shared standard dynamic object type from that planning. Animations live in two
 * collections that are kept in step: a lookup keyed by sequence id and a list that holds their
 * display order. Animation frames are not stored evaluated; each request runs the evaluator
 * against the current process planning, workspace and non-root occurrences. Adding or removing a
 * part also adds or removes its GD&T annotations, supplemental geometry and bodies in the
 * document's own collections, then raises a DAG event.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Xml.Schema;
using System.Xml.Serialization;
using Selmevex.Core.Component.Cad.Domain;
using Selmevex.Core.Component.Cad.Interfaces.Documents;
using Selmevex.Core.Component.Cad.Interfaces.Materials;
using Selmevex.Core.Framework.Implementation.DynamicObjectModel;
using Selmevex.Core.Framework.Implementation.Exceptions;
using Selmevex.Core.Framework.Implementation.Math;
using Selmevex.Core.Framework.Implementation.Utility;
using Selmevex.Core.Framework.Interfaces.DynamicObjectModel;
using Selmevex.Core.Framework.Interfaces.Math;
using Selmevex.Core.Framework.Interfaces.Utility;
using Selmevex.Core.Utility;

namespace Selmevex.Core.Component.Cad.Implementation.Documents
{
    public partial class CadDocument : MarshalByRefObject, ICadDocument
    {
        public ProcessPlanningInfo ProcessPlanning
        {
            get { return processPlanning; }
            // The shared process step type is emptied first and then rebuilt only from the work
            // instruction table. If the table is null, the type is left with no attributes at all.
            set
            {
                processPlanning = value;
                var info = StandardDynamicObjectTypes.ProcessStepType;
                info.Clear();
                DynamicAttributeId idTitle;
                string titleAttributeName;
                var workSheet = processPlanning.GetWorkInstructionTable(GetProduct(), out idTitle, out titleAttributeName);
                if (workSheet != null)
                {
                    foreach (DataColumn col in workSheet.Columns)
                    {
                        // A new Guid is made for every column on every assignment, so attribute
                        // ids built here differ each time the planning is set. Only the column
                        // name carries over.
                        var id = new DynamicAttributeId(Guid.NewGuid(), col.ColumnName);
                        var attr = new DynamicAttributeType(null, id, col.ColumnName, col.DataType, AttributeOfflineRequirement.Preserved);
                        info.AddAttribute(attr);
                    }
                    // The step index attribute is added after the table columns, and only when a
                    // table exists.
                    info.AddAttribute(new DynamicAttributeType(null, ProcessStepRecord.ProcessStepIndexId, "ProcessStepIndex", typeof(int), AttributeOfflineRequirement.Preserved));
                }
            }
        }

        public InspectionPlanningInfo InspectionPlanning
        {
            get { return inspectionPlanning; }
            // The inspection characteristic type is cleared even when null is assigned, which
            // leaves it empty. When a value is given, it is refilled with the fixed list of
            // supported attributes.
            set
            {
                inspectionPlanning = value;
                var info = StandardDynamicObjectTypes.InspectionCharacteristicType;
                info.Clear();
                if (inspectionPlanning != null)
                {
                    foreach (var attributeType in EvaluatedInspectionPlanningRecord.SupportedAttributes)
                    {
                        info.AddAttribute(attributeType);
                    }
                }
            }
        }

        public void AddAnimation(IAnimationSequence animationSequence)
        {
            // The sequence goes into the id lookup and is appended to the end of the ordered list,
            // so a newly added animation comes last in display order.
            allAnimations.Add(animationSequence.Id, animationSequence);
            orderedAnimations.Add(animationSequence);
        }

        public void RemoveAnimation(AnimationSequenceId animationSequenceId)
        {
            // The sequence is looked up by id first because the ordered list removes by reference.
            // For an unknown id, neither collection changes.
            IAnimationSequence sequence;
            allAnimations.TryGetValue(animationSequenceId, out sequence);
            if (sequence != null)
            {
                orderedAnimations.Remove(sequence);
            }
            allAnimations.Remove(animationSequenceId);
        }

        public void ReplaceAnimation(IAnimationSequence animationSequenceReplacement)
        {
            // The indexer adds or overwrites the entry, so a replacement also works for an id that
            // was not present.
            allAnimations[animationSequenceReplacement.Id] = animationSequenceReplacement;
            // This keeps the replacement at the old position. For example, with order [A, B, C],
            // replacing B puts the new B at index 1 again. An id not found in the list is appended
            // at the end.
            int index = orderedAnimations.FindIndex(a => a.Id == animationSequenceReplacement.Id);
            if (index > -1)
            {
                orderedAnimations.RemoveAt(index);
                orderedAnimations.Insert(index, animationSequenceReplacement);
            }
            else
            {
                orderedAnimations.Add(animationSequenceReplacement);
            }
        }

        /// <summary>
        /// The list must name every stored sequence id exactly once. A duplicate id makes the
        /// dictionary Add throw, and a sequence whose id is missing makes the comparer's lookup
        /// throw during the sort.
        /// </summary>
        public void OrderAnimations(List<AnimationSequenceId> order)
        {
            // This maps each id to its wanted position. For example, order [C, A, B] gives C→0,
            // A→1, B→2, and sorting by these keys yields C, A, B.
            Dictionary<AnimationSequenceId, int> desiredIndexLookup = new Dictionary<AnimationSequenceId, int>();
            for (int i = 0; i < order.Count; i++)
            {
                AnimationSequenceId item = order[i];
                desiredIndexLookup.Add(item, i);
            }

            orderedAnimations.Sort(delegate(IAnimationSequence a, IAnimationSequence b)
                                       {
                                           int desiredA = desiredIndexLookup[a.Id];
                                           int desiredB = desiredIndexLookup[b.Id];
                                           if (desiredA < desiredB)
                                           {
                                               return -1;
                                           }
                                           if (desiredA > desiredB)
                                           {
                                               return 1;
                                           }
                                           return 0;
                                       });
        }

        public IEvaluatedAnimationSequence GetAnimation(AnimationSequenceId animationSequenceId)
        {
            IAnimationSequence sequence;
            allAnimations.TryGetValue(animationSequenceId, out sequence);
            // An unknown id gives null instead of an exception.
            if (sequence == null)
            {
                return null;
            }

            // The sequence is evaluated again on every call, so the result follows the current
            // process planning and occurrences.
            return evaluatedAnimationSequenceGenerator.Evaluate(ProcessPlanning, sequence, Workspace, AllOccurrencesExceptRoot);
        }

        public int GetAnimationFrameCount(AnimationSequenceId animationSequenceId)
        {
            IAnimationSequence sequence;
            allAnimations.TryGetValue(animationSequenceId, out sequence);
            if (sequence == null)
            {
                // An unknown id and a sequence with no frames both give 0 here.
                return 0;
            }

            return sequence.Frames.Count;
        }

        public int GetAnimationUpdateCount(AnimationSequenceId animationSequenceId)
        {
            IAnimationSequence sequence;
            allAnimations.TryGetValue(animationSequenceId, out sequence);
            if (sequence == null)
            {
                // An unknown id gives -1, which sets it apart from any counter value the sequence
                // reports.
                return -1;
            }

            return sequence.UpdateCounter;
        }

        public void CopyAnimationSequencesForCollapse(ICadDocument targetDocument)
        {
            // Copies are made in display order, and the target's AddAnimation appends each one, so
            // the target ends up with the same order. Ids are kept so the copies can be found by
            // the same ids.
            foreach (var animationSequence in orderedAnimations)
            {
                var copy = animationSequence.DeepCopyAndPreserveId(targetDocument);
                targetDocument.GetProduct().AddAnimation(copy);
            }
        }

        public IEvaluatedAnimationFrame GetAnimationFrameById(AnimationSequenceId animationSequenceId, ViewId containedViewId)
        {
            IAnimationSequence sequence;
            allAnimations.TryGetValue(animationSequenceId, out sequence);
            if (sequence == null)
            {
                return null;
            }

            // Evaluation stops at the frame whose contained view is the given one, so the last
            // evaluated frame is the scene state at that view.
            var evaluated = evaluatedAnimationSequenceGenerator.EvaluateToStep(ProcessPlanning, containedViewId, sequence, Workspace, AllOccurrencesExceptRoot);
            if (evaluated == null)
            {
                return null;
            }
            // An evaluation with zero frames returns null, the same as an unknown id or a failed
            // evaluation.
            if (evaluated.FrameCount > 0)
            {
                return evaluated[evaluated.FrameCount - 1];
            }
            return null;
        }

        public IEvaluatedAnimationFrame GetAnimationFrameById(ViewId containedViewId)
        {
            // The first sequence in display order that contains the view is chosen. A view that
            // appears in several sequences therefore resolves to the earliest one.
            var seq = orderedAnimations.FirstOrDefault(a => a.GetFrame(containedViewId) != null);
            if (seq == null)
            {
                return null;
            }
            return GetAnimationFrameById(seq.Id, containedViewId);
        }

        /// <summary>
        /// Returns the stored, unevaluated view of the first matching frame in display order,
        /// without running the evaluator.
        /// </summary>
        public INamedView GetOriginalAnimationFrameById(ViewId containedViewId)
        {
            foreach (var seq in orderedAnimations)
            {
                IAnimationFrame frame = seq.GetFrame(containedViewId);
                if (frame != null)
                {
                    return frame.ContainedView;
                }
            }
            return null;
        }


        public DynamicAttributeId AddImportedAttributeValue(ICadEntity objectContext, DynamicAttributeId attributeId, Type dataType, int importingActionId, IEnumerable<DynamicAttributeId> potentialConflicts)
        {
            // The imported attribute connector does all the work; this only forwards the call.
            return importedAttributeDataConnector.AddImportedAttributeValue(objectContext, attributeId, dataType, importingActionId, potentialConflicts);
        }

        /// <summary>
        /// A collection of all the assemblies in the CAD document that have been set to "collapse on export"
        /// </summary>
        public IEnumerable<ICadAssembly> CollapsedAssemblies
        {
            // The filter runs anew on each enumeration, so it reflects the current
            // collapse-on-export flags.
            get { return Assemblies.Where(assembly => assembly.CollapseOnExport); }
        }

        /// <summary>
        /// True if any of the assemblies in this document are set to "collapse on export"
        /// </summary>
        public bool HasCollapsedAssemblies
        {
            get { return CollapsedAssemblies.Any(); }
        }

        /// <summary>
        /// True if any of the parts in this document have bodies
        /// </summary>
        public bool HasPartBodies
        {
            get
            {
                // The loop stops at the first part that has any bodies.
                foreach (ICadPart part in Parts)
                {
                    if (part.BodiesCount > 0)
                        return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Since all the entities in a collapsed assembly are not available, when saving
        /// the "collapsed structure" document we need to find all the occurrences whose history
        /// links must be preserved.
        /// </summary>
        /// <returns>The occurrence ids whose history links must be preserved.</returns>
        public Dictionary<int, bool> GetOccurrencesThatAreUnavailableDueToCollapse()
        {
            // The dictionary is used as a set: every value is true, and an occurrence reached from
            // several collapsed assemblies is stored under one key.
            var allUnavailableOccurrences = new Dictionary<int, bool>();
            foreach (var collapsedAssembly in CollapsedAssemblies)
            {
                foreach (var occurrence in collapsedAssembly.Occurrences)
                {
                    // Every occurrence in the subtree is collected, not just the direct
                    // occurrences of the collapsed assembly.
                    foreach (var subtreeOccurrence in occurrence.GetSubtreeComponentOccurrences())
                    {
                        allUnavailableOccurrences[subtreeOccurrence.Id] = true;
                    }
                }
            }
            return allUnavailableOccurrences;
        }

        public void PreserveAttributeValues()
        {
            var types = StandardDynamicObjectTypes.AllTypes;
            foreach (var type in types)
            {
                DynamicAttributeId[] ids;
                // For component occurrences, Color is preserved even when its attribute type is
                // not flagged to preserve original values.
                if (type == StandardDynamicObjectTypes.ComponentOccurrenceType)
                {
                    ids = (from attributeType in type.Attributes
                          where attributeType.PreserveOriginalValues ||
                          attributeType.Id == StandardAttributeIds.Color
                          select attributeType.Id
                              ).ToArray();
                }
                else
                {
                    ids = (from attributeType in type.Attributes
                          where attributeType.PreserveOriginalValues
                          select attributeType.Id
                              ).ToArray();
                }

                // Types with no attributes to preserve are skipped before their object collection
                // is fetched.
                if (ids.Length > 0)
                {
                    var objects = GetDynamicObjectCollectionByObjectType(type.Id, true, false);
                    foreach (var obj in objects)
                    {
                        obj.PreserveAttributeValues(ids);
                    }
                }
            }
        }

        /// <summary>
        /// True if any of the parts in this document have body, face or edge level color overrides
        /// </summary>
        public bool HasMultiColoredParts
        {
            get { return Parts.Any(p => p.HasMultipleColors); }
        }

        public IEnumerable<QueryInfo> Queries => queries;

        public void ClearQueryInfo() => queries.Clear();

        public void AddQueryInfo(QueryInfo queryInfo) => queries.Add(queryInfo);
        /// <summary>
        /// A later warning for the same query id overwrites the earlier one.
        /// </summary>
        public void SetQueryRefreshWarning(int queryId, string message) => queryRefreshWarnings[queryId] = message;
        public void ResetAllQueryRefreshWarnings() => queryRefreshWarnings.Clear();
        public string GetQueryWarning(int queryId)
        { 
            queryRefreshWarnings.TryGetValue(queryId, out string warning);
            // A query with no recorded warning yields an empty string rather than null.
            return warning ?? "";
        }

        private bool ContainsUserDefinedView(INamedView view)
        {
            // Matching uses Equals on the view, not its id or name.
            return allUserDefinedViews.Find(item => item.Equals(view)) != null;
        }

        public void ClearUserDefinedViews()
        {
            allUserDefinedViews.Clear();
        }

        public string GenerateNextViewName()
        {
            // Published names from both user-defined and imported views are fed to the name
            // generator, so the new name is checked against both sets.
            string newViewName = NameHelpers.GenerateNextName(from view in UserDefinedViews.Concat(ImportedViews) select view.PublishedName,
                                                               DefaultViewNameBase, true, ' ');
            return newViewName;
        }

        /// <summary>
        /// User-defined views are checked first, so a user view hides a component view that has the
        /// same name. Otherwise the first component in Components order that knows the name wins.
        /// </summary>
        public INamedView GetViewByName(string viewName)
        {
            //User created views are stored in a special array - check there first
            INamedView userView = allUserDefinedViews.Find(item => item.Name == viewName);
            if (userView != null)
            {
                return userView;
            }
            //Search the DAG for the view if it is not a user created view
            return (from c in Components select new { c, v = c.GetViewByName(viewName) } into a where a.v != null select a.v).FirstOrDefault();
        }

        /// <summary>
        /// Lookup order is the same as in GetViewByName: user views first, then the first component
        /// that returns a view.
        /// </summary>
        public INamedView GetViewById(ViewId viewId)
        {
            // Check user views first
            INamedView v = GetUserCreatedViewById(viewId);
            if (v != null)
            {
                return v;
            }

            // Search the DAG for the view if it is not a user created view
            return (from c in Components select new { c, v = c.GetViewById(viewId) } into a where a.v != null select a.v).FirstOrDefault();
        }

        public INamedView GetUserCreatedViewById(ViewId viewId)
        {
            return allUserDefinedViews.Find(item => item.ViewId == viewId);
        }

        /// <summary>
        /// Every part must be a CadDocPart. Any other implementation makes the cast throw.
        /// </summary>
        public int BrepMemoryUsage => Parts.Sum(p => ((CadDocPart)p).BrepMemoryUsage);

        public int MeshMemoryUsage => Parts.Sum(p => ((CadDocPart)p).MeshMemoryUsage);

        /// <summary>
        /// The document acts as its own product, so GetProduct hands back this same object.
        /// </summary>
        public ICadProduct GetProduct()
        {
            return this;
        }

        public Version Version => version;

        public int Id => docId;

        #region ICADProduct Members

        public IEnumerable<ICadPart> Parts
        {
            get { return allParts; }
        }

        /// <summary>
        /// The fast name index is cleared before anything else because adding a part changes fully
        /// qualified names. The id check runs before the part is stored.
        /// </summary>
        public void AddPart(ICadPart part)
        {
            // adding a part or relating to a dag location will change the fully qualified name
            ClearFastNameIndex();
            int partId = part.Id;
            CheckForUniqueId(partId);
            // add this part to the list of parts
            allParts.Add(part);
            // The part's annotations, supplemental geometry and bodies are registered with the
            // document before the event fires. Handlers therefore find them already in place.
            foreach (ICadGdtAnnotation annotation in part.GdtAnnotations)
            {
                AddGdt(annotation);
            }
            foreach (ICadSupplementalGeometry annotation in part.SupplementalGeometry)
            {
                AddSupplementalGeometry(annotation);
            }
            foreach (ICadBody body in part.Bodies)
            {
                AddBody(body);
            }
            FireDagEntityAdded(partId);
        }

        /// <summary>
        /// Mirrors AddPart without the unique id check. The part is removed by id, and then its
        /// annotations, geometry and bodies are removed.
        /// </summary>
        public void RemovePart(ICadPart part)
        {
            // removing a part will change the fully qualified name
            ClearFastNameIndex();
            allParts.RemoveById(part.Id);
            foreach (ICadGdtAnnotation annotation in part.GdtAnnotations)
            {
                RemoveGdt(annotation);
            }
            foreach (ICadSupplementalGeometry annotation in part.SupplementalGeometry)
            {
                RemoveSupplementalGeometry(annotation);
            }
            foreach (ICadBody body in part.Bodies)
            {
                RemoveBody(body);
            }
            FireDagEntityRemoved(part.Id);
        }

        /// <summary>
        /// The current number of parts in this product.
        /// </summary>
        public int PartCount => allParts.Count;

        /// <summary>
        /// Return a collection of all occurrences. (This is primary so that the archive
        /// can serialize all occurrences.)
        /// </summary>
        public IEnumerable<ICadComponentOccurrence> Occurrences
        {
            get { return allComponentOccurrences; }
        }

        /// <summary>
        /// Return a collection of all occurrences that are not the root.
        /// </summary>
        public ICadOccurrence[] AllOccurrencesExceptRoot
        {
            // The array is built on first access and reused after that. It reflects the
            // occurrences present at that time until the cached field is set back to null.
            get
            {
                //Added to improve performance.
                if (allOccurrencesExceptRoot == null)
                {
                    // Component occurrences other than the root are listed first, followed by all
                    // non-component child occurrences.
                    allOccurrencesExceptRoot = allComponentOccurrences
                        .Where(o => o != rootOccurrence)
                        .Concat(AllNonComponentOccurrences)
                        .ToArray();
                }
                return allOccurrencesExceptRoot;
            }
        }

        /// <summary>
        /// Return a collection of all the non-component occurrences.
        /// </summary>
        public IEnumerable<ICadChildOccurrence> AllNonComponentOccurrences
        {
            get { return childEntityIdToChildOccurrenceMap.GetAllValues(); }
        }

        public IEnumerable<ICadComponentOccurrence> OccurrencesNotDeleted
        {
            get { return Occurrences.Where(o => !o.IsDeleted); }
        }

        public IEnumerable<ICadAssembly> Assemblies
        {
            get { return allAssemblies; }
        }

        public IEnumerable<ICadInstance> Instances
        {
            get { return allInstances; }
        }

        public IEnumerable<ICadInstance> InstancesNotDeleted
        {
            // Deletion is checked through IsDagEntityDeleted rather than through a flag on the
            // instance.
            get { return Instances.Where(i => !IsDagEntityDeleted(i)); }
        }

        #endregion

        #region ICADDocument Members
        /// <summary>
        /// Notifies observers that the doc is modified
        /// </summary>
        public void NotifyObservers()
        {
            // The update type is always AccessModifiersChanges, tagged with this document's id.
            DocModifyNotification(this,
                new Framework.Interfaces.Utility.CustomEventArgs.DocUpdateArgs(docId, Framework.Interfaces.Utility.CustomEventArgs.DocUpdateType.AccessModifiersChanges)
                );
        }

        public void DocModifyNotification(object sender, Selmevex.Core.Framework.Interfaces.Utility.CustomEventArgs.DocUpdateArgs args)
        {
            // When no handler is subscribed the event is null, so the check avoids calling a null
            // delegate.
            if (DocumentModified != null)
            {
                DocumentModified(sender, args);
            }
        }
        #endregion
    }
}
