/*
 * Represents one placement of an overlay text box under a component occurrence. It holds the
 * shared ICadOverlayTextBox definition and passes deletion state, the displayable child and the
 * referenced entity through to it. Its fingerprint combines the parent occurrence's fingerprint
 * with the text box's own, so both the definition and its placement are needed to identify it.
 */
using Selmevex.Core.Framework.DynamicObjectModel;
using Selmevex.Core.Framework.Fingerprints;
using Selmevex.Core.Framework.Utility;
using System;
using System.Collections.Generic;

namespace Selmevex.Core.Framework.Documents
{
    [Serializable]
    public class CadDocOverlayTextBoxOccurrence : CadDocChildOccurrence, ICadOverlayTextBoxOccurrence
    {
        public CadDocOverlayTextBoxOccurrence(ICadDocument inOwnerDoc, ICadOverlayTextBox overlayTextBox, ICadComponentOccurrence parent)
            : base(inOwnerDoc, parent)
        {
            OverlayTextBox = overlayTextBox;
            // The action id is copied once from the definition when the occurrence is built, so
            // later changes to the definition's action id are not reflected here.
            actionId = overlayTextBox.ActionId;
        }

        #region Common Model Information

        /// <summary>
        /// Gets the entity type of this object
        /// </summary>
        public override EntityType TypeOfEntity { get { return EntityType.OverlayTextBoxOccurrence; } }


        protected override ICoreFingerprint CreateFingerprint()
        {
            // Both casts require specific fingerprint types: the parent's must be an
            // OccurrenceFingerprint and the text box's an OverlayTextBoxFingerprint, or an
            // InvalidCastException is thrown.
            var parentFingerprint = (OccurrenceFingerprint)Parent.Fingerprint;
            var textBoxFingerprint = (OverlayTextBoxFingerprint)OverlayTextBox.Fingerprint;
            return new OverlayTextBoxOccurrenceFingerprint(parentFingerprint, textBoxFingerprint);
        }

        #endregion

        #region ICadOverlayTextBoxOccurrence Members

        public override DynamicObjectModel.IDynamicObjectType ObjectType
        {
            // Reports the generic occurrence type, while TypeOfEntity above gives the
            // text-box-specific occurrence kind.
            get { return DynamicObjectModel.StandardDynamicObjectTypes.OccurrenceType; }
        }


        #endregion

        #region ICadOverlayTextBoxOccurrence Members

        /// <summary>
        /// Gets the referenced overlayTextBox of this occurrence.
        /// </summary>
        public ICadOverlayTextBox OverlayTextBox { get; }
        #endregion


        #region FingerprintGraph Support

        /// <summary>
        /// Gets all CAD Model entities that must be found on the
        /// filesystem at this node's location in the fingerprint graph.
        /// </summary>
        public IEnumerable<IFingerprintable> GetAssociatedEntities()
        {
            return null;
        }

        #endregion

        #region ICadDisplayableChildOccurrence Members

        public ICadDisplayableChild DisplayableChild { get { return OverlayTextBox; } }

        #endregion

        #region ICadOccurrence Members

        public override bool IsDeleted
        {
            get
            {
                // A deleted definition makes every occurrence of it count as deleted, even when
                // the occurrence itself was not deleted; otherwise the base class decides.
                if (OverlayTextBox.IsDeleted) { return true; }
                return base.IsDeleted;
            }
        }

        #endregion

        #region Cross Reference lookup information

        /// <summary>
        /// The referenced entity (ICadOverlayTextBox) of this occurrence
        /// </summary>
        public override ICadEntity ReferencedEntity { get { return OverlayTextBox; } }

        #endregion
    }
}
