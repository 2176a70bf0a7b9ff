/*
 * Represents one appearance of a named view beneath a parent component occurrence. The fingerprint
 * pairs the parent occurrence's fingerprint with the view's, and the occurrence reads as deleted
 * whenever the view is. When the occurrence moves to another document, the view is looked up again
 * through its owner component's id and its own view id.
 */
using System;
using Selmevex.Core.Component.Cad.Interfaces.Documents;
using Selmevex.Core.Component.Cad.Interfaces.Fingerprints;
using Selmevex.Core.Framework.Interfaces.DynamicObjectModel;
using Selmevex.Core.Framework.Interfaces.Utility;
using Selmevex.Core.Framework.Implementation.DynamicObjectModel;
using Selmevex.Core.Framework.Implementation.Fingerprints;
using Selmevex.Core.Component.Cad.Implementation.Documents.Transformation;
using Selmevex.Core.Component.Cad.Interfaces.Documents.Transformation;

namespace Selmevex.Core.Component.Cad.Implementation.Documents
{
    [Serializable]
    public class CadDocViewOccurrence : CadDocChildOccurrence, ICadViewOccurrence
    {
        private INamedView view;

        public CadDocViewOccurrence(ICadDocument inOwnerDoc, INamedView view, ICadComponentOccurrence parent)
            : base(inOwnerDoc, parent)
        {
            this.view = view;
        }

        #region ICadOccurrence implementation

        public override EntityType TypeOfEntity
        {
            get { return EntityType.OccurrenceView ; }
        }

        protected override ICoreFingerprint CreateFingerprint()
        {
            // Both casts throw InvalidCastException when the fingerprints are of other types.
            return new ViewOccurrenceFingerprint((OccurrenceFingerprint)Parent.Fingerprint, (ViewFingerprint)view.Fingerprint);
        }

        public override IDynamicObjectType ObjectType
        {
            get { return StandardDynamicObjectTypes.OccurrenceType; }
        }

        #endregion

        #region ICadViewOccurrence implementation

        public INamedView View
        {
            get { return view; }
        }

        /// <summary>
        /// A deleted view makes the occurrence read as deleted regardless of the occurrence's own
        /// deletion flag.
        /// </summary>
        public override bool IsDeleted
        {
            get
            {
                if (view.IsDeleted)
                    return true;
                return base.IsDeleted;
            }
        }

        public override ICadEntity ReferencedEntity
        {
            get { return View; }
        }

        #endregion

        public override void FixYourReferences(ICadDocument newOwnerDoc)
        {
            base.FixYourReferences(newOwnerDoc);
            // The view is found in two steps: first its owner component by id in the new product,
            // then the view by ViewId within that component; a missing component throws, with the
            // id in the message.
            ICadDagComponent ownerViewComponent = newOwnerDoc.GetProduct().ComponentById(view.OwnerComponent.Id);
            if (ownerViewComponent == null)
            {
                throw new Exception("CadDocViewOccurrence.FixYourReferences - component is null:  " + view.OwnerComponent.Id);
            }
            view = ownerViewComponent.GetViewById(view.ViewId);
        } 
    }
}
