using System.Collections.Generic;
using Selmevex.Core.Framework.Utility;

namespace Selmevex.Core.Framework.Documents.Script
{
    /// <summary>
    /// This interface guarantees support for multiselection operations and helps to preserve
    /// objects referenced during selection change. It also preserves the order in which items were
    /// select, which may be important for certain scripting actions so don't change that!
    /// This interface guarantees methods are exposed to scripting.
    /// </summary>
    public interface IRichSelection
    {
        /// <summary>
        /// Replaces the whole selection. The order of the input sequence is the selection order
        /// that scripts depend on.
        /// </summary>
        void MakeCurrentSelection(IEnumerable<ICadOccurrence> newSelection);
        /// <summary>
        /// Same as the occurrence overload, but takes already-wrapped selected items.
        /// </summary>
        void MakeCurrentSelection(ISelectedItem[] newSelection);

        /// <summary>
        /// Returns the items in the order they were selected.
        /// </summary>
        List<ISelectedItem> GetCurrentSelection();

        IEnumerable<ICadInstance> GetInstances();
        IEnumerable<ICadOccurrence> GetOccurrences();
        IEnumerable<ICadComponentOccurrence> GetComponentOccurrences();
        IEnumerable<ICadGdtAnnotation> GetGdt();
        IEnumerable<ICadGdtOccurrence> GetGdtOccurrences();
        IEnumerable<ICadOverlayTextBox> GetOverlayTextBoxes();
        IEnumerable<ICadOverlayTextBoxOccurrence> GetOverlayTextBoxOccurrences();
        IEnumerable<ICadSupplementalGeometry> GetSupplementalGeometry();
        IEnumerable<ICadSupplementalGeometryOccurrence> GetSupplementalGeometryOccurrences();
        IEnumerable<ICadDagComponent> GetComponents();
        IEnumerable<ICadFace> GetFaces();
        IEnumerable<INamedView> GetViews();
        /// <summary>
        /// Filters the selection down to entities of the given dynamic object type.
        /// </summary>
        IEnumerable<ICadEntity> GetEntities(Selmevex.Core.Framework.DynamicObjectModel.DynamicObjectTypeId objectTypeId);

        /// <summary>
        /// These flags report which kinds of items the selection holds, so callers can test for a
        /// kind without enumerating the typed getters.
        /// </summary>
        bool IsAnyComponentOccurrenceSelected { get; }
        bool ContainsAnyViewColor { get; }
        bool IsRootOccurrenceSelected { get; }
        bool IsAnyAssemblyOccurrenceSelected { get; }
        bool IsAnyGdtOccurrenceSelected { get; }
        bool IsAnyAnnotation3DOccurrenceSelected { get; }
        bool IsAnySupplementalGeometryOccurrenceSelected { get; }

        bool IsAnyViewOccurrenceSelected { get; }
        bool IsAnyOverlayTextBoxOccurrenceSelected { get; }
        bool IsWorkspaceSelected { get; }


        bool IsAnyDocumentSelected { get; }
        bool IsAnyDocumentPageSelected { get; }

        /// <summary>
        /// Counts only component occurrences. Count gives the total number of selected items.
        /// </summary>
        int ComponentOccurrenceCount { get; }

        /// <summary>
        /// Number of Gd&amp;t balloons selected 
        /// </summary>
        int GdtOccurrenceCount { get; }

        int Count { get; }

        bool IsAnyQuerySelected { get; }
        /// <summary>
        /// The query tied to the current selection. It is relevant when IsAnyQuerySelected is true.
        /// </summary>
        Selmevex.Core.Framework.CommandSets.IQueryCmdArgs SelectedRecipeQuery { get; }

        /// <summary>
        /// Removes item from selection for a givem entity type.
        /// </summary>
        /// <param name="entityType"></param>
        void RemoveItemsWithEntityType(EntityType entityType);

        /// <summary>
        /// Returns a list of Ids for the given entity type (annotations, facets, faces, fonts, NamedViews, pmi, etc)  
        /// </summary>
        IEnumerable<int> GetEntityIds(EntityType entityType);

        /// <summary>
        /// Returns the selected Gd&amp;t occurrences that are not balloons
        /// </summary>
        IEnumerable<ICadGdtOccurrence> GetSelectedNonBalloonGdtOccurrences();

        IEnumerable<ICadDocDocument> GetDocuments();

        IEnumerable<ICadDocDocumentPage> GetDocumentPages();
    }
}
