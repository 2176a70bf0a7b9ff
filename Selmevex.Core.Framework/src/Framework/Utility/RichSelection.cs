/*
 * Answers questions about the current selection by resolving its raw items against the product,
 * and for queries and 3D annotations against the recipe, on every call. Nothing is cached, so each
 * result reflects the selection at that moment. Face items are looked up through their parent part
 * occurrence and all other items by entity id. The typed getters filter those entities, and the
 * derived getters map occurrences to their instance, component or referenced entity without
 * duplicates. Some flags and counts come from the basic selection, others are counted here from
 * item types; the static helpers build selection items from occurrences and replace or prune a
 * selection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Selmevex.Core.Framework.CommandSets;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Documents.Script;
using Selmevex.Core.Framework.DynamicObjectModel;

namespace Selmevex.Core.Framework.Utility
{
    /// <summary>
    /// The current selection read against the product and the recipe: the selected items resolved
    /// to occurrences, components, annotations, faces, views, documents and the selected query.
    /// </summary>
    public class RichSelection : IRichSelection
    {
        /// <summary>
        /// May be null; Items and several flag and count members treat null as an empty selection.
        /// </summary>
        private readonly IBasicSelection selection;
        private readonly ICadProduct product;
        private readonly ICadScriptDocument recipe;

        public RichSelection(IBasicSelection selection, ICadProduct product, ICadScriptDocument recipe)
        {
            this.selection = selection;
            this.product = product;
            this.recipe = recipe;
        }

        private IEnumerable<ISelectedItem> Items
        {
            get { return selection ?? Enumerable.Empty<ISelectedItem>(); }
        }

        /// <summary>The entity a selected item stands for, null when the product has none.</summary>
        private static ICadEntity Resolve(ISelectedItem item, ICadProduct product)
        {
            if (product == null || item == null)
            {
                return null;
            }

            // A face is found by its pid in the part that its parent occurrence references; a
            // parent that is not a part occurrence, or a pid not found, gives null.
            if (item.HasFaceInfo)
            {
                var partOccurrence = product.OccurrenceById(item.ParentOccurrenceId) as ICadPartOccurrence;
                return partOccurrence?.ReferencedPart?.FindFaceByPid(item.EntityId) as ICadEntity;
            }

            return product.EntityById(item.EntityId);
        }

        private IEnumerable<ICadEntity> ResolvedEntities
        {
            // Face items are left out and unresolved ids dropped; being a lazy query, it is
            // rebuilt from the current selection each time it is enumerated.
            get { return Items.Where(item => !item.HasFaceInfo).Select(item => Resolve(item, product)).Where(entity => entity != null); }
        }

        public void MakeCurrentSelection(IEnumerable<ICadOccurrence> newSelection)
        {
            SelectOccurrences(newSelection, selection);
        }

        public void MakeCurrentSelection(ISelectedItem[] newSelection)
        {
            selection.MakeCurrentSelection(newSelection);
        }

        public List<ISelectedItem> GetCurrentSelection()
        {
            return Items.ToList();
        }

        public IEnumerable<ICadOccurrence> GetOccurrences()
        {
            return ResolvedEntities.OfType<ICadOccurrence>();
        }

        public IEnumerable<ICadComponentOccurrence> GetComponentOccurrences()
        {
            return ResolvedEntities.OfType<ICadComponentOccurrence>();
        }

        public IEnumerable<ICadInstance> GetInstances()
        {
            // Several occurrences can share an instance: three selected occurrences of one
            // instance give a single instance. Occurrences without an instance are skipped.
            return GetComponentOccurrences().Select(o => o.Instance).Where(i => i != null).Distinct();
        }

        public IEnumerable<ICadDagComponent> GetComponents()
        {
            return GetComponentOccurrences().Select(o => o.DagComponent).Where(c => c != null).Distinct();
        }

        public IEnumerable<ICadGdtOccurrence> GetGdtOccurrences()
        {
            return ResolvedEntities.OfType<ICadGdtOccurrence>();
        }

        public IEnumerable<ICadGdtAnnotation> GetGdt()
        {
            // Each GD&T occurrence contributes the entity it references when that is an
            // annotation; an annotation shared by several occurrences appears once.
            return GetGdtOccurrences().Select(o => o.ReferencedEntity).OfType<ICadGdtAnnotation>().Distinct();
        }

        public IEnumerable<ICadGdtOccurrence> GetSelectedNonBalloonGdtOccurrences()
        {
            return GetGdtOccurrences().Where(o => !o.IsBalloon);
        }

        public IEnumerable<ICadOverlayTextBoxOccurrence> GetOverlayTextBoxOccurrences()
        {
            return ResolvedEntities.OfType<ICadOverlayTextBoxOccurrence>();
        }

        public IEnumerable<ICadOverlayTextBox> GetOverlayTextBoxes()
        {
            return GetOverlayTextBoxOccurrences().Select(o => o.ReferencedEntity).OfType<ICadOverlayTextBox>().Distinct();
        }

        public IEnumerable<ICadSupplementalGeometryOccurrence> GetSupplementalGeometryOccurrences()
        {
            return ResolvedEntities.OfType<ICadSupplementalGeometryOccurrence>();
        }

        public IEnumerable<ICadSupplementalGeometry> GetSupplementalGeometry()
        {
            return GetSupplementalGeometryOccurrences().Select(o => o.ReferencedEntity).OfType<ICadSupplementalGeometry>().Distinct();
        }

        public IEnumerable<ICadFace> GetFaces()
        {
            // The counterpart of ResolvedEntities: only face items, kept when they resolve to
            // faces.
            return Items.Where(item => item.HasFaceInfo).Select(item => Resolve(item, product)).OfType<ICadFace>();
        }

        public IEnumerable<INamedView> GetViews()
        {
            // Items match by bitwise flag, so any type sharing a bit with View counts; the result
            // keeps the product's view order, not the selection's.
            var ids = new HashSet<int>(GetEntityIds(EntityType.View));
            return product == null ? Enumerable.Empty<INamedView>() : product.Views.Where(v => ids.Contains(v.Id));
        }

        public IEnumerable<ICadDocDocument> GetDocuments()
        {
            return ResolvedEntities.OfType<ICadDocDocument>();
        }

        public IEnumerable<ICadDocDocumentPage> GetDocumentPages()
        {
            return ResolvedEntities.OfType<ICadDocDocumentPage>();
        }

        public IEnumerable<ICadEntity> GetEntities(DynamicObjectTypeId objectTypeId)
        {
            // Starts from the resolved entities and adds each selected component occurrence's
            // component and instance, plus the workspace when it is selected; Distinct keeps once
            // an entity reached two ways.
            var entities = ResolvedEntities.ToList();
            // A selected occurrence also stands for its component and its instance.
            entities.AddRange(GetComponentOccurrences().SelectMany(o => new ICadEntity[] { o.DagComponent, o.Instance }).Where(e => e != null).ToList());
            if (IsWorkspaceSelected && product?.Workspace != null)
            {
                entities.Add(product.Workspace);
            }

            // The static object.Equals is used, so an entity without an object type compares null
            // against objectTypeId instead of throwing.
            return entities.Where(e => Equals(e.ObjectType?.Id, objectTypeId)).Distinct();
        }

        public IEnumerable<int> GetEntityIds(EntityType entityType)
        {
            // A bitwise test: entityType may combine kinds, and an item matches when its type
            // shares any bit with it. ToList takes the ids at call time.
            return Items.Where(item => (item.TypeOfEntity & entityType) != 0).Select(item => item.EntityId).ToList();
        }

        public bool IsAnyComponentOccurrenceSelected
        {
            get { return selection != null && selection.IsAnyComponentOccurrenceSelected; }
        }

        public bool ContainsAnyViewColor
        {
            // Only part occurrences with an override colour count; a selected assembly occurrence
            // does not.
            get { return GetComponentOccurrences().OfType<ICadPartOccurrence>().Any(o => o.OverrideColor != null); }
        }

        public bool IsRootOccurrenceSelected
        {
            // Face items are excluded because their EntityId is a face pid, not an occurrence id.
            get { return product?.RootOccurrence != null && Items.Any(item => !item.HasFaceInfo && item.EntityId == product.RootOccurrence.Id); }
        }

        public bool IsAnyAssemblyOccurrenceSelected
        {
            get { return selection != null && selection.IsAnyAssemblyOccurrenceSelected; }
        }

        public bool IsAnyGdtOccurrenceSelected
        {
            get { return selection != null && selection.IsAnyGdtOccurrenceSelected; }
        }

        public bool IsAnyAnnotation3DOccurrenceSelected
        {
            // With no recipe every lookup gives null, so the answer is false.
            get { return GetGdtOccurrences().Any(o => recipe?.FindAnnotation3DFromGdtNode(o) != null); }
        }

        public bool IsAnySupplementalGeometryOccurrenceSelected
        {
            get { return selection != null && selection.IsAnySupplementalGeometryOccurrenceSelected; }
        }

        public bool IsAnyViewOccurrenceSelected
        {
            // Unlike GetEntityIds, these tests need the item type to equal the kind exactly.
            get { return Items.Any(item => item.TypeOfEntity == EntityType.ViewOccurrence); }
        }

        public bool IsAnyOverlayTextBoxOccurrenceSelected
        {
            get { return Items.Any(item => item.TypeOfEntity == EntityType.OverlayTextBoxOccurrence); }
        }

        public bool IsWorkspaceSelected
        {
            get { return Items.Any(item => item.TypeOfEntity == EntityType.Workspace); }
        }

        public bool IsAnyDocumentSelected
        {
            get { return Items.Any(item => item.TypeOfEntity == EntityType.Document || item.TypeOfEntity == EntityType.ExportDocument); }
        }

        public bool IsAnyDocumentPageSelected
        {
            get { return Items.Any(item => item.TypeOfEntity == EntityType.DocumentPage); }
        }

        public int ComponentOccurrenceCount
        {
            get { return selection == null ? 0 : selection.ComponentOccurrenceCount; }
        }

        public int GdtOccurrenceCount
        {
            get { return Items.Count(item => item.TypeOfEntity == EntityType.GdtOccurrence); }
        }

        public int Count
        {
            get { return selection == null ? 0 : selection.Count; }
        }

        public bool IsAnyQuerySelected
        {
            get { return Items.Any(item => item.TypeOfEntity == EntityType.Query); }
        }

        /// <summary>The selected query when it is a recipe query, else null.</summary>
        public IQueryCmdArgs SelectedRecipeQuery
        {
            get
            {
                // A negative SelectedQueryId means no query is selected.
                if (recipe == null || selection == null || selection.SelectedQueryId < 0)
                {
                    return null;
                }

                // Recipe is an alias of Content, so only content queries match; a selected camera
                // query gives null.
                return recipe.Queries.FirstOrDefault(q => q.ActionId == selection.SelectedQueryId && q.Category == QueryCategory.Recipe);
            }
        }

        public void RemoveItemsWithEntityType(EntityType entityType)
        {
            selection.RemoveItemsWithEntityType(entityType);
        }

        /// <summary>Selects the part and assembly occurrences that are not selected, in place of those that are.</summary>
        public void InvertOccurrenceSelection()
        {
            if (product == null)
            {
                return;
            }

            // Example: with occurrences root, A, B and C and only A selected, the new selection is
            // B and C. The whole selection is replaced, and the root is never part of the result.
            var selectedIds = new HashSet<int>(GetComponentOccurrences().Select(o => o.Id));
            var inverted = product.Occurrences.Where(o => !selectedIds.Contains(o.Id) && o != product.RootOccurrence).Cast<ICadOccurrence>();
            SelectOccurrences(inverted, selection);
        }

        /// <summary>The selection item of an occurrence: a child item for GD&amp;T, text boxes and other child occurrences.</summary>
        public static ISelectedItem MakeSelectedItemFromOccurrence(ICadOccurrence occurrence)
        {
            // A child item carries its parent's id; a child occurrence without a parent falls back
            // to a plain item.
            var child = occurrence as ICadChildOccurrence;
            if (child?.Parent != null)
            {
                return new SelectedChildOccurrenceItem(occurrence.TypeOfEntity, child.Parent.Id, occurrence.Id);
            }

            return new SelectedItem(occurrence.TypeOfEntity, occurrence.Id);
        }

        /// <summary>Replaces the selection by the occurrences.</summary>
        public static void SelectOccurrences(IEnumerable<ICadOccurrence> occurrences, IBasicSelection selection)
        {
            // A null list and null entries are tolerated; an empty result clears the selection.
            selection.MakeCurrentSelection((occurrences ?? Enumerable.Empty<ICadOccurrence>()).Where(o => o != null).Select(MakeSelectedItemFromOccurrence).ToArray());
        }

        /// <summary>The entity ids of selected items whose entity the product no longer has.</summary>
        public static IEnumerable<int> GetIdsToClean(IBasicSelection selection, ICadProduct product, ICadScriptDocument recipe)
        {
            if (selection == null)
            {
                return new int[0];
            }

            // Query and workspace items never resolve to a product entity, so they are skipped
            // here; with no product, every other item counts. Distinct keeps one id where several
            // items share it.
            return selection.Where(item => item.TypeOfEntity != EntityType.Query && item.TypeOfEntity != EntityType.Workspace && Resolve(item, product) == null)
                            .Select(item => item.EntityId)
                            .Distinct()
                            .ToList();
        }

        /// <summary>
        /// The entities of the items as T; items that stand for occurrences give the referenced
        /// entity when entityType asks for a non-occurrence kind (a balloon item gives its annotation).
        /// </summary>
        public static IEnumerable<T> ConvertSelectedItemsToEntities<T>(IEnumerable<ISelectedItem> items, EntityType entityType, ICadProduct product)
        {
            // A lazy iterator: nothing resolves until the result is enumerated, and items that do
            // not resolve or are not T are skipped.
            foreach (var item in items ?? Enumerable.Empty<ISelectedItem>())
            {
                var entity = Resolve(item, product);
                // When entityType shares no bit with Occurrence, a child occurrence is swapped for
                // the entity it references; a balloon's GD&T occurrence asked for as an annotation
                // yields that annotation.
                if (entity is ICadChildOccurrence child && (entityType & EntityType.Occurrence) == 0)
                {
                    entity = child.ReferencedEntity;
                }

                if (entity is T converted)
                {
                    yield return converted;
                }
            }
        }
    }
}
