using System.Collections.Generic;
using System.Linq;
using Selmevex.Core.Component.Cad.Interfaces.Documents;
using Selmevex.Core.Component.Cad.Interfaces.Documents.Primitives;
using Selmevex.Core.Framework.Interfaces.Utility;
using Selmevex.Core.Framework.Interfaces.Utility.Math;

namespace Selmevex.Core.Component.Cad.Implementation.Documents
{
    public class EvaluatedNamedView : IEvaluatedNamedView
    {
        private readonly INamedView namedView;
        private Dictionary<ICadEntity, PlacementInfo> entityPlacementMap;
        private readonly EntityVisibilityMap entityVisibilityMap;

        public EvaluatedNamedView(INamedView namedView, ICadProduct product, Dictionary<int, ICadOccurrence[]> occurrenceIdToSubTreeMap)
        {
            this.namedView = namedView;
            this.entityVisibilityMap = new EntityVisibilityMap(namedView.EntitiesToHideOrShow, namedView.IsShowMode, product, occurrenceIdToSubTreeMap);
        }

        private Matrix4x4 GetFullMatrix(ICadComponentOccurrence componentOccurrence)
        {
            // With no saved placement, this matrix keeps its default value and is multiplied by
            // the occurrence's resolved transform.
            Matrix4x4 transform = new Matrix4x4();
            PlacementInfo placementInfo = GetPlacement(componentOccurrence);
            if (placementInfo != null)
            {
                transform.Set(placementInfo.Placement);
            }
            // The view placement is applied on top of the occurrence's own resolved transform.
            return transform.Multiply(componentOccurrence.GetFullyResolvedTransform());
        }

        /// <summary>
        /// Returns a bounding box encompassing the visible entities in the evaluated named view.
        /// </summary>
        public BBox GetVisibleEntitiesBbox()
        {
            BBox visibleBbox = new BBox();
            foreach (ICadEntity item in this.entityVisibilityMap.AllVisibleOccurrences)
            {
                ICadPartOccurrence cadPartOcc = item as ICadPartOccurrence;
                if (cadPartOcc != null)
                {
                    ICadPartOccurrence cadPartOccurrence = cadPartOcc;
                    BBox bbox = cadPartOccurrence.ReferencedPart.BBox;
                    AddToVisibleBbox(ref visibleBbox, this.GetFullMatrix(cadPartOccurrence), bbox);
                }
                else
                {
                    ICadGdtOccurrence gdtOccurrence = item as ICadGdtOccurrence;
                    if (gdtOccurrence != null)
                    {
                        ICadGdtOccurrence cadGeoTolOcc = gdtOccurrence;
                        BBox bbox = cadGeoTolOcc.Gdt.VisualRepresentation.GetBBox();
                        // An annotation has no placement of its own, so it uses the matrix of its
                        // parent occurrence.
                        AddToVisibleBbox(ref visibleBbox, this.GetFullMatrix(cadGeoTolOcc.Parent), bbox);
                    }
                    else
                    {
                        ICadDisplayableChildOccurrence cadChildOccurrence = item as ICadDisplayableChildOccurrence;
                        // A child whose visual representation has ObjectType.NONE adds nothing to
                        // the box.
                        if (cadChildOccurrence != null && cadChildOccurrence.DisplayableChild.VisualRepresentation.ObjectType != ObjectType.NONE)
                        {
                            ICadDisplayableChildOccurrence cadChildOcc = cadChildOccurrence;
                            BBox bbox = cadChildOcc.DisplayableChild.VisualRepresentation.GetBBox();
                            AddToVisibleBbox(ref visibleBbox, this.GetFullMatrix(cadChildOcc.Parent), bbox);
                        }
                    }
                }
            }
            return visibleBbox;
        }

        private static void AddToVisibleBbox(ref BBox visibleBbox, Matrix4x4 matrix, BBox bbox)
        {
            // The box is transformed as a copy, so the source box of the part or annotation stays
            // unchanged.
            var transformedBbox = new BBox(bbox.Min, bbox.Max);
            // An empty box is skipped, because transforming it could still give corners that would
            // grow the visible box.
            if (!transformedBbox.IsEmpty())
            {
                transformedBbox.Transform(matrix);
                visibleBbox.Add(transformedBbox);
            }
        }

        public List<ICadEntity> GetAllViewableOccurrences()
        {
            return this.entityVisibilityMap.AllViewableOccurrences.ToList();
        }

        public List<ICadEntity> GetAllVisibleOccurrences()
        {
            return this.entityVisibilityMap.AllVisibleOccurrences.ToList();
        }

        public Dictionary<ICadEntity, bool> GetOptimizedVisibleOccurrences()
        {
            // A new dictionary is built, so trimming it leaves the visibility map untouched. Every
            // entry starts at false and is set to true only for parents found to be whole.
            var possibleEntitiesToShow = this.entityVisibilityMap.AllVisibleOccurrences.Select(entity => entity).ToDictionary(e => e, e => false);
            return CreateOptimizedEntitiesToShowList(possibleEntitiesToShow, false);
        }

        public EHideFlag GetVisibility(ICadOccurrence occurrence)
        {
            return this.entityVisibilityMap.GetVisibility(occurrence);
        }

        /// <summary>
        /// CreateOptimizedEntitiesToShowList is useful when you have something that can hide or show entities and you need to optimize which entities
        /// are completely hidden and which are completely shown. Since an underlying ICadUiOccurrence can be hidden, wholly shown, or show parts of it's children,
        /// we need to maintain all this state ourselves.
        /// </summary>
        /// <param name="possibleEntitiesToShow">The set of entities that might show. This method will remove entities that are definitely not required, leaving
        /// entities where we might need more detail.</param>
        /// <param name="includeChildrenOfWholeParents">This option does two subtle things. 1) We pay attention to whether or not to include the childrent of whole parents.
        /// This is important since one usage of this tells us to show the children of a whole parent, so the inputted state is different than the one we want to optimize
        /// and output. 2) We cleanly separate entities that we're 100% sure need to be shown, and the subtrees of hierarchies where it's not as clear. This allows us to
        /// differentiate between entities that we are sure must be shown vs ones that we are unsure about.</param>
        /// <returns>The output entities that should be shown</returns>
        public static Dictionary<ICadEntity, bool> CreateOptimizedEntitiesToShowList(Dictionary<ICadEntity, bool> possibleEntitiesToShow, bool includeChildrenOfWholeParents)
        {
            // Only component occurrences can stand for a subtree, so other keys are skipped here.
            // Persist references are dropped from each subtree so they never stop a parent from
            // counting as whole.
            var componentsWithSubtree = possibleEntitiesToShow
                .Keys
                .Select(e => new { Key = e, Parent = e as ICadComponentOccurrence })
                .Where(a => a.Parent != null)
                .Select(a => new { Parent = a.Parent, Subtree = a.Parent.GetSubtreeOccurrences().Where(o => o.TypeOfEntity != EntityType.PERSIST_REFERENCE) })
                .ToArray();
            // A parent is whole when every non-persist-reference occurrence beneath it is already
            // a key. An empty subtree passes All, so a component with no such children counts as
            // whole.
            var subtreeOfWholeParents = componentsWithSubtree
                .Where(ps => EntireSubtreeIsInSet(ps.Subtree, possibleEntitiesToShow))
                .ToDictionary(ps => ps.Parent, ps => ps.Subtree);
            foreach (var pair in subtreeOfWholeParents)
            {
                var c = pair.Key;
                // Mark the whole parent as wholly shown
                if (possibleEntitiesToShow.ContainsKey(c))
                {
                    possibleEntitiesToShow[c] = true;
                }
                // Remove the rest of the subtree
                foreach (var s in pair.Value)
                {
                    // With includeChildrenOfWholeParents false, every child of a whole parent is
                    // removed because the parent stands for them. With it true, only external
                    // references and mate constraints are removed and other children stay listed.
                    if (includeChildrenOfWholeParents == false || (s.TypeOfEntity & (EntityType.EXTERNAL_REFERENCE | EntityType.MATE_CONSTRAINT)) != 0)
                    {
                        possibleEntitiesToShow.Remove(s);
                    }
                }
            }
            // This runs after the whole-parent pass, so it sees the trimmed set. A parent that is
            // not whole but still has some listed descendants is removed, and those descendants
            // stay to give the detail.
            foreach (var psPair in componentsWithSubtree)
            {
                var parent = psPair.Parent;
                if (!subtreeOfWholeParents.ContainsKey(parent))
                {
                    // The subtree is a deferred query, so it is evaluated again here against the
                    // dictionary as it now stands.
                    if (psPair.Subtree.Any(possibleEntitiesToShow.ContainsKey))
                    {
                        possibleEntitiesToShow.Remove(parent);
                    }
                }
            }
            // This is the same dictionary that was passed in, changed in place. Callers that need
            // their input unchanged must pass a copy.
            return possibleEntitiesToShow;
        }

        private static bool EntireSubtreeIsInSet(IEnumerable<ICadOccurrence> subtree, IDictionary<ICadEntity, bool> set)
        {
            return subtree.All(@set.ContainsKey);
        }

        /// <summary>
        /// Returns whether the 'occurrence' will be visible when the named view is shown.
        /// </summary>
        public bool IsOccurrenceVisible(ICadEntity entity)
        {
            return entityVisibilityMap.IsOccurrenceVisible(entity);
        }

        /// <summary>
        /// Returns the visible placement for an occurrence.
        /// If it is not present, then null is returned.
        /// </summary>
        public PlacementInfo GetPlacement(ICadEntity entity)
        {
            // This will ensure initialized.
            GetPlacement();
            // ret stays null when the entity has no placement, and GetFullMatrix relies on that.
            PlacementInfo ret;
            this.entityPlacementMap.TryGetValue(entity, out ret);
            return ret;
        }

        /// <summary>
        /// Returns the cached visible placements as a dictionary.
        /// </summary>
        /// <returns>The cached placements.</returns>
        public IEnumerable<KeyValuePair<ICadEntity, PlacementInfo>> GetPlacement()
        {
            // The map is built on first use and then cached. Changes made to the named view's
            // placements later are not picked up.
            if (this.entityPlacementMap == null)
            {
                this.entityPlacementMap = new Dictionary<ICadEntity, PlacementInfo>(namedView.PlacementCount);
                foreach (var pair in namedView.Placement)
                {
                    var occurrenceFingerprint = pair.Key;
                    // Saved placements are keyed by fingerprint and resolved to live entities
                    // here. Fingerprints that resolve to null are dropped.
                    ICadEntity entity = entityVisibilityMap.FindHideableEntityByFingerprint(occurrenceFingerprint);
                    ICadComponentOccurrence componentOccurrence = entity as ICadComponentOccurrence;
                    // Placements of deleted components are ignored. Entities that are not
                    // component occurrences are kept.
                    if (componentOccurrence == null || !componentOccurrence.IsDeleted)
                    {
                        // When two fingerprints resolve to the same entity, the first placement
                        // wins.
                        if (entity != null && !this.entityPlacementMap.ContainsKey(entity))
                        {
                            this.entityPlacementMap[entity] = pair.Value;
                        }
                    }
                }
            }
            return this.entityPlacementMap;
        }

        public void SetOccurrenceVisible(ICadOccurrence occurrence, bool isVisible)
        {
            this.entityVisibilityMap.SetOccurrenceVisible(occurrence, isVisible);
        }
    }
}
