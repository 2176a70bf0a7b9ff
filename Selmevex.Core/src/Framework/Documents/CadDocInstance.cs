using Selmevex.Core.Framework.DynamicObjectModel;
using Selmevex.Core.Framework.Fingerprints;
using Selmevex.Core.Framework.Utility;
using Selmevex.Core.Framework.Utility.CustomEventArgs;
using Selmevex.Core.Framework.Utility.Math;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml;

namespace Selmevex.Core.Framework.Documents
{
    /// <summary>
    /// A pointer to a component with transformation (position and orientation).
    /// </summary>
    [Serializable()]
    public class CadDocInstance : CadDocDagBase, ICadInstance
    {
        #region Data members

        private ICadDagComponent referencedEntity;
        private Matrix4x4 transform = new Matrix4x4();
        private readonly Matrix4x4 originalTransform = new Matrix4x4();
        private bool isOriginalTransformInitialized = false;
        private uint? sourceCadId = null;
        private Dictionary<SourceCadIdTrail, bool> ownerAssemblyTrails = null;
        private int containerAssemblyId = -1;
        private bool isDeleted = false;

        #endregion

        #region Constructors

        public CadDocInstance(ICadDocument ownerDocument)
            : base(ownerDocument)
        {
            // Every instance carries a signature from construction, so WriteXml can always write
            // it and fingerprints can always read it.
            GeometricSignature = new CadGeometricSignature(ESignatureType.ESIX);
        }

        /// <summary>
        /// Adds the given trails to the OwnerAssemblyTrails property.
        /// </summary>
        /// <param name="trails">The trails to add</param>
        public void AddOwnerAssemblyTrails(IEnumerable<SourceCadIdTrail> trails)
        {
            if (trails == null)
            {
                return;
            }
            if (ownerAssemblyTrails == null)
            {
                ownerAssemblyTrails =
                    new Dictionary<SourceCadIdTrail, bool>();
            }
            foreach (SourceCadIdTrail trail in trails)
            {
                // Trails already present are skipped, so repeated or duplicate input adds each
                // trail once; new trails are stored as copies built with AddPath.
                if (ownerAssemblyTrails.ContainsKey(trail) == false)
                {
                    SourceCadIdTrail newTrail = new SourceCadIdTrail();
                    newTrail.AddPath(trail);
                    ownerAssemblyTrails.Add(newTrail, false);
                }
            }
        }

        #endregion

        #region Properties

        /// <summary>
        /// -1 means no original has been recorded yet; the ReferencedEntity setter tests for this
        /// value.
        /// </summary>
        public int OriginalReferencedEntityId { get; private set; } = -1;   // id of the original part or assembly this instance refers to

        /// <summary>
        /// The original part or assembly this instance refers to
        /// </summary>
        public ICadDagComponent OriginalReferencedEntity
        {
            get
            {
                return OwnerCadDoc.GetProduct().ComponentById(OriginalReferencedEntityId);
            }
            set
            {
                ValidateFingerprintModification();
                // Assigning an original entity marks the original transform as initialized, so a
                // later SetTransform no longer overwrites originalTransform.
                isOriginalTransformInitialized = true;
                OriginalReferencedEntityId = value == null ? -1 : value.Id;
            }
        }

        /// <summary>
        /// The current part this instance refers to, or null if 
        /// the current entity is an assembly.
        /// </summary>
        public ICadPart ReferencedPart => referencedEntity as ICadPart;

        /// <summary>
        /// The source CAD id of this instance.
        /// </summary>
        public uint? SourceCadId
        {
            get
            {
                return sourceCadId;
            }
            set
            {
                sourceCadId = value;
            }
        }

        /// <summary>
        /// The assembly which this instance refers to, or null if the current entity is a part.
        /// </summary>
        public ICadAssembly ReferencedAssembly => referencedEntity as ICadAssembly;

        /// <summary>
        /// The component this instance refers to.
        /// Changing the component also sets the original component if this 
        /// property has not been set yet, so it should be set first.
        /// </summary>
        public ICadDagComponent ReferencedEntity
        {
            get => referencedEntity;
            set
            {
                referencedEntity = value;
                // Only the first non-tracked assignment records the original; later reassignments
                // keep the first entity as the original.
                if (OriginalReferencedEntityId == -1)
                {
                    ValidateFingerprintModification();
                    OriginalReferencedEntityId = referencedEntity == null ? -1 : referencedEntity.Id;
                }
            }
        }

        /// <summary>
        /// A list of all occurrences of the entity referenced by this Instance.
        /// Really only makes sense to call this from instances referencing a part,
        /// because the number of occurrences of an instance depends on how many
        /// times an instance is referenced within an assembly, and there is 
        /// therefore no one definitive way to get this info for instances 
        /// referencing an assembly. 
        /// </summary>
        public IEnumerable<ICadComponentOccurrence> InstanceOccurrences =>
            OwnerCadDoc.GetProduct().GetOccurrencesForEntity(Id);

        /// <summary>
        /// Sets the new transform matrix for a component (called when a user moves the part).
        /// </summary>
        public void SetTransform(Matrix4x4 transformMatrix)
        {
            transform.Set(transformMatrix);
            // The first transform set becomes the original one; later moves change only the
            // current transform.
            if (isOriginalTransformInitialized == false)
            {
                isOriginalTransformInitialized = true;
                originalTransform.Set(transformMatrix);
            }
            // Each occurrence of this instance is told to refresh, since they show the moved
            // geometry.
            foreach (ICadComponentOccurrence occurrence in InstanceOccurrences)
            {
                occurrence.NotifyObservers(null, DocUpdateType.EChangeActivation);
            }
        }

        /// <summary>
        /// The transform of the component this instance references.
        /// </summary>
        public Matrix4x4 Transform => new Matrix4x4(transform);

        /// <summary>
        /// The original transform of the component this instance references, before any modification.
        /// </summary>
        public Matrix4x4 OriginalTransform => new Matrix4x4(originalTransform);

        /// <summary>
        /// Gets or sets a value indicating whether the functionality of this instance is currently deleted.
        /// </summary>
        public bool IsDeleted
        {
            get => isDeleted;
            set
            {
                // Setting the same value does nothing, so no redundant removal notifications go
                // out.
                if (isDeleted == value)
                {
                    return;
                }
                isDeleted = value;
                // Find all occurrences not yet notified (if we are removing, 
                // they will not be removed from the occurrence list yet).
                Dictionary<ICadComponentOccurrence, bool> allAffectedOccurrences =
                    new Dictionary<ICadComponentOccurrence, bool>();
                // Child occurrences under assembly occurrences are collected too, since their
                // visible state depends on this instance; the dictionary keeps each one notified
                // once even when trails overlap.
                foreach (ICadComponentOccurrence occurrence in InstanceOccurrences)
                {
                    GetAffectedOccurrencesRecursive(occurrence, allAffectedOccurrences);
                }
                foreach (ICadComponentOccurrence occurrence in allAffectedOccurrences.Keys)
                {
                    // The occurrence's IsDeleted property uses our IsDeleted property 
                    // in its implementation, so it is sufficient to notify the 
                    // deleted occurrences.
                    occurrence.NotifyObservers(null, DocUpdateType.ERemove);
                }
            }
        }

        private static void GetAffectedOccurrencesRecursive(ICadComponentOccurrence occurrence,
            IDictionary<ICadComponentOccurrence, bool> allAffectedOccurrences)
        {
            if (allAffectedOccurrences.ContainsKey(occurrence) == false)
            {
                allAffectedOccurrences.Add(occurrence, false);
            }
            if (occurrence is ICadAssemblyOccurrence assemblyOccurrence)
            {
                foreach (var child in assemblyOccurrence.Nodes)
                {
                    GetAffectedOccurrencesRecursive(child, allAffectedOccurrences);
                }
            }
        }

        /// <summary>
        /// Gets the DynamicObjectType of the CadDocInstance.
        /// </summary>
        public override IDynamicObjectType ObjectType => StandardDynamicObjectTypes.InstanceType;

        /// <summary>
        /// Returns the entity type.
        /// </summary>
        public override EntityType TypeOfEntity => EntityType.EEtInstance;
        #endregion

        #region Methods

        /// <summary>
        /// OriginalReferencedEntity must resolve to an entity here; with an ID of -1 the lookup
        /// result is dereferenced directly.
        /// </summary>
        protected override ICoreFingerprint CreateFingerprint() =>
            new InstanceFingerprint(Id, Name,
                OwnerCadDoc.GetProduct().FindIndexOfName(this),
                GeometricSignature, ActionId, SourceCadId, 
                OwnerAssemblyTrails,
                OriginalReferencedEntity.Fingerprint as IDagEntityFingerprint);

        /// <summary>
        /// Gets the source CAD Ids of all the trails through the product tree at which this
        /// instance appears in the original source file.
        /// </summary>
        /// <value>The trails.</value>
        public IEnumerable<SourceCadIdTrail> OwnerAssemblyTrails
        {
            get
            {
                if (ownerAssemblyTrails == null)
                {
                    return null;
                }
                // Null, not an empty sequence, is returned while no trails were ever added.
                return ownerAssemblyTrails.Keys;
            }
        }

        public ICadAssembly ContainerAssembly
        {
            get => OwnerCadDoc.GetProduct().AssemblyById(containerAssemblyId);
            set => containerAssemblyId = value == null ? -1 : value.Id;
        }

        /// <summary>
        /// Make a hard copy of this instance.
        /// </summary>
        /// <param name="ownerDocument">The new owner document to set for the copy.</param>
        /// <returns>The bitwise copy of this instance.</returns>
        public ICadInstance ShallowCopy(ICadDocument ownerDocument)
        {
            // MemberwiseClone shares references with the source; transform is rebuilt below so
            // moving the copy does not move the original.
            CadDocInstance newInstance = (CadDocInstance)this.MemberwiseClone();

            newInstance.SetOwnerCadDocNoUpdate(ownerDocument);
            newInstance.transform = new Matrix4x4();
            newInstance.transform.Set(this.transform);
            return newInstance;
        }

        /// <summary>
        /// Creates an exact copy of this instance, assigned to a new id.
        /// -OwnerAssemblyTrails is copied as it does not affect fingerprint.
        /// </summary>
        /// <returns>The copy of this instance.</returns>
        public ICadInstance DeepCopy(ICadDocument ownerDocument)
        {
            CadDocInstance newInstance = (CadDocInstance)ShallowCopy(ownerDocument);

            // Empty the source CAD ID, as it no longer matches.
            newInstance.SourceCadId = null;
            // A fresh ID plus a branch from the original keeps the copy's identity separate from
            // the source it was cloned from.
            newInstance.MakeNewId();
            newInstance.BranchFromOriginal();
            newInstance.OwnerCadDoc = ownerDocument;
            return newInstance;
        }

        public override string ToString()
        {
            string referencedEntityString;
            if (this.ReferencedEntity != null)
            {
                referencedEntityString = string.Format(CultureInfo.InvariantCulture,
                    " (Component='{0}')", this.ReferencedEntity.PublishedName);
            }
            else
            {
                referencedEntityString = string.Empty;
            }

            return string.Format(CultureInfo.InvariantCulture,
                "CadDocInstance '{0}'/'{1}'{2}, id {3}",
                this.Name, this.PublishedName, referencedEntityString, this.Id);
        }

        #endregion

        #region Serialization

        public override void ReadXml(XmlReader reader,
            Version documentVersion, IFingerprintCatalog fingerprintCatalog, 
            AttributeIdAndType[] attributeIds)
        {
            base.ReadXml(reader, documentVersion, fingerprintCatalog, attributeIds);

            // originalTransform is read before SetTransform, so SetTransform does not replace it
            // with the current transform when the attribute is present.
            string originalTransformValue = reader.GetAttribute("originalTransform");
            if (originalTransformValue != null)
            {
                this.isOriginalTransformInitialized = true;
                originalTransform.FromString(originalTransformValue);
            }
            SetTransform(new Matrix4x4(reader.GetAttribute("transform")));

            string isDeletedValue = reader.GetAttribute("isDeleted");
            if (isDeletedValue != null)
            {
                try
                {
                    // Plain "True"/"False" is the current form; anything else is parsed as the
                    // variant data list format of earlier documents.
                    IsDeleted = bool.Parse(isDeletedValue);
                }
                catch (FormatException)
                {
                    // Valid, but coming from an earlier version
                    CadDocVariantDataList deletedPropertyData =
                        new CadDocVariantDataList(EVariantDataType.EBool, this);
                    deletedPropertyData.FromString(isDeletedValue);
                    IsDeleted = deletedPropertyData.GetFreshestData(ActiveVariantKey).ToBool();
                }
            }
            else
            {
                // A missing attribute means not deleted, matching WriteXml, which only writes it
                // when true.
                IsDeleted = false;
            }

            // Older documents carry no signature attribute, so the signature from the constructor
            // is kept.
            if (documentVersion > new Version("3.2.0.5232"))
            {
                // New way of serializing instances always outputs a signature
                GeometricSignature.FromString(reader.GetAttribute("signature"));
            }

            // SCID
            string sourceCadIdValue = reader.GetAttribute("scid");
            if (sourceCadIdValue != null)
            {
                sourceCadId = uint.Parse(sourceCadIdValue, CultureInfo.InvariantCulture);
            }

            ReadOptionalAttributeSections(reader, attributeIds, "Instance");
        }

        public override void WriteXml(XmlWriter writer, 
            IFingerprintCatalog fingerprintCatalog, 
            Dictionary<DynamicAttributeId, int> idToIndexMap)
        {
            writer.WriteStartElement("Instance");

            base.WriteXml(writer, fingerprintCatalog, idToIndexMap);

            // A fingerprint-only pass needs just the base data, so the instance-specific
            // attributes are skipped; the element is still closed.
            if (fingerprintCatalog.IsFingerprintOnlyPass)
            {
                writer.WriteEndElement();
                return;
            }

            writer.WriteStartAttribute("referencedEntityId");
            writer.WriteValue(ReferencedEntity.Id);
            writer.WriteEndAttribute();

            writer.WriteAttributeString("transform", Transform.ToString());

            if (sourceCadId != null)
            {
                writer.WriteAttributeString("scid",
                    sourceCadId.Value.ToString(CultureInfo.InvariantCulture));
            }
            writer.WriteStartAttribute("originalReferencedEntityId");
            writer.WriteValue(OriginalReferencedEntity.Id);
            writer.WriteEndAttribute();
            // originalTransform is omitted when it equals the current transform; ReadXml then
            // takes the original from the transform attribute.
            if (OriginalTransform.Equals(Transform) == false)
            {
                writer.WriteAttributeString("originalTransform", OriginalTransform.ToString());
            }
            if (IsDeleted)
            {
                writer.WriteAttributeString("isDeleted", IsDeleted.ToString());
            }
            // The signature is always written, which ReadXml relies on for documents newer than
            // the version it checks.
            writer.WriteAttributeString("signature", GeometricSignature.ToString());
            WriteOfflineAttributeValues(writer, idToIndexMap);
            WriteOriginalAttributeValues(writer, idToIndexMap);
            writer.WriteEndElement();
        }
        #endregion
    }
}
