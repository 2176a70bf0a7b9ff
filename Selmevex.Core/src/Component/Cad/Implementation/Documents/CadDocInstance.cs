#region

using System;
using System.Collections.Generic;
using Selmevex.Core.Component.Cad.Interfaces.Documents;
using Selmevex.Core.Component.Cad.Interfaces.Fingerprints;
using Selmevex.Core.Framework.Implementation.DynamicObjectModel;
using Selmevex.Core.Framework.Implementation.Utility;
using Selmevex.Core.Framework.Implementation.Utility.CustomEventArgs;
using Selmevex.Core.Framework.Implementation.Utility.Math;
using Selmevex.Core.Framework.Interfaces.DynamicObjectModel;
using Selmevex.Core.Framework.Interfaces.Utility;
using Selmevex.Core.Framework.Interfaces.Utility.Math;
using System.Globalization;
using System.Xml;
using Selmevex.Core.Framework.Implementation.CachingComponent;
using Selmevex.Core.Framework.Interfaces.Utility.CustomEventArgs;

#endregion

namespace Selmevex.Core.Component.Cad.Implementation.Documents
{
    /// <summary>
    /// Places a part or sub-assembly inside a product structure, keeping its current and
    /// first-known transform, the component it references by id, and a deleted flag. Transform and
    /// deletion changes notify the occurrences built from this instance.
    /// </summary>
    [Serializable]
    public class CadDocInstance : CadDocDagBase, ICadInstance
    {
        private ICadDagComponent referencedEntity;
        private int originalReferencedEntityId = -1;
        private Matrix4x4 transform = new Matrix4x4();
        private readonly Matrix4x4 originalTransform = new Matrix4x4();

        private bool isOriginalTransformInitialized;
        private uint? sourceCadId;
        private Dictionary<SourceCadIdTrail, bool> ownerAssemblyTrails;
        private int containerAssemblyId;
        private bool isDeleted;

        public CadDocInstance(ICadDocument ownerDocument) : base(ownerDocument)
        {
            GeometricSignature = new CadGeometricSignature(
                ESignatureType.EBoundingBox | ESignatureType.EMass | ESignatureType.EVolume);
        }

        /// <summary>
        /// Null input is ignored. Each trail not already present is copied into a new
        /// SourceCadIdTrail before storing, so later changes to the caller's trail object do not
        /// alter the stored key; the bool values are unused placeholders that make the dictionary
        /// act as a set.
        /// </summary>
        public void AddOwnerAssemblyTrails(IEnumerable<SourceCadIdTrail> trails)
        {
            if (trails == null)
            {
                return;
            }

            if (ownerAssemblyTrails == null)
            {
                ownerAssemblyTrails = new Dictionary<SourceCadIdTrail, bool>();
            }

            foreach (SourceCadIdTrail trail in trails)
            {
                // The key check is made against the caller's trail while the copy is stored, so
                // duplicates are caught only if SourceCadIdTrail equality compares path content.
                if (!ownerAssemblyTrails.ContainsKey(trail))
                {
                    SourceCadIdTrail newTrail = new SourceCadIdTrail();
                    newTrail.AddPath(trail);
                    ownerAssemblyTrails.Add(newTrail, false);
                }
            }
        }


        /// <summary>
        /// Gets/sets the original reference entity -- i.e., the entity that this instance was created with.  This
        /// can be changed with the command to switch the istance's component.
        /// </summary>
        public ICadDagComponent OriginalReferencedEntity
        {
            get { return OwnerCadDoc.GetProduct().ComponentById(originalReferencedEntityId); }
            // Setting this also marks the original transform as initialized, so a later
            // SetTransform no longer records its matrix as the original; set it after the
            // transform if both should be captured.
            set
            {
                ValidateFingerprintModification();
                isOriginalTransformInitialized = true;
                // -1 means no original component; the getter then looks up id -1 in the product.
                originalReferencedEntityId = value != null ? value.Id : -1;
            }
        }
        
        public int OriginalReferencedEntityId
        {
            get { return originalReferencedEntityId; }
        }

        /// <summary>
        /// Gets the referenced entity, if it is a ICadPart; otherwise, null.
        /// </summary>
        public ICadPart ReferencedPart
        {
            get { return referencedEntity as ICadPart; }
        }

        /// <summary>
        /// Gets/sets the id referencing the source CAD ID to which this component belongs.  This is the source from
        /// which the instance was directly instantiated, and is thus different from <see cref="OwnerCadDocId"/>, which
        /// is the source from which the CAD data model which owns this instance was read.  (If the instance was not 
        /// read from a CAD data model, <see cref="SourceCadId"/> will be the id of the CAD data model.)  Will be null if
        /// this entity has not been assigned to a source CAD ID.
        /// </summary>
        public uint? SourceCadId
        {
            get { return sourceCadId; }
            set {
                sourceCadId = value; }
        }

        /// <summary>
        /// Gets the referenced entity, if it is a ICadAssembly; otherwise, null.
        /// </summary>
        public ICadAssembly ReferencedAssembly
        {
            get { return referencedEntity as ICadAssembly; }
        }

        /// <summary>
        /// Gets the entity referenced by this instance.
        /// </summary>
        public ICadDagComponent ReferencedEntity
        {
            get { return referencedEntity; }
            set
            {
                referencedEntity = value;
                // Only the first non-null assignment records the original component; later
                // switches keep the id captured then. Assigning null while still at -1 leaves it
                // at -1.
                if (originalReferencedEntityId == -1)
                {
                    ValidateFingerprintModification();
                    originalReferencedEntityId = referencedEntity == null ? -1 : referencedEntity.Id;
                }
            }
        }

        /// <summary>
        /// All occurrences based on this instance. Read-Only property.
        /// </summary>
        public IEnumerable<ICadComponentOccurrence> InstanceOccurrences
        {
            get { return OwnerCadDoc.GetProduct().GetOccurrencesForEntity(Id); }
        }

        /// <summary>
        /// Set the transform of an instance.  This transform is NOT to be confused with the
        /// occurrence transform.  The instance transform, A, is a matrix transform from instance
        /// to its parent's local coordinate system as follows:
        /// 
        /// P_parent_local = A * P_instance
        /// 
        /// The occurrence transform is obtained as the product of all of the instance transforms,
        /// optionally multiplied by the part's transform if it is a part, up to the desired occurrence
        /// root.  Optionally, this be obtained in document root or product root coordinates as well.
        /// </summary>
        /// <param name="transformMatrix">Transform from instance frame to parent's local frame</param>
        public void SetTransform(Matrix4x4 transformMatrix)
        {
            // The stored matrix is changed in place rather than replaced, so copies handed out by
            // Transform are unaffected.
            transform.Set(transformMatrix);
            // The first transform ever set becomes the original, unless ReadXml or
            // OriginalReferencedEntity already marked it initialized.
            if (!isOriginalTransformInitialized)
            {
                isOriginalTransformInitialized = true;
                originalTransform.Set(transformMatrix);
            }

            // Now notify observers - we do not want to disable transform changes since
            // dimensions update rely on instance transform changes
            foreach (var instOccurrence in InstanceOccurrences)
            {
                instOccurrence.NotifyObservers(null, DocUpdateType.DIMENSIONS_CHANGED);
            }
        }
        /// <summary>
        /// Get the transform of an instance.  This transform is NOT to be confused with the
        /// occurrence transform.  The instance transform, A, is a matrix transform from instance
        /// to its parent's local coordinate system as follows:
        /// 
        /// P_parent_local = A * P_instance
        /// 
        /// The occurrence transform is obtained as the product of all of the instance transforms,
        /// optionally multiplied by the part's transform if it is a part, up to the desired occurrence
        /// root.  Optionally, this be obtained in document root or product root coordinates as well.
        /// </summary>
        public Matrix4x4 Transform
        {
            // Returns a copy so callers cannot change the stored transform without going through
            // SetTransform and its notifications.
            get { return new Matrix4x4(transform); }
        }

        public Matrix4x4 OriginalTransform
        {
            get { return new Matrix4x4(originalTransform); }
        }

        public bool IsDeleted
        {
            get
            {
                return isDeleted;
            }
            set
            {
                // Returning early on an unchanged value avoids sending structure-change
                // notifications when nothing changed.
                if (isDeleted == value)
                {
                    return;
                }
                isDeleted = value;

                // Used as a set so an occurrence reached along more than one path is notified only
                // once.
                Dictionary<ICadComponentOccurrence, bool> allAffectedOccurrences = new Dictionary<ICadComponentOccurrence, bool>();

                foreach (ICadComponentOccurrence currentOccurrence in InstanceOccurrences)
                {
                    GetAffectedOccurrencesRecursive(currentOccurrence, allAffectedOccurrences);
                }

                foreach (ICadComponentOccurrence affectedOccurrence in allAffectedOccurrences.Keys)
                {
                    affectedOccurrence.NotifyObservers(null, DocUpdateType.STRUCTURE_CHANGED);
                }
            }
        }

        /// <summary>
        /// Adds the occurrence and, for assemblies, every descendant below it, so the whole subtree
        /// under a deleted or restored instance is refreshed.
        /// </summary>
        private static void GetAffectedOccurrencesRecursive(ICadComponentOccurrence occurrence, IDictionary<ICadComponentOccurrence, bool> allAffectedOccurrences)
        {
            if (!allAffectedOccurrences.ContainsKey(occurrence))
            {
                allAffectedOccurrences.Add(occurrence, false);
            }

            // Get all affected parents too.
            if (occurrence is ICadAssemblyOccurrence)
            {
                foreach (ICadComponentOccurrence child in ((ICadAssemblyOccurrence)occurrence).Nodes)
                {
                    GetAffectedOccurrencesRecursive(child, allAffectedOccurrences);
                }
            }
        }

        public override IDynamicObjectType ObjectType
        {
            get { return StandardDynamicObjectTypes.InstanceType; }
        }

        public override EntityType TypeOfEntity
        {
            get { return EntityType.INSTANCE_TYPE; }
        }

        protected override  ICoreFingerprint CreateFingerprint()
        {
            // OriginalReferencedEntity must resolve to a component here; with id -1 or an unknown
            // id the Fingerprint access depends on what ComponentById returns.
            return new InstanceFingerprint(
                Id,
                Name,
                OwnerCadDoc.GetProduct().FindIndexOfName(this),
                GeometricSignature,
                ActionId,
                sourceCadId,
                OwnerAssemblyTrails,
                OriginalReferencedEntity.Fingerprint as IDagEntityFingerprint);
        }

        public IEnumerable<SourceCadIdTrail> OwnerAssemblyTrails
        {
            get
            {
                if (ownerAssemblyTrails == null)
                {
                    return null;
                }
                return ownerAssemblyTrails.Keys;
            }
        }

        public ICadAssembly ContainerAssembly
        {
            get
            {
                return OwnerCadDoc.GetProduct().AssemblyById(containerAssemblyId);
            }
            set
            {
                containerAssemblyId = value != null ? value.Id : -1;
            }
        }

        public ICadInstance ShallowCopy(ICadDocument ownerDocument)
        {
            // MemberwiseClone shares every reference field, including originalTransform and the
            // owner trails dictionary; only transform gets its own matrix below.
            CadDocInstance instanceCopy = (CadDocInstance)MemberwiseClone();
            instanceCopy.SetOwnerCadDocNoUpdate(ownerDocument);
            instanceCopy.transform = new Matrix4x4();
            instanceCopy.transform.Set(transform);
            return instanceCopy;
        }

        public ICadInstance DeepCopy(ICadDocument ownerDocument)
        {
            CadDocInstance instanceCopy = (CadDocInstance)ShallowCopy(ownerDocument);
            // A deep copy counts as a new instance: it loses the source CAD id, gets a fresh id
            // and branches off the original's fingerprint.
            instanceCopy.SourceCadId = null;
            instanceCopy.MakeNewId();
            instanceCopy.BranchFromOriginal();
            instanceCopy.OwnerCadDoc = ownerDocument;
            return instanceCopy;
        }

        public override string ToString()
        {
            string description = ReferencedEntity != null
                ? string.Format(CultureInfo.InvariantCulture, " (Component='{0}')", ReferencedEntity.PublishedName)
                : string.Empty;

            return string.Format(CultureInfo.InvariantCulture, "CadDocInstance '{0}'/'{1}'{2}, id {3}", Name,
                PublishedName, description, Id);
        }

        public override void ReadXml(XmlReader reader, Version documentVersion, IFingerprintCatalog fingerprintCatalog,
            AttributeIdAndType[] attributeIds)
        {
            base.ReadXml(reader, documentVersion, fingerprintCatalog, attributeIds);
            // The original transform is written only when it differs from the current one, so when
            // it is absent the SetTransform call below records the current transform as the
            // original as well.
            if (reader.GetAttribute("originalTransform") != null)
            {
                isOriginalTransformInitialized = true;
                originalTransform.FromString(reader.GetAttribute("originalTransform"));
            }

            // Original transform and transform are the same starting off.
            SetTransform(new Matrix4x4(reader.GetAttribute("transform")));
            if (reader.GetAttribute("isDeleted") != null)
            {
                // ok in < 8.1 cad files this was written as a variant list
                try
                {
                    // Older files may store this as a variant data list instead of "True"/"False";
                    // a parse failure falls back to reading that list.
                    IsDeleted = Boolean.Parse(reader.GetAttribute("isDeleted"));
                }
                catch (FormatException)
                {
                    // for some reason, this wasn't always a boolean. If you open 8.0.X files, it shows up as size 1 variant data list
                    CadDocVariantDataList isDeletedDataList = new CadDocVariantDataList(EVariantDataType.EBool, this);
                    isDeletedDataList.FromString(reader.GetAttribute("isDeleted"));
                    //Make this boolean 
                    IsDeleted = isDeletedDataList.GetFreshestData(ActiveVariantKey).ToBool();
                }
            }
            else
            {
                // Setting false explicitly keeps a reused object from keeping a stale flag; the
                // setter does nothing when it is already false.
                IsDeleted = false;
            }

            // Blindly assume pre-3.2.0.5232 files have the correct signature.
            if (documentVersion > new Version("3.2.0.5232"))
            {
                GeometricSignature.FromString(reader.GetAttribute("signature"));
            }

            string scid = reader.GetAttribute("scid");
            if (scid != null)
            {
                // Parsing throws if the attribute is present but not an unsigned integer.
                sourceCadId = uint.Parse(scid, CultureInfo.InvariantCulture);
            }

            // Attributes.
            ReadOptionalAttributeSections(reader, attributeIds, "Instance");
        }

        public override void WriteXml(XmlWriter writer, IFingerprintCatalog fingerprintCatalog,
            Dictionary<DynamicAttributeId, int> idToIndexMap)
        {
            writer.WriteStartElement("Instance");
            base.WriteXml(writer, fingerprintCatalog, idToIndexMap);
            // A fingerprint-only pass writes just the base data; the element is still closed.
            if (fingerprintCatalog.IsFingerprintOnlyPass)
            {
                writer.WriteEndElement();
                return;
            }
            writer.WriteStartAttribute("referencedEntityId");
            // ReferencedEntity must be set before writing; its id is read without a null check.
            writer.WriteValue(ReferencedEntity.Id);
            writer.WriteEndAttribute();
            writer.WriteAttributeString("transform", Transform.ToString());
            if (sourceCadId != null)
            {
                writer.WriteAttributeString("scid", sourceCadId.Value.ToString(CultureInfo.InvariantCulture));
            }

            writer.WriteStartAttribute("originalReferencedEntityId");
            writer.WriteValue(OriginalReferencedEntity.Id);
            writer.WriteEndAttribute();
            // Omitted when equal to the current transform; ReadXml then treats the read transform
            // as the original.
            if (!OriginalTransform.Equals(Transform))
            {
                writer.WriteAttributeString("originalTransform", OriginalTransform.ToString());
            }
            // Written only when true; ReadXml defaults a missing value to false.
            if (IsDeleted)
            {
                writer.WriteAttributeString("isDeleted", IsDeleted.ToString());
            }
            writer.WriteAttributeString("signature", GeometricSignature.ToString());
            WriteOfflineAttributeValues(writer, idToIndexMap);
            WriteOriginalAttributeValues(writer, idToIndexMap);

            writer.WriteEndElement();
        }
    }
}
