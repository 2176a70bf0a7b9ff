/*
 * Represents one appearance of a supplemental geometry entity beneath a parent component
 * occurrence. Its fingerprint combines the parent occurrence's fingerprint with the geometry's. It
 * counts as deleted when either the geometry or the occurrence itself is deleted. When the
 * occurrence moves to another document, its geometry reference is looked up again there by core
 * entity id.
 */
using System;
using Selmevex.Core.Component.Cad.Interfaces.Documents;
using Selmevex.Core.Component.Cad.Interfaces.Fingerprints;
using Selmevex.Core.Framework.Interfaces.DynamicObjectModel;
using Selmevex.Core.Framework.Interfaces.Utility;
using Selmevex.Core.Framework.Implementation.DynamicObjectModel;
using Selmevex.Core.Framework.Implementation.Fingerprints;
using Selmevex.Core.Utility;

namespace Selmevex.Core.Component.Cad.Implementation.Documents
{
    [Serializable]
    public class CadDocSupplementalGeometryOccurrence : CadDocChildOccurrence, ICadSupplementalGeometryOccurrence
    {
        private ICadSupplementalGeometry geometry;
        
        public CadDocSupplementalGeometryOccurrence(ICadDocument inOwnerDoc, ICadSupplementalGeometry geometry, ICadComponentOccurrence parent)
            : base(inOwnerDoc, parent)
        {
            this.geometry = geometry;
        }

        #region ICadOccurrence implementation

        public override EntityType TypeOfEntity
        {
            get { return EntityType.OccurrenceSupplementalGeometry; }
        }

        /// <summary>
        /// Both casts throw InvalidCastException if the parent's or the geometry's fingerprint is
        /// of another type.
        /// </summary>
        protected override ICoreFingerprint CreateFingerprint()
        {
            return new SupplementalGeometryOccurrenceFingerprint((OccurrenceFingerprint)Parent.Fingerprint, 
                (SupplementalGeometryFingerprint)geometry.Fingerprint);
        }

        public override IDynamicObjectType ObjectType
        {
            get { return StandardDynamicObjectTypes.OccurrenceType; }
        }
        
        #endregion

        #region ICadSupplementalGeometryOccurrence implementation
        
        public ICadSupplementalGeometry SupplementalGeometry
        {
            get { return geometry; }
        }

        /// <summary>
        /// Returns the same object as SupplementalGeometry, seen through its displayable-child
        /// interface.
        /// </summary>
        public ICadDisplayableChild DisplayableChild
        {
            get { return geometry; }
        }

        /// <summary>
        /// A deleted geometry makes the occurrence read as deleted even when the occurrence's own
        /// flag is clear.
        /// </summary>
        public override bool IsDeleted
        {
            get
            {
                if (geometry.IsDeleted)
                    return true;
                return base.IsDeleted;
            }
        }

        public override ICadEntity ReferencedEntity
        {
            get { return SupplementalGeometry; }
        }

        #endregion

        public override void FixYourReferences(ICadDocument newOwnerDoc)
        {
            base.FixYourReferences(newOwnerDoc);
            // The lookup key is built from the geometry held before the reassignment, so the new
            // document's product must hold an entity with the same core id.
            geometry = (ICadSupplementalGeometry)newOwnerDoc
                .GetProduct()
                .FindEntityByCoreEntityId(CoreEntityIdFactory.CreateCoreEntityId(geometry));
        }

        public override string ToString()
        {
            return "CadDocSupplementalGeometryOccurrence '" + geometry.PublishedName + "'";
        }
    }
}
