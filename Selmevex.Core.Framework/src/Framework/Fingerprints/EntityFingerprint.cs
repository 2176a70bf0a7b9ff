using System;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Utility;

namespace Selmevex.Core.Framework.Fingerprints
{
    /// <summary>
    /// A fingerprint of a document entity that may also carry the entity's document id. The id
    /// is the fastest way back to the entity, but it is only trusted after FixEntityId has
    /// checked it against the product.
    /// </summary>
    [Serializable]
    public abstract class EntityFingerprint : CoreFingerprint
    {
        protected EntityFingerprint(int? entityId, string name)
        {
            EntityId = entityId;
            Name = name;
        }

        /// <summary>
        /// The document id of the entity, or null when it is not known.
        /// </summary>
        public int? EntityId { get; protected set; }

        public string Name { get; protected set; }

        public override string GetTargetName()
        {
            return Name ?? string.Empty;
        }

        /// <summary>
        /// Looks the entity up again without the id and keeps the id of what is found, or no id
        /// when nothing is found, so a stale id cannot point at the wrong entity.
        /// </summary>
        public virtual void FixEntityId(ICadProduct cadProduct)
        {
            EntityId = null;
            ICadEntity entity = cadProduct.FindEntityByFingerprint(this);
            EntityId = entity?.Id;
        }

        public override ICoreFingerprint FixFingerprintEntityIds(ICadProduct product)
        {
            FixEntityId(product);
            return this;
        }

        /// <summary>
        /// Takes the name from the entity the id refers to when the fingerprint has none.
        /// </summary>
        public override ICoreFingerprint AddMissingFingerprintInformation(ICadProduct cadProduct)
        {
            if (EntityId.HasValue && string.IsNullOrEmpty(Name))
            {
                ICadEntity entity = cadProduct.FindEntityByFingerprint(this);
                if (entity != null)
                {
                    Name = entity.Name;
                }
            }
            return this;
        }

        /// <summary>
        /// Ids only count against each other when both fingerprints have one.
        /// </summary>
        protected bool EntityIdsAgree(EntityFingerprint other)
        {
            return !EntityId.HasValue || !other.EntityId.HasValue || EntityId.Value == other.EntityId.Value;
        }
    }
}
