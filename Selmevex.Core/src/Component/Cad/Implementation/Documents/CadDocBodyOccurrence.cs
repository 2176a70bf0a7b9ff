/*
 * Represents one placement of a body under a component occurrence. It takes its action id from the
 * parent and its name from the body. The occurrence counts as deleted when its body is deleted.
 * When the entity moves to another document, the body reference is re-resolved there by core
 * entity id.
 */
#region Using Statements

using Selmevex.Core.Component.Cad.Interfaces.Documents;
using Selmevex.Core.Component.Cad.Interfaces.Fingerprints;
using Selmevex.Core.Framework.Interfaces.Utility;

#endregion Using Statements

namespace Selmevex.Core.Component.Cad.Implementation.Documents
{
    [System.Serializable]
    public class CadDocBodyOccurrence : CadDocChildOccurrence, ICadBodyOccurrence
    {
        /// <summary>
        /// ActionId is copied from the parent once, at construction, and does not follow later
        /// changes on the parent.
        /// </summary>
        public CadDocBodyOccurrence(ICadDocument inOwnerDoc, ICadBody body, ICadComponentOccurrence parent)
            : base(inOwnerDoc, parent)
        {
            this.body = body;
            this.actionId = parent.ActionId;
            Name = body.PublishedName;
        }

        public override EntityType TypeOfEntity
        {
            get { return EntityType.BodyOccurrence; }
        }

        /// <summary>
        /// The id combines the body with the parent occurrence, so the same body placed under two
        /// parents gives two different ids.
        /// </summary>
        protected override ICoreFingerprint CreateCgxFingerprint()
        {
            var entityIdFingerprint = new EntityIdFingerprint(CoreEntityIdFactory.CreateCoreEntityId(body, Parent));
            return entityIdFingerprint;

        }

        protected override ICoreFingerprint CreateFingerprint()
        {
            // I don't think the occurrence name is unique enough for fingerprinting,
            // but I'm using it to match the previous behavior that used strings.
            // This could easily break.
            return new BodyOccurrenceCaxFingerprint((OccurrenceFingerprint)((IFingerprintable)Parent).Fingerprint, body.Name);
        }

        public override Framework.Interfaces.DynamicObjectModel.IDynamicObjectType ObjectType
        {
            get
            {
                return Framework.Implementation.DynamicObjectModel.StandardDynamicObjectTypes.OccurrenceType;
            }
        }

        private ICadBody body;

        public ICadBody Body
        {
            get { return body; }
        }

        /// <summary>
        /// A deleted body marks the occurrence as deleted even when the base state says otherwise.
        /// A null body falls back to the base state.
        /// </summary>
        public override bool IsDeleted
        {
            get
            {
                if (body != null && body.IsDeleted)
                {
                    return true;
                }

                return base.IsDeleted;
            }
        }

        public override ICadEntity ReferencedEntity
        {
            get { return body; }
        }

        /// <summary>
        /// The base references are fixed first. The body is then replaced by the entity in the new
        /// document's product that has the same core entity id.
        /// </summary>
        public override void FixYourReferences(ICadDocument newOwnerDoc)
        {
            base.FixYourReferences(newOwnerDoc);
            body = (ICadBody)newOwnerDoc.GetProduct().FindEntityByCoreEntityId(CoreEntityIdFactory.CreateCoreEntityId(body));
        }

        public override string ToString()
        {
            return "CadDocBodyOccurrence '" + body.PublishedName + "'";
        }
    }
}
