/*
 * Turns one authored animation frame into an evaluated frame. It resolves the frame's view
 * fingerprints to live CAD entities through the hideable entity provider, works out which entities
 * are hidden, and pairs each occurrence's placement in this frame with its placement in the next
 * frame. Evaluate drives the work: BuildHiddenEntities fills the hidden sets, and
 * ConvertOccurrenceMatrixPairsFromFingerprints and CombinePlacementLists build the placement
 * pairs. Evaluate reads the last element of the evaluated sequence as the previous frame, so
 * frames must be evaluated in order, each appended before the next call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Selmevex.Core.Component.Cad.Interfaces.Documents;
using Selmevex.Core.Framework.Implementation.Logging.Documents;
using Selmevex.Core.Framework.Interfaces.Utility.Collection;
using Selmevex.Core.Framework.Interfaces.Utility;
using Selmevex.Core.Framework.Interfaces.Utility.Math;

namespace Selmevex.Core.Component.Cad.Implementation.Documents
{
    public class EvaluatedAnimationFrameGenerator
    {
        /// <summary>
        /// One lookup serves two jobs: resolving hide/show fingerprints to entities and resolving
        /// placement fingerprints to component occurrences.
        /// </summary>
        private readonly IHideableEntityProvider hideableEntityProvider;

        public EvaluatedAnimationFrameGenerator(IHideableEntityProvider hideableEntityProvider)
        {
            this.hideableEntityProvider = hideableEntityProvider;
        }

        /// <summary>
        /// With no view, the result carries only time, camera settings and an empty plane list, and
        /// every hidden set, show/hide list and placement pair stays null.
        /// </summary>
        public IEvaluatedAnimationFrame Evaluate(IAnimationFrame animationFrame, IEvaluatedAnimationSequence evaluatedAnimationSequence, IAnimationFrame nextAnimationFrame, INamedView view, ICameraSettings cameraSettings, IEnumerable<ICadOccurrence> allOccurrences)
        {
            List<ICadEntity> entitiesToShow = null;
            List<ICadEntity> entitiesToHide = null;
            Dictionary<ICadEntity, ICadEntity> hiddenEntities = null;
            Dictionary<ICadEntity, ICadEntity> effectiveHiddenEntities = null;
            List<OccurrenceFullMatrixDetails> occurrenceMatrixList = null;
            IEnumerable<Plane3d> planes = new Plane3d[0];

            if (view != null)
            {
                planes = view.ClippingPlanes;
                BuildHiddenEntities(view, out hiddenEntities, out effectiveHiddenEntities, evaluatedAnimationSequence.Name, animationFrame.ContainedViewName, allOccurrences);

                var currentPlacement = ConvertOccurrenceMatrixPairsFromFingerprints(view.Placement);

                // FrameCount is the index this frame will take, so index FrameCount - 1 is the
                // previous frame. For the first frame both previous sets are empty, so every
                // hidden entity is reported as newly hidden.
                int animationFrameArrayIndex = evaluatedAnimationSequence.FrameCount;

                IDictionary<ICadEntity, ICadEntity> lastStepHiddenEntities = animationFrameArrayIndex == 0 ? new Dictionary<ICadEntity, ICadEntity>(0) : evaluatedAnimationSequence[animationFrameArrayIndex - 1].HiddenEntities;
                IDictionary<ICadEntity, ICadEntity> lastStepEffectiveHiddenEntities = animationFrameArrayIndex == 0 ? new Dictionary<ICadEntity, ICadEntity>(0) : evaluatedAnimationSequence[animationFrameArrayIndex - 1].EffectiveHiddenEntities;

                // On the last frame there is no next view, so no placement pairs are built and
                // occurrenceMatrixList stays null.
                INamedView nextView = nextAnimationFrame == null ? null : nextAnimationFrame.ContainedView;
                
                if (nextView != null)
                {
                    var nextPlacement = ConvertOccurrenceMatrixPairsFromFingerprints(nextView.Placement);
                    occurrenceMatrixList = CombinePlacementLists(currentPlacement, nextPlacement);

                    foreach (var op in occurrenceMatrixList)
                    {
                        // When the target has no animation pose (both animation matrices are
                        // identity), the start is re-expressed in the target's own coordinate
                        // system.
                        if (op.PlacementTo.AnimationPlacement.IsIdentity() && op.PlacementTo.AnimationCoordinateSystem.IsIdentity())
                        {
                            // With F = from-system and T = to-system, delta = F⁻¹·T, so F·delta
                            // gives T as the new from-system. The placement is premultiplied by
                            // delta⁻¹ to offset that change of system.
                            var deltaMatrix = op.PlacementFrom.CoordinateSystem.Inverse().Multiply(op.PlacementTo.CoordinateSystem);
                            op.PlacementFrom.CoordinateSystem = op.PlacementFrom.CoordinateSystem.Multiply(deltaMatrix);
                            op.PlacementFrom.Placement = deltaMatrix.Inverse().Multiply(op.PlacementFrom.Placement);
                        }
                        else
                        {
                            // Same re-expression, but toward the animation coordinate system; the
                            // target's system and placement are then replaced by the animation
                            // pose, so that pose becomes the pair's end state.
                            var deltaMatrix = op.PlacementFrom.CoordinateSystem.Inverse().Multiply(op.PlacementTo.AnimationCoordinateSystem);
                            op.PlacementFrom.CoordinateSystem = op.PlacementFrom.CoordinateSystem.Multiply(deltaMatrix);
                            op.PlacementFrom.Placement = deltaMatrix.Inverse().Multiply(op.PlacementFrom.Placement);

                            op.PlacementTo.CoordinateSystem = op.PlacementTo.AnimationCoordinateSystem;
                            op.PlacementTo.Placement = op.PlacementTo.AnimationPlacement;
                        }
                    }
                }

                if (occurrenceMatrixList != null)
                {
                    // Pairs whose start and end are equal would not move anything, so they are
                    // dropped.
                    occurrenceMatrixList.RemoveAll(op => op.PlacementFrom.Equals(op.PlacementTo));
                }

                // Guards against a previous frame that stored no hidden set; in that case the show
                // and hide lists stay null.
                if (lastStepHiddenEntities != null)
                {
                    // Top-level hidden entities are checked against the previous effective set, so
                    // an entity already hidden through a hidden ancestor is not hidden again.
                    entitiesToHide = new List<ICadEntity>(hiddenEntities.Keys.Where(e => !lastStepEffectiveHiddenEntities.ContainsKey(e)));
                    // Compares effective sets both ways. For example, previous effective {A, A1,
                    // A2} and current {} sends A, A1 and A2, each with value false, to
                    // CreateOptimizedEntitiesToShowList.
                    entitiesToShow = new List<ICadEntity>(EvaluatedNamedView.CreateOptimizedEntitiesToShowList(lastStepEffectiveHiddenEntities.Keys.Where(e => !effectiveHiddenEntities.ContainsKey(e)).ToDictionary(e => e, e => false),true).Keys);
                }
            }

            return new EvaluatedAnimationFrame(animationFrame.Time, cameraSettings, entitiesToShow, entitiesToHide, hiddenEntities, effectiveHiddenEntities, occurrenceMatrixList, view, planes);
        }

        /// <summary>
        /// Build the sets of hidden and effectively hidden entities for the view
        /// </summary>
        /// <param name="view"></param>
        /// <param name="hiddenEntities"></param>
        /// <param name="effectiveHiddenEntities"></param>
        /// <param name="sequenceName"></param>
        /// <param name="animationFrameName"></param>
        /// <param name="allOccurrences"></param>
        private void BuildHiddenEntities(INamedView view, out Dictionary<ICadEntity, ICadEntity> hiddenEntities, out Dictionary<ICadEntity, ICadEntity> effectiveHiddenEntities, string sequenceName, string animationFrameName, IEnumerable<ICadOccurrence> allOccurrences)
        {
            // The counts are only capacity hints; the effective set is sized larger because it
            // also receives whole subtrees.
            hiddenEntities = new Dictionary<ICadEntity, ICadEntity>(view.EntitiesToHideOrShowCount);
            effectiveHiddenEntities = new Dictionary<ICadEntity, ICadEntity>(view.EntitiesToHideOrShowCount * 10);

            // now for normal entities
            Dictionary<ICadEntity, ICadEntity> normal = new Dictionary<ICadEntity, ICadEntity>(view.EntitiesToHideOrShowCount);
            // Fingerprints that resolve to nothing are reported on the console and skipped, so a
            // stale view does not stop evaluation.
            foreach (var essFingerprint in view.EntitiesToHideOrShow)
            {
                var e = hideableEntityProvider.FindHideableEntityByFingerprint(essFingerprint);
                if (e == null)
                {
                    String message = string.Format("Warning:  occurrence not found in animation frame '{0}', animation '{1}', fingerprint '{2}'",
                                animationFrameName, sequenceName, essFingerprint);
                    Console.Out.WriteLine(message);
                }
                else
                {
                    // Deleted child or component occurrences are ignored, so they never enter the
                    // hidden sets.
                    ICadChildOccurrence childOccurrence = e as ICadChildOccurrence;
                    if (childOccurrence != null && childOccurrence.IsDeleted)
                    {
                        continue;
                    }
                    ICadComponentOccurrence componentOccurrence = e as ICadComponentOccurrence;
                    if (componentOccurrence != null && componentOccurrence.IsDeleted)
                    {
                        continue;
                    }
                    // Assigning by key collapses repeated fingerprints that resolve to the same
                    // entity into one entry.
                    normal[e] = e;
                }
            }
            IEnumerable<ICadEntity> entitiesToHideOrShowExpanded;

            // In show mode the listed entities are the ones to keep visible, so the hidden set is
            // built from every other occurrence.
            if (view.IsShowMode)
            {
                // in show mode, hidden entities actually move the entities from shown to hidden, 
                // we want the complement of the set of entities that were in this view containing no hidden stuff

                Dictionary<ICadEntity, ICadEntity> complement = new Dictionary<ICadEntity, ICadEntity>();

                foreach (var occurrence in allOccurrences)
                {
                    if (!normal.ContainsKey(occurrence)
                        && !(occurrence is ICadViewOccurrence)
                        && !occurrence.IsDeleted
                        )
                    {
                        // Non-component occurrences give null here, and both helpers return false
                        // for null, so such occurrences pass the ancestor and descendant checks.
                        // Component occurrences are skipped when an ancestor is already chosen or
                        // listed, or when a listed entity lies beneath them, because hiding that
                        // subtree would hide a shown entity.
                        ICadComponentOccurrence componentOccurrence = occurrence as ICadComponentOccurrence;

                        // don't add any entities whose ancestors are already added, since that would (eventually) add an entity twice
                        if (!(IsAnyAncestorPresent(componentOccurrence, complement))
                            && !IsAnyAncestorPresent(componentOccurrence, normal)
                            && !IsAnyDescendantPresent(componentOccurrence, normal))
                        {
                            complement.Add(occurrence, occurrence);
                        }
                    }
                }

                entitiesToHideOrShowExpanded = complement.Keys;
            }
            else
            {
                entitiesToHideOrShowExpanded = normal.Keys;
            }

            // Each chosen entity goes into both sets; only the effective set is expanded with
            // descendants.
            foreach (var ce in entitiesToHideOrShowExpanded)
            {
                if (!hiddenEntities.ContainsKey(ce))
                {
                    hiddenEntities.Add(ce, ce);
                    effectiveHiddenEntities[ce] = ce;

                    ICadComponentOccurrence componentOccurrence = ce as ICadComponentOccurrence;

                    if (componentOccurrence != null)
                    {
                        // Hiding a component hides its whole subtree, so every subtree occurrence
                        // except view occurrences joins the effective set.
                        foreach (var child in componentOccurrence.GetSubtreeOccurrences())
                        {
                            if (!(child is ICadViewOccurrence))
                                effectiveHiddenEntities[child] = child;
                        }
                    }
                }
                else
                {
                    string message = string.Format("Warning:  duplicate occurrence '{0}' in animation frame '{1}', animation '{2}'",
                                   ce, animationFrameName, sequenceName);
                    Console.Out.WriteLine(message);
                    LoggingDocument.LogError(message);
                }
            }
        }

        private static bool IsAnyDescendantPresent(ICadComponentOccurrence componentOccurrence, IDictionary<ICadEntity, ICadEntity> collection)
        {
            // Null gives false. Otherwise it scans GetSubtreeOccurrences and stops at the first
            // one found in the collection.
            return componentOccurrence == null ? false : componentOccurrence.GetSubtreeOccurrences().Any(collection.ContainsKey);
        }

        private static bool IsAnyAncestorPresent(ICadComponentOccurrence componentOccurrence, IDictionary<ICadEntity, ICadEntity> collection)
        {
            // The walk starts at the parent, so the occurrence itself is never tested, and it
            // climbs until Parent is null.
            var iterator = componentOccurrence == null ? null : componentOccurrence.Parent;

            while (iterator != null)
            {
                if (collection.ContainsKey(iterator))
                {
                    return true;
                }

                iterator = iterator.Parent;
            }

            return false;
        }

        /// <summary>
        /// Merges the two frames' placements into one entry per occurrence Id. A side missing from
        /// one frame gets a PlacementInfo built from four new Matrix4x4 values.
        /// </summary>
        private static List<OccurrenceFullMatrixDetails> CombinePlacementLists(IEnumerable<KeyValuePair<ICadComponentOccurrence, PlacementInfo>> currentPlacement, IEnumerable<KeyValuePair<ICadComponentOccurrence, PlacementInfo>> nextPlacement)
        {
            var matrixList = new Dictionary<int, OccurrenceFullMatrixDetails>();

            foreach (var p in currentPlacement)
            {
                int key = p.Key.Id;

                if (!matrixList.ContainsKey(key))
                {
                    // Entries hold DeepCopy results rather than the view's own PlacementInfo
                    // objects, because Evaluate reassigns their matrices.
                    matrixList.Add(key, new OccurrenceFullMatrixDetails(p.Key, p.Value.DeepCopy(), new PlacementInfo(new Matrix4x4(), new Matrix4x4(), new Matrix4x4(), new Matrix4x4())));
                }
                else
                {
                    // Only the first placement for an Id is kept; later ones are just reported.
                    Console.Out.WriteLine("Duplicate placed component occurrence found! This should not happen! Component '{0}' Instance '{1}'", p.Key?.DagComponent?.PublishedName, p.Key?.Instance?.PublishedName);
                }
            }

            if (nextPlacement != null)
            {
                foreach (var matrixKvp in nextPlacement)
                {
                    OccurrenceFullMatrixDetails op;
                    matrixList.TryGetValue(matrixKvp.Key.Id, out op);

                    if (op == null)
                    {
                        // An occurrence placed only in the next frame gets a blank start.
                        matrixList.Add(matrixKvp.Key.Id, new OccurrenceFullMatrixDetails(matrixKvp.Key, new PlacementInfo(new Matrix4x4(), new Matrix4x4(), new Matrix4x4(), new Matrix4x4()), matrixKvp.Value.DeepCopy()));
                    }
                    else
                    {
                        // An occurrence placed in both frames keeps its current start and takes
                        // the next frame's placement as its end.
                        op.PlacementTo = matrixKvp.Value.DeepCopy();
                    }
                }
            }

            // The result follows the dictionary's value order, not either input's order.
            return matrixList.Values.ToList();
        }

        /// <summary>
        /// Fingerprints that resolve to no occurrence, or to a deleted one, are dropped. The result
        /// is copied into a list so the lookups run once, not each time the sequence is enumerated.
        /// </summary>
        IEnumerable<KeyValuePair<ICadComponentOccurrence, PlacementInfo>> ConvertOccurrenceMatrixPairsFromFingerprints(IEnumerable<KeyValuePair<ICoreFingerprint, PlacementInfo>> collection)
        {
            return new List<KeyValuePair<ICadComponentOccurrence, PlacementInfo>>(
                    collection.Cast<KeyValuePair<ICoreFingerprint, PlacementInfo>>().Select(pair => new { pair, occurrence = hideableEntityProvider.FindOccurrenceByFingerprint(pair.Key) }).Where(a => a.occurrence != null).Where(a => !a.occurrence.IsDeleted).Select(a => new KeyValuePair<ICadComponentOccurrence, PlacementInfo>(a.occurrence, a.pair.Value))
                );
        }
        

    }
}
