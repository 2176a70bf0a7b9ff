using System;
using System.Collections.Generic;
using Selmevex.Core.Framework.Utility;

namespace Selmevex.Core.Framework.Documents.Script.Enums
{
    /// <summary>
    /// An inspection characteristic association resolved against the current model: the entity
    /// found for the stored fingerprint and the annotation fragment it refers to. Two
    /// associations are equal when they name the same entity and fragment.
    /// </summary>
    public class EvaluatedInspectionPlanningAssociation
    {
        public EvaluatedInspectionPlanningAssociation(IFingerprintable associatedEntity, int entityFragmentIndex)
        {
            AssociatedEntity = associatedEntity;
            EntityFragmentIndex = entityFragmentIndex;
        }

        public IFingerprintable AssociatedEntity { get; }

        public int EntityFragmentIndex { get; }

        public override bool Equals(object obj)
        {
            var other = obj as EvaluatedInspectionPlanningAssociation;
            return other != null
                   && Equals(AssociatedEntity, other.AssociatedEntity)
                   && EntityFragmentIndex == other.EntityFragmentIndex;
        }

        public override int GetHashCode()
        {
            int hash = AssociatedEntity != null ? AssociatedEntity.GetHashCode() : 0;
            return hash * 31 + EntityFragmentIndex;
        }
    }
}
