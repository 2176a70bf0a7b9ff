/*
 * Evaluates a named view against a CAD document, turning the view's stored fingerprint-keyed
 * placements, color overrides, query-driven opacities and flashing entries into live entities of
 * the document's product. Visibility is handled by an EntityVisibilityMap built once in the
 * constructor, and the bounding box and the "optimized" or "fully visible" entity lists are
 * derived from its visible and hidden sets. The placement, color, opacity and flash maps are built
 * on first request and then kept in fields, so later calls return the same cached collections. A
 * small static helper at the end gathers attribute usages from a script document and from the
 * toolkit's preference items.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Selmevex.Core.Framework.DynamicObjectModel;
using Selmevex.Core.Framework.Factory;
using Selmevex.Core.Framework.Primitives;
using Selmevex.Core.Framework.Utility;
using Selmevex.Core.Framework.Utility.Math;
using Selmevex.Core.Framework.Documents.Script;
using Selmevex.Core.Framework.Fingerprints;

namespace Selmevex.Core.Framework.Documents
{
    public class EvaluatedNamedView : IEvaluatedNamedView
    {
        private readonly INamedView namedView;
        private readonly ICadDocument cadDocument;

        /// <summary>
        /// Null until the first GetPlacement call builds it; GetFullMatrix and
        /// GetVisibleEntitiesBbox go through that call as well.
        /// </summary>
        private Dictionary<ICadEntity, PlacementInfo> entityPlacementMap;

        /// <summary>
        /// Null until GetAllColorOverrides first runs; the opacity map and the flash set below
        /// follow the same build-once pattern.
        /// </summary>
        private Dictionary<ICadEntity, Color4f> entityColorMap;

        private Dictionary<ICadEntity, float> entityOpacityMap;

        /// <summary>
        /// Created once in the constructor and never replaced; SetOccurrenceVisible changes it in
        /// place, so every later visibility query on this instance sees those changes.
        /// </summary>
        private readonly EntityVisibilityMap entityVisibilityMap;

        private HashSet<ICadPartOccurrence> partFlashSet;

        /// <summary>
        /// A named view is 1:1 associated to a NamedViewDocument
        /// This is enforced in this implementation, in 1 way that the NamedViewDocument and NamedView has the same id.
        /// Another way is that the doc stores the serialized data of the NamedView.
        /// </summary>
        /// <param name="namedView">NamedView object.</param>
        public EvaluatedNamedView(INamedView namedView)
            : this(namedView, namedView.OwnerCadDoc, null)
        {
        }

        /// <summary>
        /// The one-argument overload passes null for occurrenceIdToSubTreeMap, and either way the
        /// value is handed on unchanged to the EntityVisibilityMap together with the view's shown
        /// entities and queries.
        /// </summary>
        public EvaluatedNamedView(
            INamedView namedView,
            ICadDocument cadDocument,
            Dictionary<int, ICadOccurrence[]> occurrenceIdToSubTreeMap)
        {
            this.namedView = namedView;
            this.cadDocument = cadDocument;

            entityVisibilityMap = new EntityVisibilityMap(
                namedView.EntitiesToShow, cadDocument, occurrenceIdToSubTreeMap, namedView.Queries
            );
        }

        /// <summary>
        /// Combines the view's placement override for the occurrence, when one exists, with the
        /// occurrence's fully resolved transform; when there is no override the matrix is left as
        /// the constructor made it before the multiply.
        /// </summary>
        private Matrix4x4 GetFullMatrix(ICadComponentOccurrence componentOccurrence)
        {
            Matrix4x4 matrix = new Matrix4x4();
            PlacementInfo placement = GetPlacement(componentOccurrence);
            if (placement != null)
                matrix.Set(placement.Placement);
            return matrix.Multiply(componentOccurrence.GetFullyResolvedTransform());
        }

        /// <summary>
        /// Builds the union of the boxes of all visible entities. Part occurrences use their
        /// referenced part's box and their own matrix, while GDT and displayable children use their
        /// own geometry box with their Parent's matrix. Visible entities of any other type add
        /// nothing, so with nothing visible the freshly constructed BBox is returned.
        /// </summary>
        public BBox GetVisibleEntitiesBbox()
        {
            BBox visibleBbox = new BBox();
            foreach (ICadEntity entity in entityVisibilityMap.AllVisibleOccurrences)
            {
                var componentOccurrence = entity as ICadPartOccurrence;
                if (componentOccurrence != null)
                {
                    ICadPartOccurrence childOccurrence = componentOccurrence;
                    BBox childBBox = childOccurrence.ReferencedPart.BBox;
                    AddToVisibleBbox(ref visibleBbox, GetFullMatrix(childOccurrence), childBBox);
                }
                else
                {
                    var gdtChildOccurrence = entity as ICadGdtOccurrence;
                    if (gdtChildOccurrence != null)
                    {
                        ICadGdtOccurrence childOccurrence = gdtChildOccurrence;
                        BBox childBBox = childOccurrence.Gdt.VisualRepresentation.GetBBox();
                        AddToVisibleBbox(ref visibleBbox, GetFullMatrix(childOccurrence.Parent), childBBox);
                    }
                    else
                    {
                        var displayableChildOccurrence = entity as ICadDisplayableChildOccurrence;
                        if (displayableChildOccurrence != null)
                        {
                            ICadDisplayableChildOccurrence childOccurrence = displayableChildOccurrence;
                            // Displayable children whose representation is a Body are left out of
                            // the box.
                            if (childOccurrence.DisplayableChild.VisualRepresentation.ObjectType == ObjectType.Body)
                            {
                                continue;
                            }
                            BBox childBBox = childOccurrence.DisplayableChild.VisualRepresentation.GetBBox();
                            AddToVisibleBbox(ref visibleBbox,
                                GetFullMatrix(childOccurrence.Parent),
                                childBBox);
                        }
                    }
                }
            }
            return visibleBbox;

        }

        /// <summary>
        /// The transform is applied to a new box built from Min and Max, so the caller's box, such
        /// as a part's shared BBox, is not changed; empty boxes are skipped and do not widen the
        /// result.
        /// </summary>
        private static void AddToVisibleBbox(ref BBox visibleBbox, Matrix4x4 matrix, BBox bbox)
        {
            BBox childBBox = new BBox(bbox.Min, bbox.Max);
            if (!childBBox.IsEmpty())
            {
                childBBox.Transform(matrix);
                visibleBbox.Add(childBBox);
            }
        }

        /// <summary>
        /// Returns a new list on each call, so callers can change it without touching the
        /// visibility map.
        /// </summary>
        public List<ICadEntity> GetAllViewableOccurrences()
        {
            return entityVisibilityMap.AllViewableOccurrences.ToList();
        }

        public List<ICadEntity> GetAllVisibleOccurrences()
        {
            return entityVisibilityMap.AllVisibleOccurrences.ToList();
        }

        /// <summary>
        /// Returns visible occurrences that can be drawn as a unit, with true for a "whole parent".
        /// A whole parent is a non-part component occurrence whose entire subtree, not counting
        /// root occurrences, is visible. Kept entries are child occurrences, part occurrences with
        /// at most one body node, and whole parents. Any of these with a whole-parent ancestor is
        /// dropped. Example: assembly A with parts P1 and P2, all visible, gives {A: true}. If only
        /// P1 is visible, the result is {P1: false}, provided P1 has at most one body node.
        /// </summary>
        public Dictionary<ICadEntity, bool> GetOnlyFullyVisibleOccurrences()
        {
            var visibleSet = new HashSet<ICadEntity>(entityVisibilityMap.AllVisibleOccurrences);

            var possibleWholeParents = visibleSet
                                       .Select(
                                           e => new
                                                {
                                                    entity = e,
                                                    occ = e as ICadComponentOccurrence
                                                })
                                       .Where(a => a.occ != null)
                                       .Select(
                                           (a) => new
                                                  {
                                                      Parent = a.occ,
                                                      Subtree = a.occ.GetSubtreeOccurrences()
                                                                 .Where(o => o.TypeOfEntity != EntityType.RootOccurrence)
                                                  })
                                       .ToArray();

            // Part occurrences are never treated as whole parents, even when all of their subtree
            // is visible.
            var wholeParents = possibleWholeParents
                               .Where(
                                   (ps) => !(ps.Parent is ICadPartOccurrence)
                                           && ps.Subtree.All(x => visibleSet.Contains(x)))
                               .ToDictionary(ps => ps.Parent, ps => ps.Subtree);

            // For a non-part occurrence the ?. comparison is null and so false, which means only
            // the child-occurrence or whole-parent tests can keep it.
            return visibleSet.Select(item => new
                                             {
                                                 entity = item,
                                                 occ = item as ICadOccurrence,
                                                 isWholeParent = item is ICadComponentOccurrence && wholeParents.ContainsKey((ICadComponentOccurrence)item)
                                             })
                             .Where(a => a.occ != null &&
                                         (a.occ is ICadChildOccurrence ||
                                          (a.occ as ICadPartOccurrence)?.BodyNodesCount <= 1 ||
                                         a.isWholeParent) &&
                                         a.occ.GetAncestors().All(x => !wholeParents.ContainsKey(x as ICadComponentOccurrence)))
                             .Select(a => new {Occ = a.occ, showChildren = a.isWholeParent})
                             .ToDictionary(x => x.Occ as ICadEntity, x => x.showChildren);
        }

        /// <summary>
        /// Every visible entity starts out marked false, and with includeChildrenOfWholeParents
        /// false every subtree member of a whole parent is removed, leaving just that parent.
        /// </summary>
        public Dictionary<ICadEntity, bool> GetOptimizedVisibleOccurrences()
        {
            return CreateOptimizedEntitiesList(entityVisibilityMap.AllVisibleOccurrences.Select(entity => entity).ToDictionary(e => e, e => false), false);
        }

        public Dictionary<ICadEntity, bool> GetOptimizedHiddenOccurrences()
        {
            return CreateOptimizedEntitiesList(entityVisibilityMap.AllHiddenOccurrences.Select(entity => entity).ToDictionary(e => e, e => false), false);
        }

        public EHideFlag GetVisibility(ICadOccurrence occurrence)
        {
            return entityVisibilityMap.GetVisibility(occurrence);
        }

        /// <summary>
        /// Changes and returns the dictionary passed in. First, each component occurrence whose
        /// whole subtree (without root occurrences) is among the keys is marked true and its
        /// subtree members are removed. Then any other component occurrence that still has a
        /// subtree member among the keys is removed, so only its children stand for it. Example:
        /// with keys {A, P1} and A's subtree {P1, P2}, A is not whole and P1 remains, giving {P1:
        /// false}; with {A, P1, P2} the result is {A: true}. A component whose filtered subtree is
        /// empty counts as whole.
        /// </summary>
        public static Dictionary<ICadEntity, bool> CreateOptimizedEntitiesList(Dictionary<ICadEntity, bool> possibleEntitiesToShow, bool includeChildrenOfWholeParents)
        {
            var possibleSubtrees = possibleEntitiesToShow.Keys
                                       .Select(e => new
                                                    {
                                                        entity = e,
                                                        occ = e as ICadComponentOccurrence
                                                    })
                                       .Where(a => a.occ != null)
                                       .Select(
                                           a => new
                                                {
                                                    Parent = a.occ,
                                                    Subtree = a.occ.GetSubtreeOccurrences()
                                                               .Where(o => o.TypeOfEntity != EntityType.RootOccurrence)
                                                })
                                       .ToArray();

            var wholeParents = possibleSubtrees
                               .Where(ps => EntireSubtreeIsInSet(ps.Subtree, possibleEntitiesToShow))
                               .ToDictionary(ps => ps.Parent, ps => ps.Subtree);

            foreach (var wholeParent in wholeParents)
            {
                var parent = wholeParent.Key;
                if (possibleEntitiesToShow.ContainsKey(parent))
                {
                    possibleEntitiesToShow[parent] = true;
                }

                foreach (var childOccurrence in wholeParent.Value)
                {
                    // When includeChildrenOfWholeParents is false every subtree member is removed;
                    // when it is true only part and child occurrences are removed, and other
                    // subtree occurrences stay as keys.
                    if (!includeChildrenOfWholeParents || (childOccurrence.TypeOfEntity &
                                                       (EntityType.PartOccurrence |
                                                        EntityType.ChildOccurrence)) !=
                        EntityType.None)
                    {
                        possibleEntitiesToShow.Remove(childOccurrence);
                    }
                }
            }

            foreach (var possibleSubtree in possibleSubtrees)
            {
                var parent = possibleSubtree.Parent;
                if (wholeParents.ContainsKey(parent))
                    continue;
                // A parent whose subtree is only partly present is dropped, so its remaining
                // descendants take its place.
                if (possibleSubtree.Subtree.Any(possibleEntitiesToShow.ContainsKey))
                {
                    possibleEntitiesToShow.Remove(parent);
                }
            }

            return possibleEntitiesToShow;
        }

        /// <summary>
        /// All returns true for an empty subtree, which is why a component with no non-root
        /// descendants qualifies as whole.
        /// </summary>
        private static bool EntireSubtreeIsInSet(
        IEnumerable<ICadOccurrence> subtree,
        IDictionary<ICadEntity, bool> set)
        {
            return subtree.All(set.ContainsKey);
        }

        public bool IsOccurrenceVisible(ICadEntity entity)
        {
            return entityVisibilityMap.IsOccurrenceVisible(entity);
        }

        /// <summary>
        /// Ensures the placement map exists, then returns null when the entity has no placement
        /// override in this view.
        /// </summary>
        public PlacementInfo GetPlacement(ICadEntity entity)
        {
            GetPlacement();

            PlacementInfo placement;
            entityPlacementMap.TryGetValue(entity, out placement);
            return placement;
        }

        /// <summary>
        /// On the first call, each stored fingerprint is resolved through the product. Fingerprints
        /// that resolve to nothing, or to a deleted component occurrence, are skipped. When two
        /// fingerprints resolve to the same entity, the first placement is kept. The cached
        /// dictionary itself is returned.
        /// </summary>
        public IEnumerable<KeyValuePair<ICadEntity, PlacementInfo>> GetPlacement()
        {
            if (entityPlacementMap == null)
            {
                entityPlacementMap =
                    new Dictionary<ICadEntity, PlacementInfo>(namedView.PlacementCount);

                ICadProduct product = cadDocument.GetProduct();

                foreach (var keyValuePair in namedView.Placement)
                {
                    var entity = product.FindHideableEntityByFingerprint(keyValuePair.Key);
                    var occurence = entity as ICadComponentOccurrence;
                    if ((occurence != null && occurence.IsDeleted))
                        continue;

                    if (entity != null && !entityPlacementMap.ContainsKey(entity))
                    {
                        entityPlacementMap[entity] = keyValuePair.Value;
                    }
                }
            }

            return entityPlacementMap;
        }

        /// <summary>
        /// The builder returns null when there are no overrides, and that null is replaced with an
        /// empty dictionary so the map is not rebuilt on later calls.
        /// </summary>
        public IEnumerable<KeyValuePair<ICadEntity, Color4f>> GetAllColorOverrides()
        {
            if (entityColorMap == null)
            {
                entityColorMap = BuildNewColorOverrideMap(cadDocument, namedView, true) ?? new Dictionary<ICadEntity, Color4f>();
            }

            return entityColorMap;
        }

        public IEnumerable<KeyValuePair<ICadEntity, float>> GetAllOpacityOverrides()
        {
            if (entityOpacityMap == null)
            {
                entityOpacityMap = BuildNewOpacityOverrideMap(cadDocument, namedView, true) ?? new Dictionary<ICadEntity, float>();
            }

            return entityOpacityMap;
        }

        /// <summary>
        /// Returns null when the view has no color overrides. Only OccurrenceFingerprint keys that
        /// resolve to part occurrences are kept, deleted parts are skipped when
        /// filterOutDeletedParts is set, and the first color wins for an entity reached twice.
        /// </summary>
        public static Dictionary<ICadEntity, Color4f> BuildNewColorOverrideMap(ICadDocument doc, INamedView view, bool filterOutDeletedParts)
        {
            Dictionary<ICadEntity, Color4f> dictionary = null;
            if (view.ColorOverrideCount > 0)
            {
                dictionary = new Dictionary<ICadEntity, Color4f>(view.ColorOverrideCount);
                ICadProduct product = doc.GetProduct();
                foreach (KeyValuePair<ICoreFingerprint, Color4f> colorOverride in view.ColorOverride)
                {
                    if (!(colorOverride.Key is OccurrenceFingerprint))
                        continue;
                    var entity = product.FindHideableEntityByFingerprint(colorOverride.Key);
                    var partOccurrence = entity as ICadPartOccurrence;
                    if (partOccurrence == null ||
                        (filterOutDeletedParts && partOccurrence.IsDeleted))
                        continue;
                    if (!dictionary.ContainsKey(partOccurrence))
                    {
                        dictionary.Add(partOccurrence, colorOverride.Value);
                    }
                }
            }

            return dictionary;
        }

        /// <summary>
        /// Opacities come from the view's queries through EntityVisibilityMap, using a fresh empty
        /// subtree map. Each integer setting is divided by 100, so 40 becomes 0.4f. Null is
        /// returned when there are no queries or they give no settings, and only part occurrences
        /// are kept, with the first value winning.
        /// </summary>
        public static Dictionary<ICadEntity, float> BuildNewOpacityOverrideMap(ICadDocument doc, INamedView view, bool filterOutDeletedParts)
        {
            Dictionary<ICadEntity, float> dictionary = null;
            if (view.Queries.Count > 0)
            {
                Dictionary<ICadEntity, int> viewQueryOpacitySettings = EntityVisibilityMap.GetViewQueryOpacitySettings(doc, view.Queries, new Dictionary<int, ICadOccurrence[]>());
                if (viewQueryOpacitySettings.Count > 0)
                {
                    dictionary = new Dictionary<ICadEntity, float>(viewQueryOpacitySettings.Count);
                    foreach (KeyValuePair<ICadEntity, int> keyValuePair in viewQueryOpacitySettings)
                    {
                        var partOccurrence = keyValuePair.Key as ICadPartOccurrence;
                        if (partOccurrence == null ||
                            (filterOutDeletedParts && partOccurrence.IsDeleted))
                            continue;
                        float opacity = keyValuePair.Value / 100.0f;
                        if (!dictionary.ContainsKey(partOccurrence))
                        {
                            dictionary.Add(partOccurrence, opacity);
                        }
                    }
                }
            }

            return dictionary;
        }

        /// <summary>
        /// The change goes into the shared visibility map and affects later visibility,
        /// bounding-box and list queries; the cached placement, color, opacity and flash data are
        /// not rebuilt.
        /// </summary>
        public void SetOccurrenceVisible(ICadOccurrence occurrence, bool isVisible)
        {
            entityVisibilityMap.SetOccurrenceVisible(occurrence, isVisible);
        }

        public HashSet<ICadPartOccurrence> GetAllFlash()
        {
            if (partFlashSet == null)
            {
                partFlashSet = BuildNewFlashSet(cadDocument, namedView, true) ?? new HashSet<ICadPartOccurrence>();
            }

            return partFlashSet;
        }

        /// <summary>
        /// Unlike the color and opacity builders, this always returns a set, which is empty when
        /// nothing resolves. It keeps only part occurrences reached through OccurrenceFingerprint
        /// entries, and the HashSet folds duplicates into one entry.
        /// </summary>
        public static HashSet<ICadPartOccurrence> BuildNewFlashSet(ICadDocument doc, INamedView view, bool filterOutDeletedParts)
        {
            HashSet<ICadPartOccurrence> set = new HashSet<ICadPartOccurrence>();

            ICadProduct product = doc.GetProduct();
            foreach (var coreFingerprint in view.Flashing)
            {
                if (!(coreFingerprint is OccurrenceFingerprint))
                    continue;

                var entity = product.FindHideableEntityByFingerprint(coreFingerprint);
                var predicate = entity as ICadPartOccurrence;
                if (predicate == null ||
                    (filterOutDeletedParts && predicate.IsDeleted))
                    continue;
                set.Add(predicate);
            }

            return set;
        }
    }

    /// <summary>
    /// Collects the recipe's attribute usages, skipped when recipe is null, followed by those of
    /// each preference item whose Preferences is not null, and returns them as a read-only wrapper.
    /// </summary>
    public static class AttributeUsageHelper
    {
        public static IList<AttributeUsage> GetAttributeUsages(ICadScriptDocument recipe)
        {
            List<AttributeUsage> list = new List<AttributeUsage>();
            if (recipe != null)
            {
                list.AddRange(recipe.GetAttributeUsages());
            }
            foreach (PreferencesItem preferenceItem in CoreToolkitFactory.Instance.GetPreferenceItems())
            {
                if (preferenceItem.Preferences != null)
                {
                    list.AddRange(preferenceItem.Preferences.GetAttributeUsages());
                }
            }
            return list.AsReadOnly();
        }
    }
}
