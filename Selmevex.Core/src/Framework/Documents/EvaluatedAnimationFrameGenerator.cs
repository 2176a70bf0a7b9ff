/*
 * Turns an authored animation frame into an EvaluatedAnimationFrame. If there is no view, the
 * result has only the time and camera, empty collections and no clipping planes. If there is a
 * view, fingerprints are resolved into occurrences through the hideable-entity provider, and the
 * occurrences to hide are worked out. These are compared with the last frame already in the
 * evaluated sequence to find the entities to hide and to show. This view's placements are paired
 * with the next frame's placements and their coordinate systems are aligned, and colour overrides
 * and flashing parts are collected. Frames must be evaluated in order, because only the sequence's
 * last frame is read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Selmevex.Core.Framework.Logging.Documents;
using Selmevex.Core.Framework.Utility;
using Selmevex.Core.Framework.Utility.Math;

namespace Selmevex.Core.Framework.Documents
{
	public class EvaluatedAnimationFrameGenerator
	{
		private readonly IHideableEntityProvider hideableEntityProvider;

		public EvaluatedAnimationFrameGenerator(IHideableEntityProvider hideableEntityProvider)
		{
			this.hideableEntityProvider = hideableEntityProvider;
		}

		public IEvaluatedAnimationFrame Evaluate(IAnimationFrame animationFrame, IEvaluatedAnimationSequence evaluatedAnimationSequence, IAnimationFrame nextAnimationFrame,
			INamedView view, ICameraSettings cameraSettings, IEnumerable<ICadOccurrence> allOccurrences)
		{
			List<ICadEntity> entitiesToHide = null;
			List<ICadEntity> entitiesToShow = null;
			Dictionary<ICadEntity, ICadEntity> hiddenEntities = null;
			Dictionary<ICadEntity, ICadEntity> effectiveHiddenEntities = null;
			List<OccurrenceFullMatrixDetails> placementData = null;
			IEnumerable<Plane3d> clippingPlanes = new Plane3d[0];
			var colors = new Dictionary<ICadPartOccurrence, Color4f>();
			var flashingSet = new HashSet<ICadPartOccurrence>();

			if (view != null)
			{
				clippingPlanes = view.ClippingPlanes;

				// Works out the directly hidden occurrences and the effectively hidden set, which
				// adds each hidden component's subtree.
				BuildHiddenEntities(view, out hiddenEntities, out effectiveHiddenEntities, evaluatedAnimationSequence.Name, animationFrame.ContainedViewName, allOccurrences);

				IEnumerable<KeyValuePair<ICadComponentOccurrence, PlacementInfo>> placements = ConvertOccurrenceMatrixPairsFromFingerprints(view.Placement);

				// For the first frame (FrameCount 0) the previous state is empty. Every hidden
				// entity then goes into entitiesToHide and nothing goes into entitiesToShow.
				IDictionary<ICadEntity, ICadEntity> lastStepHiddenEntities = evaluatedAnimationSequence.FrameCount != 0
					? evaluatedAnimationSequence[evaluatedAnimationSequence.FrameCount - 1].HiddenEntities
					: new Dictionary<ICadEntity, ICadEntity>(0);
				IDictionary<ICadEntity, ICadEntity> lastStepEffectiveHiddenEntities = evaluatedAnimationSequence.FrameCount != 0
					? evaluatedAnimationSequence[evaluatedAnimationSequence.FrameCount - 1].EffectiveHiddenEntities
					: new Dictionary<ICadEntity, ICadEntity>(0);

				INamedView nextView = nextAnimationFrame?.ContainedView;
				// Placements are paired only when the next frame has a view. Otherwise
				// placementData stays null and the frame gets an empty list, so this view's own
				// placements are not used.
				if (nextView != null)
				{
					IEnumerable<KeyValuePair<ICadComponentOccurrence, PlacementInfo>> nextPlacement = ConvertOccurrenceMatrixPairsFromFingerprints(nextView.Placement);

					placementData = CombinePlacementLists(placements, nextPlacement);

					foreach (var op in placementData)
					{
						// The target end has no animation transform. The matrix linking
						// PlacementFrom's coordinate system to PlacementTo's is used to rebase
						// PlacementFrom onto it. PlacementFrom's placement is multiplied by that
						// matrix's inverse to make up for the change.
						if (op.PlacementTo.AnimationPlacement.IsIdentity() && op.PlacementTo.AnimationCoordinateSystem.IsIdentity())
						{
							var invTargetBasepointMatrix = op.PlacementFrom.CoordinateSystem.Inverse().Multiply(op.PlacementTo.CoordinateSystem);

							op.PlacementFrom.CoordinateSystem = op.PlacementFrom.CoordinateSystem.Multiply(invTargetBasepointMatrix);
							op.PlacementFrom.Placement = invTargetBasepointMatrix.Inverse().Multiply(op.PlacementFrom.Placement);
						}
						else if (op.PlacementFrom.AnimationPlacement.IsIdentity() && op.PlacementFrom.AnimationCoordinateSystem.IsIdentity())
						{
							var invTargetBasepointMatrix = op.PlacementTo.CoordinateSystem.Inverse().Multiply(op.PlacementFrom.CoordinateSystem);

							op.PlacementTo.CoordinateSystem = op.PlacementTo.CoordinateSystem.Multiply(invTargetBasepointMatrix);
							op.PlacementTo.Placement = invTargetBasepointMatrix.Inverse().Multiply(op.PlacementTo.Placement);
						}
						else
						{
							// Both ends carry animation data. PlacementFrom is rebased onto the
							// target's animation coordinate system, and the target is replaced by
							// its animation coordinate system and placement.
							var invTargetBasepointMatrix = op.PlacementFrom.CoordinateSystem.Inverse().Multiply(op.PlacementTo.AnimationCoordinateSystem);

							op.PlacementFrom.CoordinateSystem = op.PlacementFrom.CoordinateSystem.Multiply(invTargetBasepointMatrix);
							op.PlacementFrom.Placement = invTargetBasepointMatrix.Inverse().Multiply(op.PlacementFrom.Placement);

							op.PlacementTo.CoordinateSystem = op.PlacementTo.AnimationCoordinateSystem;
							op.PlacementTo.Placement = op.PlacementTo.AnimationPlacement;
						}
					}
				}
				if (placementData != null)
				{
					// Entries whose start and end are equal would not move anything, so they are
					// dropped.
					placementData.RemoveAll(op => op.PlacementFrom.Equals(op.PlacementTo));
				}

				if (lastStepHiddenEntities != null)
				{
					// An entity is hidden now only if it is directly hidden in this frame and was
					// not effectively hidden in the last one. For example, if the last frame hid
					// assembly A and so its child B, and this frame hides A again, A is not hidden
					// a second time.
					entitiesToHide = new List<ICadEntity>(hiddenEntities.Keys.Where(e => !lastStepEffectiveHiddenEntities.ContainsKey(e)));

					// Anything effectively hidden in the last frame but not in this one must be
					// shown again. The set goes through CreateOptimizedEntitiesList, and only the
					// keys of the result are kept.
					entitiesToShow = new List<ICadEntity>(EvaluatedNamedView.CreateOptimizedEntitiesList(lastStepEffectiveHiddenEntities.Keys.Where(e => !effectiveHiddenEntities.ContainsKey(e)).ToDictionary(e => e, e => false), true).Keys);
				}

				// Overrides whose fingerprint does not resolve to a part occurrence are skipped.
				// If two fingerprints resolve to the same occurrence, Dictionary.Add throws.
				foreach (var pair in view.ColorOverride)
				{
					var occurrence = hideableEntityProvider.FindOccurrenceByFingerprint(pair.Key) as ICadPartOccurrence;
					if (occurrence != null)
					{
                        colors.Add(occurrence, pair.Value);
					}
				}
				// The HashSet ignores a fingerprint that resolves to an occurrence already in the
				// set.
				foreach (var fingerprint in view.Flashing)
				{
					ICadPartOccurrence occurrence = hideableEntityProvider.FindOccurrenceByFingerprint(fingerprint) as ICadPartOccurrence;
					if (occurrence != null)
					{
						flashingSet.Add(occurrence);
					}
				}
			}
			// animationFrame is read even when view is null, so it must not be null.
			var result = new EvaluatedAnimationFrame(animationFrame.Time, cameraSettings, entitiesToHide, entitiesToShow, hiddenEntities, effectiveHiddenEntities, placementData, view,
				clippingPlanes, colors, flashingSet);

			return result;
		}


		/// <summary>
		/// An occurrence is directly hidden if it is not deleted, is not a view occurrence, is not
		/// shown, and has no shown ancestor or descendant. It must also not sit under an occurrence
		/// already chosen. The effective set adds every non-view occurrence in each hidden
		/// component's subtree. The capacities passed to the constructors are only sizing hints.
		/// </summary>
		private void BuildHiddenEntities(INamedView view, out Dictionary<ICadEntity, ICadEntity> hiddenEntities, out Dictionary<ICadEntity, ICadEntity> effectiveHiddenEntities, string sequenceName, string animationFrameName, IEnumerable<ICadOccurrence> allOccurrences)
		{
			hiddenEntities = new Dictionary<ICadEntity, ICadEntity>(view.EntitiesToShowCount);
			effectiveHiddenEntities = new Dictionary<ICadEntity, ICadEntity>(view.EntitiesToShowCount * 10);

			var occurrencesToProcess = new Dictionary<ICadEntity, ICadEntity>(view.EntitiesToShowCount);

			foreach (var entityToShow in view.EntitiesToShow)
			{
				// Fingerprints that do not resolve are reported on the console and skipped.
				ICadEntity occurrence = hideableEntityProvider.FindHideableEntityByFingerprint(entityToShow);
				if (occurrence == null)
				{
					Console.Out.WriteLine("Warning:  occurrence not found in animation frame '{0}', animation '{1}', fingerprint '{2}'", animationFrameName, sequenceName, entityToShow);
					continue;
				}

				var childOccurrence = occurrence as ICadChildOccurrence;
				// Deleted child or component occurrences never count as shown.
				if (childOccurrence?.IsDeleted == true)
				{
					continue;
				}

				var componentOccurrence = occurrence as ICadComponentOccurrence;
				if (componentOccurrence?.IsDeleted == true)
				{
					continue;
				}

				occurrencesToProcess[occurrence] = occurrence;
			}

			var matchedOccurrences = new Dictionary<ICadEntity, ICadEntity>();
			// The ancestor check against matchedOccurrences only sees occurrences matched earlier
			// in this loop. If parent P comes before child C, C is skipped. If C comes first, both
			// are matched.
			foreach (ICadOccurrence occurrence in allOccurrences)
			{
				if (occurrencesToProcess.ContainsKey(occurrence))
				{
					continue;
				}
				if (occurrence is ICadViewOccurrence)
				{
					continue;
				}
		        if (occurrence.IsDeleted)
		        {
		            continue;
		        }

                // For occurrences that are not components, the cast gives null. All three checks
                // below then return false, and such an occurrence is hidden unless it is shown
                // itself.
                var componentOccurrence = occurrence as ICadComponentOccurrence;
                if (IsAnyAncestorPresent(componentOccurrence, matchedOccurrences))
                {
                    continue;
                }
                // A child of a shown occurrence stays visible.
                if (IsAnyAncestorPresent(componentOccurrence, occurrencesToProcess))
                {
                    continue;
                }
                // A parent of a shown occurrence is not hidden, because hiding it would hide the
                // shown child along with it.
                if (IsAnyDescendantPresent(componentOccurrence, occurrencesToProcess))
				{
					continue;
				}

				matchedOccurrences.Add(occurrence, occurrence);
			}

			foreach (var occurrence in matchedOccurrences.Keys)
			{
				if (!hiddenEntities.ContainsKey(occurrence))
				{
					hiddenEntities.Add(occurrence, occurrence);

					effectiveHiddenEntities[occurrence] = occurrence;

					var componentOccurrence = occurrence as ICadComponentOccurrence;
					if (componentOccurrence != null)
					{
						// The subtree is added with the indexer, so an occurrence reached through
						// two hidden components does not throw.
						foreach (var occ in componentOccurrence.GetSubtreeOccurrences())
						{
							if (occ is ICadViewOccurrence)
							{
								continue;
							}

							effectiveHiddenEntities[occ] = occ;
						}
					}
				}
				else
				{
                    String message = String.Format("Warning:  duplicate occurrence '{0}' in animation frame '{1}', animation '{2}'", occurrence, animationFrameName, sequenceName);
                    Console.Out.WriteLine(message);
					LoggingDocument.LogError(message);
				}
			}
		}
        
		/// <summary>
		/// Returns false for null. Otherwise it checks every occurrence in the subtree against the
		/// collection.
		/// </summary>
		private static bool IsAnyDescendantPresent(ICadComponentOccurrence componentOccurrence, IDictionary<ICadEntity, ICadEntity> collection)
		{
			if (componentOccurrence == null)
			{
				return false;
			}

			return componentOccurrence.GetSubtreeOccurrences().Any(collection.ContainsKey);
		}

		private static bool IsAnyAncestorPresent(ICadComponentOccurrence componentOccurrence, IDictionary<ICadEntity, ICadEntity> collection)
		{
			// The walk starts at the parent, not at the occurrence itself. A null occurrence skips
			// the loop and returns false.
			for (var p = componentOccurrence?.Parent; p != null; p = p.Parent)
			{
				if (collection.ContainsKey(p))
				{
					return true;
				}
			}

			return false;
		}

		/// <summary>
		/// Builds one entry per occurrence Id. PlacementFrom comes from the current view and
		/// PlacementTo from the next one, and a side that is missing gets a PlacementInfo of four
		/// new Matrix4x4 values. Within the current list the first entry for an Id is kept; within
		/// the next list the last one wins. The result follows the dictionary's enumeration order.
		/// </summary>
		private static List<OccurrenceFullMatrixDetails> CombinePlacementLists(IEnumerable<KeyValuePair<ICadComponentOccurrence, PlacementInfo>> currentPlacement,
			IEnumerable<KeyValuePair<ICadComponentOccurrence, PlacementInfo>> nextPlacement)
		{
			var matrixDetailsDict = new Dictionary<int, OccurrenceFullMatrixDetails>();
			foreach (var pair in currentPlacement)
			{
				var primaryId = pair.Key.Id;
				if (!matrixDetailsDict.ContainsKey(primaryId))
				{
					matrixDetailsDict.Add(primaryId,
						new OccurrenceFullMatrixDetails(pair.Key, pair.Value.DeepCopy(),
							new PlacementInfo(new Matrix4x4(), new Matrix4x4(), new Matrix4x4(), new Matrix4x4())));
				}
				else
                {
                    Console.Out.WriteLine("Duplicate placed component occurrence found! This should not happen! Component '{0}' Instance '{1}'", pair.Key?.DagComponent?.PublishedName, pair.Key?.Instance?.PublishedName);
                }
			}

			if (nextPlacement != null)
			{
				foreach (var pair in nextPlacement)
				{
					// matrixDetails is left null when the Id appeared only in the next view.
					matrixDetailsDict.TryGetValue(pair.Key.Id, out var matrixDetails);
					if (matrixDetails == null)
					{
						matrixDetailsDict.Add(pair.Key.Id, new OccurrenceFullMatrixDetails(pair.Key, new PlacementInfo(new Matrix4x4(), new Matrix4x4(), new Matrix4x4(), new Matrix4x4()), pair.Value.DeepCopy()));
					}
					else
					{
						matrixDetails.PlacementTo = pair.Value.DeepCopy();
					}
				}
			}
			return matrixDetailsDict.Values.ToList();
		}

		/// <summary>
		/// Fingerprints that do not resolve, and deleted occurrences, are dropped. The result is
		/// put into a List so each fingerprint is looked up once, however often the result is
		/// enumerated.
		/// </summary>
		private IEnumerable<KeyValuePair<ICadComponentOccurrence, PlacementInfo>> ConvertOccurrenceMatrixPairsFromFingerprints(IEnumerable<KeyValuePair<ICoreFingerprint, PlacementInfo>> collection)
		{
			return new List<KeyValuePair<ICadComponentOccurrence, PlacementInfo>>(collection.Cast<KeyValuePair<ICoreFingerprint, PlacementInfo>>()
				.Select(pair => new { pair, occurrence = hideableEntityProvider.FindOccurrenceByFingerprint(pair.Key) })
				.Where(a => a.occurrence != null && !a.occurrence.IsDeleted)
				.Select(a => new KeyValuePair<ICadComponentOccurrence, PlacementInfo>(a.occurrence, a.pair.Value)));
		}

	}
}
