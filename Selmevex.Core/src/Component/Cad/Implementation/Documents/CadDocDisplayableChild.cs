/*
 * Base for document entities that belong to a component and carry a visual representation, a
 * published name and a deletion flag. The owning component supplies the document at construction
 * and is the fallback source of the action id. Changes to the representation or to the deletion
 * flag are reported through observer notifications. The geometric signature is derived from the
 * representation on first use.
 */
using Selmevex.Core.Component.Cad.Interfaces.Documents;
using Selmevex.Core.Component.Cad.Interfaces.Documents.Math;
using Selmevex.Core.Component.Cad.Interfaces.Documents.Primitives;
using Selmevex.Core.Framework.Interfaces.Brep;
using Selmevex.Core.Framework.Interfaces.Utility;
using Selmevex.Core.Framework.Interfaces.Utility.CustomEventArgs;
using Selmevex.Core.Utility;
using Selmevex.Core.Framework.Interfaces.Utility.Math;
using System;

namespace Selmevex.Core.Component.Cad.Implementation.Documents
{
    [Serializable]
    public abstract class CadDocDisplayableChild : CadDocEntity, ICadDisplayableChild
    {
        /// <summary>
        /// Excluded from binary serialization, so it is null after deserialization until the
        /// OwnerComponent setter assigns it; OwnerComponentId, the ActionId fallback and the
        /// VisualRepresentation setter all dereference it.
        /// </summary>
        [NonSerialized]
        private ICadDagComponent ownerComponent;
        private  IPrimitives primitives;
        private bool isDeleted = false;
        private CadGeometricSignature geometricSignature = null;
        private string publishedName;

        /// <summary>
        /// ownerComponent must be non-null because its document is read for the base constructor;
        /// the representation starts as a new, empty Primitives instance.
        /// </summary>
        protected CadDocDisplayableChild(ICadDagComponent ownerComponent)
            : base(ownerComponent.OwnerCadDoc)
        {
            this.ownerComponent = ownerComponent;
            primitives =  new Primitives.Primitives();
        }

        public ICadDagComponent OwnerComponent
        {
            get
            {
                return ownerComponent;
            }
            set
            {
                ownerComponent = value;
            }
        }

        public int OwnerComponentId
        {
            get { return ownerComponent.Id; }
        }

        /// <summary>
        /// An actionId of -1 means none was set on this entity, so the getter returns the owner
        /// component's action id instead; any other value, including one assigned through the
        /// setter, is returned as is.
        /// </summary>
        public override int ActionId
        {
            get
            {
                if (actionId == -1)
                {
                    return ownerComponent.ActionId;
                }

                return actionId;
            }
            set
            {
                actionId = value;
            }
        }

        protected abstract void NotifyObservers(DocUpdateType docUpdateType);

        public IPrimitives VisualRepresentation
        {
            get
            {
                return primitives;
            }
            set
            {
                primitives = value;
                NotifyObservers(ownerComponent.Id,DocUpdateType.RepresentationAttribute);
            }
        }

        public string PublishedName
        {
            // Falls back in order: an explicitly set name, then OriginalPublishedName, then the
            // entity Name; assigning null restores the fallback chain.
            get { 
                return publishedName ?? OriginalPublishedName ?? Name; }
            set { 
                publishedName = value;}
        }

        public string OriginalPublishedName { get; set; }
        
        #region IDynamicObject Members

        public override EntityType TypeOfEntity
        {
            get { return EntityType.EntityDisplayableChild; }
        }

        /// <summary>
        /// No fingerprint is created for this entity type, so callers receive null.
        /// </summary>
        protected override Framework.Interfaces.Utility.ICoreFingerprint CreateFingerprint()
        {
            return null;
        }

        #endregion

        #region ICadDisplayableChild Members
        public bool IsDeleted
        {
            get
            {
                return isDeleted;
            }
            // Assigning the current value returns early, so observers receive a DeletionFlag
            // update only when the flag actually flips.
            set
            {
                if (isDeleted == value)
                {
                    return;
                }

                isDeleted = value;
                NotifyObservers(DocUpdateType.DeletionFlag);
            }
        }

        /// <summary>
        /// Computed from VisualRepresentation on the first read and cached in the field; later
        /// reads return the cached instance, even after the representation is replaced.
        /// </summary>
        public CadGeometricSignature GeometricSignature
        {
            get
            {
                if (geometricSignature == null)
                {
                    geometricSignature = GetGeometricSignature();
                }

                return geometricSignature;
            }
        }

        /// <summary>
        /// Asks the representation for its centroid, length and a point lying on it, then widens
        /// the float coordinates into Point3d values for the signature.
        /// </summary>
        private CadGeometricSignature GetGeometricSignature()
        {
            Coords3f centroid, pointOnObject;
            float length;
            VisualRepresentation.GetCentroidLengthPointOn(out centroid, out length, out pointOnObject);
            return new CadGeometricSignature(length, new Point3d(centroid.x, centroid.y, centroid.z), new Point3d(pointOnObject.x, pointOnObject.y, pointOnObject.z));
        }

        #endregion
    }
}
