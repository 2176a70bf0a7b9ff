/*
 * Builds and fills named views from the renderer's current state and the CAD document's product.
 * CreateNewView makes a NamedView and hands it to AddViewInformation. AddViewInformation always
 * copies the selection bounds and visible entities, and copies each of the following only when its
 * flag is set: the camera, placements, color overrides, clipping planes, render mode and flashing
 * states. CreateNewViewAndAddToRecipe captures everything and then adds the view to the recipe.
 * CheckIfCurrentViewCanBeCaptured runs the visibility and placement passes in check-only mode with
 * no view, and turns the collapsed-assembly exception into an Error value. Placement data flows
 * from the renderer through the lazy GetPlacementInfo iterator.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Selmevex.Core.Component.UI.Interfaces.DataObjects;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Documents.Script;
using Selmevex.Core.Framework.Utility;
using Selmevex.Core.Framework.Utility.Math;

namespace Selmevex.Core.Workstation
{
    public class ViewFactory
    {
        /// <summary>
        /// Result of CheckIfCurrentViewCanBeCaptured; None means neither pass threw the
        /// collapsed-assembly exception.
        /// </summary>
        public enum Error
        {
            None,
            CannotTargetEntitiesUnderCollapsedAssembly
        }
        
        /// <summary>
        /// Returns a view filled by AddViewInformation with the camera always copied, while the
        /// other captures follow the flags; the recipe is used only for its plug-in action IDs.
        /// </summary>
        public INamedView CreateNewView(
            string newViewName, 
            ICadDocument cadDocument, 
            ICoreRenderer renderer,
            ITreeObjectProvider treeObjectProvider,
            bool capturePlacement, 
            IBasicSelection selection,
            bool captureViewOccurrenceColors, 
            bool captureViewCrossSections,
            bool captureRenderMode,
            bool captureViewFlashingStates,
            ICadScriptDocument recipe)
        {
            // The view starts with the renderer's current render mode; AddViewInformation may then
            // set it again from the renderer.
            var newView = new NamedView(newViewName, renderer.RenderMode, -1, cadDocument, null);
            AddViewInformation(newView,
                               renderer,
                               treeObjectProvider,
                               cadDocument,
                               true,
                               capturePlacement,
                               selection,
                               captureViewOccurrenceColors,
                               captureViewCrossSections,
                               captureRenderMode,
                               captureViewFlashingStates,
                               recipe);
            return newView;
        }

        public INamedView CreateNewViewAndAddToRecipe(string newViewName, ICadScriptDocument recipe, ICadDocument cadDocument,
                                                      ICoreRenderer renderer, ITreeObjectProvider treeObjectProvider, ProgressTracker progressTracker, IBasicSelection selection)
        {
            // All five capture flags are true here, the unlabelled last one being
            // captureViewFlashingStates.
            var newView = CreateNewView(newViewName, cadDocument, renderer, treeObjectProvider, true, //capturePlacement
                                        selection, true, //captureViewOccurrenceColors
                                        true, //captureViewCrossSections
                                        true, //captureRenderMode
                                        true, recipe);
            // The view is added to the recipe only after it has been fully filled.
            recipe.AddView(newView, cadDocument.GetProduct(), progressTracker);
            return newView;
        }
        
        public void AddViewInformation(INamedView view,
                                       ICoreRenderer renderer,
                                       ITreeObjectProvider treeObjectProvider,
                                       ICadDocument cadDocument,
                                       bool updateCamera,
                                       bool capturePlacement, 
                                       IBasicSelection selection,
                                       bool captureViewOccurrenceColors,
                                       bool captureViewCrossSections,
                                       bool captureRenderMode,
                                       bool captureViewFlashingStates,
                                       ICadScriptDocument recipe)
        {
            // The collapse set is read once and shared by the visibility and placement passes, so
            // both judge collapse against the same state.
            var product = cadDocument.GetProduct();
            var occurrencesUnavailableDueToCollapse = product.GetOccurrencesThatAreUnavailableDueToCollapse();

            if (updateCamera)
                view.CopySettingsFrom(renderer.CameraSettings);

            var selectedItems = selection.GetFilteredItems(EntityType.ActionableAssemblyEntities);
            // When the renderer returns null, an empty BBox is stored, so this property is never
            // left null here.
            view.CapturedSelectionBoundingBox = renderer.GetBoundingBox(selectedItems.Select(item => item.EntityId).ToList()) ?? new BBox();

            view.ClearEntitiesToShow();
            var plugInActionIds = new HashSet<int>(recipe.PlugInActions.Select(pi => pi.ActionId));
            // The cast throws InvalidCastException unless view is a NamedView at runtime; each
            // node's visibility comes from the tree object provider, and false is the checkOnly
            // slot that CheckIfCurrentViewCanBeCaptured sets to true.
            NamedView.AddVisibleEntities((NamedView) view, cadDocument, node => treeObjectProvider.GetTreeObject(node.Id).Visibility, occurrencesUnavailableDueToCollapse, false, plugInActionIds);
            
            if (capturePlacement)
            {
                // After clearing, the view holds only placements that differ from identity; a
                // moved occurrence under a collapsed assembly throws partway through, after
                // earlier entries were added, while CheckIfCurrentViewCanBeCaptured detects this
                // without touching a view.
                view.ClearPlacedOccurrencesAndCoordinateSystems();
                AddPlacements(view, renderer, occurrencesUnavailableDueToCollapse, false, product.Occurrences);
            }

            if (captureViewOccurrenceColors)
            {
                HashSet<ICadEntity> keyedOccurrencesVisible = new HashSet<ICadEntity>();
                // Occurrences made visible by the view's own queries are collected so they get no
                // color override; the new dictionary is not kept, so anything put into it is
                // discarded.
                EntityVisibilityMap.GetVisibleEntitiesFromViewQueries(cadDocument, view.Queries, keyedOccurrencesVisible, new Dictionary<int, ICadOccurrence[]>());

                view.ClearColorOverrides();
                // Overrides are rebuilt from scratch, keyed by fingerprint, only for part
                // occurrences that have a view override color and are not in the query set above.
                foreach (var entity in product.Occurrences.OfType<ICadPartOccurrence>())
                    if (entity.ViewOverrideColor != null && !keyedOccurrencesVisible.Contains(entity))
                        view.AddColorOverride(entity.Fingerprint, entity.ViewOverrideColor);
            }

            if (captureViewCrossSections)
            {
                // Box clipping info is stored only while the cross-section tool is enabled;
                // otherwise it is null.
                view.ClippingPlaneInfo = renderer.EnableCrossSectionTool ? renderer.GetBoxClippingPlaneInfo() : null;
                view.ClearClippingPlanes();
                var planes = renderer.GetClippingPlanes();
                // A null plane list leaves the view with no clipping planes.
                if (planes != null)
                    foreach (var plane in planes)
                        view.AddClippingPlane(plane);
            }
            else
            {
                view.ClearClippingPlanes();
                view.ClippingPlaneInfo = null;
                // Without cross-section capture, the tool is also switched off on the renderer
                // itself; SetDirty is called only when the tool was actually on.
                if (renderer.EnableCrossSectionTool)
                {
                    renderer.EnableCrossSectionTool = false;
                    renderer.SetDirty();
                }
            }

            if (captureRenderMode)
                view.RenderMode = renderer.RenderMode;

            if (captureViewFlashingStates)
            {
                // Flashing is rebuilt from scratch and only set to true, so non-flashing part
                // occurrences get no entry.
                view.ClearFlashingStates();
                foreach (var occurrence in product.Occurrences.OfType<ICadPartOccurrence>())
                {
                    if (occurrence.ViewFlashing)
                        view.SetFlashing(occurrence.Fingerprint, true);
                }
            }
        }
        
        
        public Error CheckIfCurrentViewCanBeCaptured(ICoreRenderer renderer, 
            ITreeObjectProvider treeObjectProvider,
            ICadDocument document, 
            ICadScriptDocument recipe)
        {
            var occurrencesUnavailableDueToCollapse = document.GetProduct().GetOccurrencesThatAreUnavailableDueToCollapse();
            // Only the collapsed-assembly exception is converted to an Error; any other exception
            // from either pass reaches the caller.
            try
            {
                NamedView.AddVisibleEntities(null, document, node => treeObjectProvider.GetTreeObject(node.Id).Visibility, occurrencesUnavailableDueToCollapse, true, new HashSet<int>(recipe.PlugInActions.Select(pi => pi.ActionId)));
                // With checkOnly true, the iterator continues before yielding anything, so
                // view.AddPlacement is never called on the null view.
                AddPlacements(null, renderer, occurrencesUnavailableDueToCollapse, true, document.GetProduct().Occurrences);
            }
            catch (CannotTargetEntitiesUnderCollapsedAssemblyException)
            {
                return Error.CannotTargetEntitiesUnderCollapsedAssembly;
            }

            return Error.None;
        }

        private static void AddPlacements(INamedView view,
            ICoreRenderer renderer, HashSet<int> unavailableOccurrences, bool checkOnly,
            IEnumerable<ICadComponentOccurrence> occurrences)
        {
            foreach (var node in GetPlacementInfo(renderer, unavailableOccurrences, checkOnly, occurrences, false))
            {
                // Each pair is added as soon as it is yielded, so an exception later in the
                // iteration leaves the earlier entries in the view.
                view.AddPlacement(node.Key.Fingerprint, node.Value);
            }
        }

        /// <summary>
        /// Lazy, like the private overload: the renderer is queried only on enumeration, each
        /// enumeration resets the animation placements again, and a collapsed-assembly violation
        /// throws during enumeration.
        /// </summary>
        public static IEnumerable<KeyValuePair<ICadComponentOccurrence, PlacementInfo>> GetPlacementInfo(ICadProduct product, ICoreRenderer renderer,
            IEnumerable<ICadComponentOccurrence> occurrences, bool includeIdentity)
        {
            return GetPlacementInfo(renderer, product.GetOccurrencesThatAreUnavailableDueToCollapse(), false, occurrences, includeIdentity);
        }

        private static IEnumerable<KeyValuePair<ICadComponentOccurrence, PlacementInfo>> GetPlacementInfo(
            ICoreRenderer renderer,
            HashSet<int> unavailableOccurrences, 
            bool checkOnly, 
            IEnumerable<ICadComponentOccurrence> occurrences,
            bool includeIdentity)
        {
            // The occurrences are enumerated twice, so the source must give the same order both
            // times; index i has to name the same occurrence in both lists and in every renderer
            // result.
            var occurrencesList = occurrences.ToList();
            List<int> occcurrenceIds = occurrences.Select(occ => occ.Id).ToList();
            var occurrencePlacements = renderer.GetPlacements(occcurrenceIds);
            var occurrenceCoordinateSystems = renderer.GetCoordinateSystems(occcurrenceIds);
            // Getting these also resets the renderer's animation placements, so the check path
            // does not get them, leaving them for the capture.
            var occurrenceAnimationPlacements = checkOnly ? null : renderer.GetAndResetAnimationPlacements(occcurrenceIds);
            var occurrenceAnimationCoordinateSystems = checkOnly ? null : renderer.GetAndResetAnimationCoordinateSystems(occcurrenceIds);

            // The coordinate-system and animation results are indexed by the same i, so each must
            // have at least as many entries as the placements.
            for (int i = 0; i < occurrencePlacements.Count(); ++i)
            {
                // An occurrence counts as changed if either its placement or its coordinate system
                // is not identity; with includeIdentity, unchanged occurrences are yielded too.
                var isDifferent = !occurrencePlacements[i].IsIdentity() ||
                                  !occurrenceCoordinateSystems[i].IsIdentity();
                if (isDifferent || includeIdentity)
                {
                    // Only a changed occurrence in the collapse set throws: if ID 7 is
                    // unavailable, an identity placement for it is still yielded under
                    // includeIdentity, but a moved one aborts the iteration.
                    if (isDifferent && unavailableOccurrences.Contains(occcurrenceIds[i]))
                        throw new CannotTargetEntitiesUnderCollapsedAssemblyException();

                    // The check path stops here, so the null animation arrays are never indexed.
                    if (checkOnly) continue;
                    var placementInfo = new PlacementInfo(occurrencePlacements[i], occurrenceCoordinateSystems[i],
                                                          occurrenceAnimationPlacements[i],
                                                          occurrenceAnimationCoordinateSystems[i]);
                    yield return new KeyValuePair<ICadComponentOccurrence, PlacementInfo>(occurrencesList[i],
                                                                                          placementInfo);
                }
            }
        }
    }
}
