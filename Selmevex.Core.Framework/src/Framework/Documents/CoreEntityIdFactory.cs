/*
 * Builds CoreEntityId values for document entities. The generic overload sends any entity through
 * TryCreate, whose type switch picks the entity kind, the id to store and, for things seen through
 * an occurrence, that occurrence's breadcrumb; the typed overloads build bodies, faces and edges
 * directly. Parent ids are set only for faces, edges and views with an owner component; all other
 * ids carry NoParent. A missing occurrence or path yields an empty breadcrumb, so the id equals
 * the definition's id.
 */
using System;
using System.Collections.Generic;
using Selmevex.Core.Framework.Primitives.Mesh;
using Selmevex.Core.Framework.Utility;

namespace Selmevex.Core.Framework.Documents
{
    /// <summary>
    /// Makes core entity ids for document entities, in the form FindEntityByCoreEntityId reads:
    /// definitions by type and id, occurrences by their breadcrumb path, and things seen
    /// through an occurrence by their definition's id plus the occurrence's breadcrumb path.
    /// </summary>
    public static class CoreEntityIdFactory
    {
        /// <summary>
        /// True when CreateCoreEntityId can make an id for this kind of entity.
        /// </summary>
        public static bool IsGenericCreationSupported(ICadEntity entity)
        {
            // Type patterns never match null, so a null entity gives false here rather than an
            // exception.
            return TryCreate(entity, out _);
        }

        public static CoreEntityId CreateCoreEntityId(ICadEntity entity)
        {
            if (entity == null)
            {
                throw new ArgumentNullException(nameof(entity));
            }
            // Unsupported kinds match no case in TryCreate, which leaves id null and returns
            // false.
            if (!TryCreate(entity, out CoreEntityId id))
            {
                throw new ArgumentException("No core entity id can be made for a " + entity.GetType().Name + ".", nameof(entity));
            }
            return id;
        }

        /// <summary>
        /// The id of a definition (body, GD&amp;T, supplemental geometry, text box) as seen
        /// through the given occurrence.
        /// </summary>
        public static CoreEntityId CreateCoreEntityId(ICadEntity entity, ICadComponentOccurrence occurrence)
        {
            // This call throws for null or unsupported entities; the result keeps the type, id and
            // parent but swaps any breadcrumb the entity's own id had for the occurrence's path.
            // Example: body 5 seen through an occurrence with path 1,4 gives "Body|5||1,4".
            CoreEntityId definitionId = CreateCoreEntityId(entity);
            return new CoreEntityId(definitionId.EntityType, definitionId.EntityId, definitionId.ParentId, BreadcrumbOf(occurrence));
        }

        public static CoreEntityId CreateCoreEntityId(ICadBody body)
        {
            return new CoreEntityId(EntityType.Body, body.Id, CoreEntityId.NoParent);
        }

        public static CoreEntityId CreateCoreEntityId(ICadBody body, ICadComponentOccurrence occurrence)
        {
            return new CoreEntityId(EntityType.Body, body.Id, CoreEntityId.NoParent, BreadcrumbOf(occurrence));
        }

        /// <summary>
        /// A face is identified by its id within the owning part.
        /// </summary>
        public static CoreEntityId CreateCoreEntityId(ICadFace face)
        {
            return new CoreEntityId(EntityType.Face, face.FacePid, face.OwnerPartId);
        }

        public static CoreEntityId CreateCoreEntityId(ICadFace face, ICadComponentOccurrence partOccurrence)
        {
            return new CoreEntityId(EntityType.Face, face.FacePid, face.OwnerPartId, BreadcrumbOf(partOccurrence));
        }

        /// <summary>
        /// An edge is identified by its pid within the part the occurrence references, as seen
        /// through that occurrence.
        /// </summary>
        public static CoreEntityId CreateCoreEntityId(IEdgeCurve edge, ICadPartOccurrence partOccurrence)
        {
            if (edge == null)
            {
                throw new ArgumentNullException(nameof(edge));
            }
            // Unlike the face overloads, the parent is the id of the part the occurrence
            // references, not an owner id read from the edge.
            return new CoreEntityId(EntityType.Edge, edge.EdgePid, partOccurrence.ReferencedPart.Id, BreadcrumbOf(partOccurrence));
        }

        private static bool TryCreate(ICadEntity entity, out CoreEntityId id)
        {
            id = null;
            // Ids made with this parent report HasParentId as false and write an empty parent
            // field.
            int none = CoreEntityId.NoParent;
            // Cases are tried in order, so an entity that implements several of these interfaces
            // gets the first match; the occurrence kinds come before the definition kinds.
            switch (entity)
            {
                case ICadComponentOccurrence occurrence:
                    // The occurrence's own breadcrumb path, not its parent's, goes into the id.
                    id = new CoreEntityId(EntityType.Occurrence, occurrence.Id, none, BreadcrumbOf(occurrence));
                    break;
                case ICadGdtOccurrence gdtOccurrence:
                    // The stored id is the annotation definition's, with the breadcrumb of the
                    // GD&T occurrence's Parent.
                    id = new CoreEntityId(EntityType.GdtAnnotation, gdtOccurrence.Gdt.Id, none, BreadcrumbOf(gdtOccurrence.Parent));
                    break;
                case ICadSupplementalGeometryOccurrence geometryOccurrence:
                    // ParentOf yields null when the entity is not an ICadOccurrence, which leaves
                    // the breadcrumb empty.
                    id = new CoreEntityId(EntityType.SupplementalGeometry, geometryOccurrence.SupplementalGeometry.Id, none, BreadcrumbOf(ParentOf(entity)));
                    break;
                case ICadOverlayTextBoxOccurrence textBoxOccurrence:
                    id = new CoreEntityId(EntityType.OverlayTextBox, textBoxOccurrence.OverlayTextBox.Id, none, BreadcrumbOf(ParentOf(entity)));
                    break;
                case ICadBodyOccurrence bodyOccurrence:
                    id = new CoreEntityId(EntityType.Body, bodyOccurrence.Body.Id, none, BreadcrumbOf(ParentOf(entity)));
                    break;
                case ICadPart part:
                    id = new CoreEntityId(EntityType.Part, part.Id, none);
                    break;
                case ICadAssembly assembly:
                    id = new CoreEntityId(EntityType.Assembly, assembly.Id, none);
                    break;
                case ICadInstance instance:
                    id = new CoreEntityId(EntityType.Instance, instance.Id, none);
                    break;
                case ICadGdtAnnotation gdt:
                    id = new CoreEntityId(EntityType.GdtAnnotation, gdt.Id, none);
                    break;
                case ICadSupplementalGeometry geometry:
                    id = new CoreEntityId(EntityType.SupplementalGeometry, geometry.Id, none);
                    break;
                case ICadOverlayTextBox textBox:
                    id = new CoreEntityId(EntityType.OverlayTextBox, textBox.Id, none);
                    break;
                case ICadBody body:
                    id = new CoreEntityId(EntityType.Body, body.Id, none);
                    break;
                case INamedView view:
                    // A view with no owner component gets NoParent, so its text form has an empty
                    // parent field, such as "View|3||".
                    id = new CoreEntityId(EntityType.View, view.Id, view.OwnerComponent != null ? view.OwnerComponent.Id : none);
                    break;
            }
            return id != null;
        }

        private static ICadComponentOccurrence ParentOf(ICadEntity childOccurrence)
        {
            return (childOccurrence as ICadOccurrence)?.Parent;
        }

        private static IEnumerable<int> BreadcrumbOf(ICadComponentOccurrence occurrence)
        {
            // This is null when the occurrence or its path is null; the CoreEntityId constructor
            // turns that into an empty breadcrumb.
            return occurrence?.BreadCrumbPath?.Path;
        }
    }
}
