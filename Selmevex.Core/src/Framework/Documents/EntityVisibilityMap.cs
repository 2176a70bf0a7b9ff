/*
 * Builds a visibility table for the entities of a CAD product, then answers visibility questions
 * from it. InitMap first marks every component occurrence and its GD&T, overlay text, supplemental
 * geometry and body nodes as hidden, then marks the requested entities visible along with their
 * ancestors and, for assemblies, their subtree components. The requested set comes either from
 * entity ids or from fingerprints adjusted by view queries: queries with opacity 0 remove entities
 * and queries with any other opacity add them. The static helpers also turn view queries into
 * per-entity opacity. A shared occurrence-id-to-subtree dictionary is handed to every
 * GetSubtreeOccurrences call.
 */
using Selmevex.Core.Framework.Utility;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Selmevex.Core.Framework.Documents
{
    public class EntityVisibilityMap
    {
        /// <summary>
        /// Entity to visible flag. IsOccurrenceVisible reads it through the indexer, so looking up
        /// an entity that InitMap never added throws KeyNotFoundException.
        /// </summary>
        private readonly Dictionary<ICadEntity, bool> entityVisibilityMap;
        /// <summary>
        /// A null argument is replaced with an empty dictionary, so instance code never passes null
        /// to GetSubtreeOccurrences.
        /// </summary>
        private readonly Dictionary<int, ICadOccurrence[]> occurrenceIdToSubTreeMap;
        private readonly ICadProduct product;

        /// <summary>
        /// Constructor using entity Ids
        /// </summary>
        public EntityVisibilityMap(IEnumerable<int> entityIdsToHideOrShow, ICadDocument cadDocument, Dictionary<int, ICadOccurrence[]> occurrenceIdToSubTreeMap)
        {
            this.occurrenceIdToSubTreeMap = occurrenceIdToSubTreeMap ?? new Dictionary<int, ICadOccurrence[]>();

            product = cadDocument.GetProduct();

            // The occurrence count is only a capacity hint, because child nodes are stored in the
            // same dictionary.
            entityVisibilityMap = new Dictionary<ICadEntity, bool>(product.OccurrenceCount);

            // Select is lazy, so EntityById runs while InitMap enumerates, and InitMap skips any
            // null it yields.
            var entitiesToHideOrShow = entityIdsToHideOrShow.Select(product.EntityById);

            InitMap(entitiesToHideOrShow);
        }

        /// <summary>
        /// Constructor using fingerprints
        /// </summary>
        public EntityVisibilityMap(IEnumerable<ICoreFingerprint> fingerprintsToHideOrShow, ICadDocument cadDocument, Dictionary<int, ICadOccurrence[]> occurrenceIdToSubTreeMap, IList<ViewQueryInfo> viewQueries = null)
        {
            this.occurrenceIdToSubTreeMap = occurrenceIdToSubTreeMap ?? new Dictionary<int, ICadOccurrence[]>();

            product = cadDocument.GetProduct();

            entityVisibilityMap = new Dictionary<ICadEntity, bool>(product.OccurrenceCount);

            // This passes the field, which is already non-null, rather than the raw parameter.
            var entitiesToHideOrShow = GetUnionOfRawViewEntities(cadDocument, fingerprintsToHideOrShow, viewQueries, this.occurrenceIdToSubTreeMap);

            InitMap(entitiesToHideOrShow);
        }
        /// <summary>
        /// With no view queries, the fingerprint matches are used as they are. With view queries,
        /// matched assemblies are expanded to their part occurrences, the same granularity
        /// ResolveQueryExpressions produces, so query results can be added or removed part by part.
        /// </summary>
        public static HashSet<ICadEntity> GetUnionOfRawViewEntities(ICadDocument cadDocument, IEnumerable<ICoreFingerprint> fingerprintsToHideOrShow, IList<ViewQueryInfo> viewQueries, Dictionary<int, ICadOccurrence[]> occurrenceIdToSubTreeMap)
        {
            ICadProduct product = cadDocument.GetProduct();

            // Fingerprints with no hideable match are dropped.
            IEnumerable<ICadEntity> hideEntities = fingerprintsToHideOrShow
                .Select(product.FindHideableEntityByFingerprint)
                .Where(e => e != null);

            HashSet<ICadEntity> hideEntitySets;
            if (viewQueries == null || viewQueries.Count == 0)
            {
                hideEntitySets = new HashSet<ICadEntity>(hideEntities);
            }
            else
            {
                hideEntitySets = new HashSet<ICadEntity>();
                foreach (var entity in hideEntities)
                {
                    if (entity is ICadAssemblyOccurrence asm)
                    {
                        // Reassigning the parameter affects only this call, including the map
                        // passed on at the GetVisibleEntitiesFromViewQueries call.
                        if (occurrenceIdToSubTreeMap == null)
                        {
                            occurrenceIdToSubTreeMap = new Dictionary<int, ICadOccurrence[]>();
                        }

                        foreach (var p in asm.GetSubtreeOccurrences(occurrenceIdToSubTreeMap).OfType<ICadPartOccurrence>())
                        {
                            hideEntitySets.Add(p);
                        }
                    }
                    else
                    {
                        hideEntitySets.Add(entity);
                    }
                }
            }

            // This mutates hideEntitySets in place. With no queries it leaves the set unchanged.
            GetVisibleEntitiesFromViewQueries(cadDocument, viewQueries, hideEntitySets, occurrenceIdToSubTreeMap);

            return hideEntitySets;
        }

        /// <summary>
        /// Results of a zero-opacity query are removed, together with the body nodes of any part
        /// occurrences in them. Results of any other query are added. Queries arrive in descending
        /// opacity, so removals at 0 run after the higher-opacity additions. For example, a part
        /// matched by a 50% query and a 0% query is first added and then removed.
        /// </summary>
        public static void GetVisibleEntitiesFromViewQueries(ICadDocument cadDocument, IList<ViewQueryInfo> viewQueries, HashSet<ICadEntity> entities, Dictionary<int, ICadOccurrence[]> occurrenceIdToSubTreeMap)
        {
            ResolveQueryExpressions(cadDocument, viewQueries, occurrenceIdToSubTreeMap, (opacity, resultSet) =>
            {
                if (opacity == 0)
                {
                    entities.ExceptWith(resultSet);
                    entities.ExceptWith(resultSet.Where(e => e is ICadPartOccurrence).SelectMany(e => (e as ICadPartOccurrence).BodyNodes));
                }
                else
                {
                    entities.UnionWith(resultSet);
                }
            });
        }

        /// <summary>
        /// Does nothing for null or empty viewQueries. Otherwise it evaluates each view query whose
        /// QueryActionId names a product query, in descending opacity. It drops results that are
        /// unavailable due to collapse or are view occurrences, replaces assemblies with their part
        /// occurrences, and hands the opacity and the list to the action.
        /// </summary>
        private static void ResolveQueryExpressions(ICadDocument cadDocument, IList<ViewQueryInfo> viewQueries, Dictionary<int, ICadOccurrence[]> occurrenceIdToSubTreeMap, Action<int, IEnumerable<ICadEntity>> action)
        {
            if (viewQueries != null && viewQueries.Count > 0)
            {
                ICadProduct product = cadDocument.GetProduct();
                HashSet<int> unavailableOccurrences = product.GetOccurrencesThatAreUnavailableDueToCollapse();

                var productSearcher = new ProductSearcher(cadDocument, true, false);

                Dictionary<int, QueryExpression> queries = new Dictionary<int, QueryExpression>();
                foreach (var query in product.Queries)
                {
                    // Add throws ArgumentException if two product queries share an Id.
                    queries.Add(query.Id, query.QueryExpression);
                }

                // OrderByDescending is stable, so queries with equal opacity keep their input
                // order.
                foreach (var viewQuery in viewQueries.OrderByDescending(vqi => vqi.OpacityPercent))
                {
                    // On a miss, query is left null, so view queries with unknown ids are skipped.
                    queries.TryGetValue(viewQuery.QueryActionId, out QueryExpression query);
                    if (query != null)
                    {
                        var result = productSearcher.Search(query, null);

                        // This filter is lazy and runs in the loop below.
                        var resultSet = result
                            .Where(e => !unavailableOccurrences.Contains(e.Id) && !(e is ICadViewOccurrence));

                        List<ICadEntity> resultEntities = new List<ICadEntity>();
                        foreach (var entity in resultSet)
                        {
                            if (entity is ICadAssemblyOccurrence asm)
                            {
                                // Only part occurrences are kept from an assembly's subtree. The
                                // assembly itself and any other subtree occurrences are not passed
                                // on.
                                foreach (var p in asm.GetSubtreeOccurrences(occurrenceIdToSubTreeMap).OfType<ICadPartOccurrence>())
                                {
                                    resultEntities.Add(p);
                                }
                            }
                            else
                            {
                                resultEntities.Add(entity);
                            }
                        }

                        action(viewQuery.OpacityPercent, resultEntities);
                    }
                }
            }
        }

        /// <summary>
        /// Records, for each entity, the lowest opacity among the queries matching it. For example,
        /// an entity matched at 80 and at 30 ends at 30. Entities whose lowest opacity is 0 are
        /// then removed, so one matched at 40 and at 0 is absent. The result is empty when there
        /// are no queries.
        /// </summary>
        public static Dictionary<ICadEntity, int> GetViewQueryOpacitySettings(ICadDocument cadDocument, IList<ViewQueryInfo> viewQueries, Dictionary<int, ICadOccurrence[]> occurrenceIdToSubTreeMap)
        {
            Dictionary<ICadEntity, int> entityToOpacityMap = new Dictionary<ICadEntity, int>();
            ResolveQueryExpressions(cadDocument, viewQueries, occurrenceIdToSubTreeMap, (opacity, resultSet) =>
            {
                foreach (var entity in resultSet)
                {
                    if (entityToOpacityMap.TryGetValue(entity, out int currentOpacity))
                    {
                        if (opacity < currentOpacity)
                        {
                            entityToOpacityMap[entity] = opacity;
                        }
                    }
                    else
                    {
                        entityToOpacityMap.Add(entity, opacity);
                    }
                }
            });

            //Make sure that entities appear in exactly one of visibleEntities, completelyTransparent or opaque.
            foreach (var entity in entityToOpacityMap.Keys.ToArray())
            {
                // The keys were copied with ToArray, so entries can be removed while iterating.
                if (entityToOpacityMap[entity] == 0)
                {
                    entityToOpacityMap.Remove(entity);
                }
            }

            return entityToOpacityMap;
        }

        /// <summary>
        /// The first pass resets every known node to hidden. The second pass only ever sets true,
        /// so the order of the requested entities does not matter. Both foreach loops cast their
        /// elements, so any item that is not of the loop type throws InvalidCastException.
        /// </summary>
        private void InitMap(IEnumerable<ICadEntity> entities)
        {
            foreach (ICadComponentOccurrence partOccurrence in product.Occurrences)
            {
                entityVisibilityMap[partOccurrence] = false;

                foreach (var gdt in partOccurrence.GdtNodes)
                {
                    entityVisibilityMap[gdt] = false;
                }

                foreach (var overlayTextOccurrence in partOccurrence.OverlayTextBoxNodes)
                {
                    entityVisibilityMap[overlayTextOccurrence] = false;
                }

                foreach (var supplementalGeometryOccurrence in partOccurrence.SupplementalGeometryNodes)
                {
                    entityVisibilityMap[supplementalGeometryOccurrence] = false;
                }

                foreach (var body in partOccurrence.BodyNodes)
                {
                    entityVisibilityMap[body] = false;
                }
            }

            foreach (ICadOccurrence entity in entities)
            {
                if (entity != null)
                {
                    // Deleted entities stay hidden, and so do their ancestors unless another
                    // entity reveals them.
                    if (entity is ICadChildOccurrence cIco && cIco.IsDeleted)
                    {
                        continue;
                    }
                    if (entity is ICadComponentOccurrence cco && cco.IsDeleted)
                    {
                        continue;
                    }
                    entityVisibilityMap[entity] = true;

                    // Make sure all parent nodes are revealed to make the entity visible
                    ICadComponentOccurrence parentNode = entity.Parent;
                    // The walk reaches the root occurrence too. The enumerating properties exclude
                    // the root by Id.
                    while (parentNode != null)
                    {
                        entityVisibilityMap[parentNode] = true;
                        parentNode = parentNode.Parent;
                    }

                    //all part of assembly need to be marked visible except for ViewOccurrences
                    if (entity is ICadAssemblyOccurrence ao)
                    {
                        foreach (ICadComponentOccurrence childComponentOccurerence in ao.GetSubtreeOccurrences(occurrenceIdToSubTreeMap).OfType<ICadComponentOccurrence>())
                        {
                            entityVisibilityMap[childComponentOccurerence] = true;
                            // A body node is shown only for parts with exactly one body. Bodies of
                            // parts with several bodies keep their hidden default.
                            if (childComponentOccurerence is ICadPartOccurrence po && po.BodyNodesCount == 1)
                            {
                                entityVisibilityMap[po.BodyNodes.First()] = true;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// This is evaluated lazily, so it reflects later SetOccurrenceVisible calls.
        /// IsOccurrenceVisible throws for keys that are neither component nor child occurrences.
        /// </summary>
        public IEnumerable<ICadEntity> AllVisibleOccurrences
        {
            get
            {
                return entityVisibilityMap.Keys.Where(entity => entity.Id != product.RootOccurrence.Id && IsOccurrenceVisible(entity));
            }
        }

        public IEnumerable<ICadEntity> AllHiddenOccurrences
        {
            get
            {
                return entityVisibilityMap.Keys.Where(entity => entity.Id != product.RootOccurrence.Id && !IsOccurrenceVisible(entity));
            }
        }

        public IEnumerable<ICadEntity> AllViewableOccurrences
        {
            get
            {
                return entityVisibilityMap.Keys.Where(entity => entity.Id != product.RootOccurrence.Id);
            }
        }

        /// <summary>
        /// Combines the occurrence's own flag with those of its subtree, ignoring view occurrences.
        /// Visible with every child visible gives Visible. Hidden with no visible child gives
        /// Hidden. Any mix gives Indeterminate. For example, a visible assembly with one hidden
        /// part is Indeterminate, and a hidden assembly with one visible part is too.
        /// </summary>
        public EHideFlag GetVisibility(ICadOccurrence occurrence)
        {
            bool visible = IsOccurrenceVisible(occurrence);

            bool hidden = false;
            bool visibleChild = false;

            foreach (ICadOccurrence childNode in occurrence.GetSubtreeOccurrences(occurrenceIdToSubTreeMap))
            {
                if (childNode is ICadViewOccurrence) { continue; }

                if (IsOccurrenceVisible(childNode))
                {
                    visibleChild = true;
                }
                else
                {
                    hidden = true;
                }

                // Once both kinds of child have been seen, the result is Indeterminate regardless
                // of the rest, so the scan stops.
                if (visibleChild && hidden)
                    break;
            }

            if (visibleChild && hidden)
                return EHideFlag.Indeterminate;

            if (visible && hidden)
                return EHideFlag.Indeterminate;

            if (!visible && visibleChild)
                return EHideFlag.Indeterminate;

            if (!visible)
                return EHideFlag.Hidden;

            return EHideFlag.Visible;
        }

        public bool IsOccurrenceVisible(ICadEntity entity)
        {
            if (entity is ICadComponentOccurrence cco)
            {
                return IsComponentOccurrenceVisible(cco);
            }
            if (entity is ICadChildOccurrence cIco)
            {
                return IsChildOccurrenceVisible(cIco);
            }

            // Any other entity type has no stored visibility rule here.
            throw new InvalidOperationException("Unexpected entity type");
        }

        private bool IsComponentOccurrenceVisible(ICadComponentOccurrence occurrence)
        {
            return entityVisibilityMap[occurrence];
        }

        private bool IsChildOccurrenceVisible(ICadChildOccurrence childOccurrence)
        {
            return entityVisibilityMap[childOccurrence];
        }

        public void SetOccurrenceVisible(ICadOccurrence occurrence, bool isVisible)
        {
            // The indexer adds the entity if it is absent. Only this entry changes: parents and
            // subtree are not updated, so GetVisibility of an ancestor may become Indeterminate.
            entityVisibilityMap[occurrence] = isVisible;
        }
    }
}
