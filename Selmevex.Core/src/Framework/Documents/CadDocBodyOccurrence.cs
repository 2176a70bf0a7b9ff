/*
 * Links a body to the component occurrence it appears under. Its deletion state, its referenced
 * entity and its initial name all come from the body. Its two fingerprints combine the body with
 * the parent occurrence. After the occurrence is moved to another document, FixYourReferences
 * first rebinds the parent through the base class and then finds the body again by its core entity
 * id.
 */
using Selmevex.Core.Framework.DynamicObjectModel;
using Selmevex.Core.Framework.Fingerprints;
using Selmevex.Core.Framework.Utility;
using System;

namespace Selmevex.Core.Framework.Documents
{
    /// <summary>
    /// Represents the occurrence of a body in an assembly.
    /// This has almost no attributes or behavior.
    /// </summary>
    [Serializable]
    public class CadDocBodyOccurrence : CadDocChildOccurrence, ICadBodyOccurrence
    {
        public CadDocBodyOccurrence(ICadDocument inOwnerDoc, ICadBody body, ICadComponentOccurrence parent)
            : base(inOwnerDoc, parent)
        {
            Body = body;

            // use the parent's action so that this doesn't show up in change history
            actionId = parent.ActionId;

            // The name is copied once, so a later rename of the body does not reach this
            // occurrence.
            Name = body.PublishedName;
        }

        #region ICadEntity Implementation

        public override EntityType TypeOfEntity => EntityType.BodyOccurrence;

        protected override ICoreFingerprint CreateCgxFingerprint()
        {
            // Built from both the body and the parent, so the same body under two different
            // parents yields two different ids.
            return new EntityIdFingerprint(CoreEntityIdFactory.CreateCoreEntityId(Body, Parent));
        }

        #endregion

        #region Fingerprinte

        protected override ICoreFingerprint CreateFingerprint()
        {
            // The parent's fingerprint must be an OccurrenceFingerprint or the cast throws; this
            // fingerprint uses the body's Name, not its PublishedName.
            return new BodyOccurrenceCaxFingerprint((OccurrenceFingerprint)Parent.Fingerprint, Body.Name);
        }

        #endregion

        public override IDynamicObjectType ObjectType => StandardDynamicObjectTypes.OccurrenceType;

        public ICadBody Body { get; private set; }

        /// <summary>
        /// The null check lets an occurrence whose body could not be found after a move still
        /// report its deletion state through the base class.
        /// </summary>
        public override bool IsDeleted => (Body != null && Body.IsDeleted) || base.IsDeleted;

        public override ICadEntity ReferencedEntity => Body;

        public override void FixYourReferences(ICadDocument newOwnerDoc)
        {
            base.FixYourReferences(newOwnerDoc);

            // find myself
            Body = (ICadBody)newOwnerDoc.GetProduct()
                .FindEntityByCoreEntityId(CoreEntityIdFactory.CreateCoreEntityId(Body));
        }

        public override string ToString()
        {
            return $"CadDocBodyOccurrence '{Body.PublishedName}'";
        }
    }
}
