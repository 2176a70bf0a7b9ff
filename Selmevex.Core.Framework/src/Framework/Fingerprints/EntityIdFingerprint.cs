/*
 * Wraps a CoreEntityId so that it can be used as a fingerprint. Equality, hashing and the target
 * name all pass straight through to that id, and its text form is the only field stored, under
 * "coreid".
 */
using System;
using Selmevex.Core.Framework.Documents;

namespace Selmevex.Core.Framework.Fingerprints
{
    /// <summary>
    /// A fingerprint that is just a core entity id: entity type, document id, parent id and
    /// occurrence breadcrumb. It only holds within the document that made it.
    /// </summary>
    [Serializable]
    public class EntityIdFingerprint : CoreFingerprint
    {
        internal const string KindName = "entityid";

        public EntityIdFingerprint(CoreEntityId entityId)
        {
            // A null id is refused here, so every other member can use EntityId without a null
            // check.
            EntityId = entityId ?? throw new ArgumentNullException(nameof(entityId));
        }

        internal EntityIdFingerprint(FingerprintFields fields)
            : this(CoreEntityId.FromString(fields.GetString("coreid")))
        {
        }

        protected override string Kind => KindName;

        public CoreEntityId EntityId { get; }

        public override string GetTargetName()
        {
            return EntityId.ToString();
        }

        internal override void WriteFields(FingerprintFields fields)
        {
            fields.Add("coreid", EntityId.ToString());
        }

        protected override bool EqualsSameKind(CoreFingerprint other)
        {
            return EntityId.Equals(((EntityIdFingerprint)other).EntityId);
        }

        protected override int GetSameKindHashCode()
        {
            return EntityId.GetHashCode();
        }

        protected override int CompareSameKind(CoreFingerprint other, bool withTolerance)
        {
            // Compares the ids' text forms ordinally, character by character, so the order need
            // not be numeric: a text starting with "10" sorts before one starting with "9".
            return string.CompareOrdinal(EntityId.ToString(), ((EntityIdFingerprint)other).EntityId.ToString());
        }
    }
}
