using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.Extensions.Logging;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Utility;

namespace Selmevex.Core.Component.Cad.Implementation.Formats
{
    /// <summary>
    /// Reads and writes the PMI (GD&amp;T annotations) of JT nodes, and keeps the lookups that tie
    /// read annotations to the faces, edges and annotations they refer to.
    /// </summary>
    public static unsafe class JtPmi
    {
        /// <summary>
        /// By file root id, then by owner node id: the references read for that owner's PMI.
        /// </summary>
        public static Dictionary<string, Dictionary<string, List<GdtAssociationId>>> ownerIdToGdtCADIdToAssociationList;

        /// <summary>
        /// By node id: JT entity id to the document entity it became.
        /// </summary>
        public static Dictionary<string, Dictionary<int, CoreEntityId>> jtEntityId2CoreEntityId = new Dictionary<string, Dictionary<int, CoreEntityId>>();

        public static Dictionary<int, ICadGdtAnnotation> pmiIdToCadDocGdtMap = new Dictionary<int, ICadGdtAnnotation>();

        public static Dictionary<int, ICadSupplementalGeometry> supplementalGeometry = new Dictionary<int, ICadSupplementalGeometry>();

        /// <summary>
        /// Forgets everything kept from an earlier read.
        /// </summary>
        public static void Reset()
        {
            ownerIdToGdtCADIdToAssociationList = new Dictionary<string, Dictionary<string, List<GdtAssociationId>>>();
            jtEntityId2CoreEntityId.Clear();
            pmiIdToCadDocGdtMap.Clear();
            supplementalGeometry.Clear();
        }

        /// <summary>
        /// Creates an annotation on the component for each PMI entity of the node and records it in
        /// the view and GD&amp;T lookups. Face and edge references start out on the owning
        /// component; <see cref="AssociatePartFaces"/> moves them to the part that has the faces.
        /// </summary>
        public static void ImportPmi(JtkHierarchy* node, ICadDagComponent component, int actionId, ViewInfo viewInfo, GdtInfo gdtInfo)
        {
            string ownerId = JtOpen.GetJtkId(node);
            List<GdtAssociationId> associations = AssociationList(ownerId);
            foreach (JtkPMIEntity pmi in ((JtkUnitHierarchy*)node)->GetPMIEntities())
            {
                ICadGdtAnnotation gdt = component.CreateCadGdtAnnotation(pmi.Id.ToString(CultureInfo.InvariantCulture), JtUtil.PmiTypeToGdtType(pmi.PmiType));
                gdt.Name = pmi.Name;
                gdt.PublishedName = pmi.Name;
                gdt.ActionId = actionId;
                component.AddGdt(gdt);
                gdtInfo.AddGdtId(gdt.Id, node, pmi.PmiType, pmi.Id);
                viewInfo.AddGdt(JtUtil.PmiKey(pmi.PmiType, ownerId, pmi.Id), gdt);
                pmiIdToCadDocGdtMap[pmi.Id] = gdt;
                foreach (JtkPMIAssociation association in pmi.Associations)
                {
                    EntityType entityType = ToEntityType(association.TargetType);
                    if (entityType == EntityType.Face || entityType == EntityType.Edge)
                    {
                        gdt.AddGdtAssociation(new CoreEntityId(entityType, association.TargetId, component.Id, null));
                    }
                    associations.Add(new GdtAssociationId { gdtAnnotation = gdt, id = association.TargetId, entityType = entityType });
                }
                JtOpen.logger.Log(LogLevel.Debug, "Read PMI " + pmi.Id + " '" + pmi.Name + "' of type " + pmi.PmiType + " on " + ownerId);
            }
        }

        /// <summary>
        /// Points the face references of the part's PMI at the part's mesh faces.
        /// </summary>
        public static void AssociatePartFaces(JtkPart* jtPart, ICadPart cadPart)
        {
            string ownerId = JtOpen.GetJtkId((JtkHierarchy*)jtPart);
            string rootId = JtOpen.GetRootIdFromEntityIdString(ownerId);
            if (!ownerIdToGdtCADIdToAssociationList.TryGetValue(rootId, out var byOwner) || !byOwner.TryGetValue(ownerId, out var associations) || associations.Count == 0)
            {
                return;
            }
            if (!jtEntityId2CoreEntityId.TryGetValue(ownerId, out var cache))
            {
                cache = new Dictionary<int, CoreEntityId>();
                jtEntityId2CoreEntityId.Add(ownerId, cache);
            }
            var mesh = cadPart.GetMesh();
            if (mesh == null)
            {
                return;
            }
            foreach (var face in mesh.TriStripFaceList)
            {
                JtUtil.AddMatchingAssociations(face.FacePid, cadPart.Id, EntityType.Face, associations, cache);
            }
        }

        /// <summary>
        /// Writes the component's annotations that are not deleted as PMI of the node, with their
        /// face and edge references. Returns each annotation's PMI id by its source id (the id its
        /// fingerprints carry).
        /// </summary>
        public static Dictionary<string, int> ExportPmi(ICadDagComponent component, JtkUnitHierarchy* node)
        {
            var pmiIds = new Dictionary<string, int>();
            foreach (ICadGdtAnnotation gdt in component.GdtAnnotations.Where(g => !g.IsDeleted))
            {
                int pmiId = int.TryParse(gdt.SourceCadId, NumberStyles.Integer, CultureInfo.InvariantCulture, out int sourceId) && !pmiIds.ContainsValue(sourceId) ? sourceId : gdt.Id;
                var pmi = new JtkPMIEntity
                {
                    Id = pmiId,
                    PmiType = GdtTypeToPmiType(gdt.GdtType),
                    Name = string.IsNullOrEmpty(gdt.PublishedName) ? gdt.Name : gdt.PublishedName,
                };
                foreach (CoreEntityId association in gdt.GdtAssociations)
                {
                    if (association.EntityType == EntityType.Face || association.EntityType == EntityType.Edge)
                    {
                        pmi.Associations.Add(new JtkPMIAssociation
                        {
                            TargetType = association.EntityType == EntityType.Face ? JtkEntity.TypeID.JtkFACE : JtkEntity.TypeID.JtkEDGE,
                            TargetId = association.EntityId,
                        });
                    }
                }
                node->AddPMIEntity(pmi);
                pmiIds[gdt.SourceCadId ?? ""] = pmiId;
            }
            return pmiIds;
        }

        /// <summary>
        /// The PMI type code of a GD&amp;T type, the reverse of JtUtil.PmiTypeToGdtType; 0 for
        /// types that have no code (they read back as Unknown).
        /// </summary>
        public static int GdtTypeToPmiType(GdtType gdtType)
        {
            switch (gdtType)
            {
                case GdtType.CircularRunOut: return 132;
                case GdtType.TotalRunOut: return 65;
                case GdtType.DatumReference: return 68;
                case GdtType.Profile: return 129;
                case GdtType.Yhalc: return 130;
                case GdtType.Yhalh: return 136;
                case GdtType.Dimension: return 256;
                case GdtType.Xhalh: return 579;
                case GdtType.Xhalc: return 582;
                default: return 0;
            }
        }

        private static List<GdtAssociationId> AssociationList(string ownerId)
        {
            string rootId = JtOpen.GetRootIdFromEntityIdString(ownerId);
            if (!ownerIdToGdtCADIdToAssociationList.TryGetValue(rootId, out var byOwner))
            {
                byOwner = new Dictionary<string, List<GdtAssociationId>>();
                ownerIdToGdtCADIdToAssociationList.Add(rootId, byOwner);
            }
            if (!byOwner.TryGetValue(ownerId, out var list))
            {
                list = new List<GdtAssociationId>();
                byOwner.Add(ownerId, list);
            }
            return list;
        }

        private static EntityType ToEntityType(JtkEntity.TypeID typeId)
        {
            switch (typeId)
            {
                case JtkEntity.TypeID.JtkFACE: return EntityType.Face;
                case JtkEntity.TypeID.JtkEDGE: return EntityType.Edge;
                case JtkEntity.TypeID.JtkPMI: return EntityType.Gdt;
                default: return EntityType.SupplementalGeometry;
            }
        }
    }
}
