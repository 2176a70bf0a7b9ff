/*
 * Keeps a body's mesh and derives from it a collection of faces that can be looked up by primary
 * id. SetMesh and ReadXml both assign the mesh, then call PopulateFaceData and copy the mesh's
 * DominantColor, so the faces and the color follow whichever mesh was loaded last. The XML form is
 * a Body element that holds the base entity data, a sourceId attribute and then the mesh's own
 * XML, and ReadXml reads these back in that order. The fingerprint is built from the body's core
 * entity id, and a new one is created on each access.
 */
using Selmevex.Core.Framework.DynamicObjectModel;
using Selmevex.Core.Framework.Fingerprints;
using Selmevex.Core.Framework.Formats;
using Selmevex.Core.Framework.Primitives.Mesh;
using Selmevex.Core.Framework.Utility;
using Selmevex.Core.Framework.Utility.CustomEventArgs;
using Selmevex.Core.Framework.Utility.Math;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace Selmevex.Core.Framework.Documents
{
    /// <summary>
    /// Represents a solid or sheet body
    /// </summary>
    [Serializable]
    public class CadDocBody : CadDocDisplayableChild, ICadBody
    {
        #region ICadEntity Implementation

        public override EntityType TypeOfEntity => EntityType.Body;

        #endregion

        #region ICadBody Implementation

        public ICadBody ShallowCopy()
        {
            // MemberwiseClone copies only references, so the copy shares this body's mesh and its
            // faces collection.
            return (CadDocBody) MemberwiseClone();
        }

        #endregion

        #region Public Methods

        public PartMesh GetMesh()
        {
            return mesh;
        }

        public void SetMesh(PartMesh mesh)
        {
            this.mesh = mesh;
            // PopulateFaceData reads the mesh field, so the field must be assigned first; a null
            // mesh throws here, before DominantColor is read.
            PopulateFaceData();
            DominantColor = mesh.DominantColor;
        }

        private PartMesh mesh;

        public FormatId ImportFormatId
        {
            get => importFormatId;
            set => importFormatId = value;
        }

        /// <summary>
        /// Stays FormatId.InvalidId until a caller sets it; neither WriteXml nor ReadXml stores it.
        /// </summary>
        private FormatId importFormatId = FormatId.InvalidId;

        public string SourceCadId { get; private set; }

        public CadDocBody(string sourceId, ICadDagComponent ownerComponent)
            : base(ownerComponent)
        {
            SourceCadId = sourceId;
        }

        #region Serialization

        public override void WriteXml(XmlWriter writer, IFingerprintCatalog fingerprintCatalog,
            Dictionary<DynamicAttributeId, int> idToIndexMap)
        {
            writer.WriteStartElement("Body");
            // The order of base data, sourceId and mesh must match the order of the reads in
            // ReadXml.
            base.WriteXml(writer, fingerprintCatalog, idToIndexMap);

            // write source cad data id
            writer.WriteStartAttribute("sourceId");
            writer.WriteValue(SourceCadId);
            writer.WriteEndAttribute();

            GetMesh()
                .WriteXml(writer);

            writer.WriteEndElement();
        }

        public override void ReadXml(XmlReader reader, Version documentVersion,
            IFingerprintCatalog fingerprintCatalog, AttributeIdAndType[] attributeIds)
        {
            // Positions the reader on the Body element so that the base read and GetAttribute see
            // its attributes.
            reader.ReadToDescendant("Body");

            // read the base class members
            base.ReadXml(reader, documentVersion, fingerprintCatalog, attributeIds);

            SourceCadId = reader.GetAttribute("sourceId");

            mesh = new PartMesh();
            mesh.ReadXml(reader, documentVersion);

            // Moves the reader two nodes past where the mesh read stopped, and the caller
            // continues from there, so a change to the mesh or Body layout needs these steps
            // adjusted to match.
            reader.Read();
            reader.Read();

            // Faces and the dominant color are not serialized; they are rebuilt from the mesh that
            // was just loaded.
            PopulateFaceData();
            DominantColor = mesh.DominantColor;
        }

        #endregion Serialization

        protected override ICoreFingerprint CreateFingerprint()
        {
            return EntityIdFingerprint;
        }

        #region Overridden from CadDocEntity

        /// <summary>
        /// The empty body means no observer notification is sent from here for changes to a body.
        /// </summary>
        protected override void NotifyObservers(DocUpdateType docUpdateType)
        {
            // do nothing 
        }

        #endregion

        #endregion

        #region Face Data

        private FingerprintedCollection<ICadFace> faces = new FingerprintedCollection<ICadFace>();

        public void PopulateFaceData()
        {
            // A new collection replaces the old one, so a collection returned earlier by GetFaces
            // keeps the old faces.
            faces = new FingerprintedCollection<ICadFace>();
            foreach (TriStripFace triStripFace in mesh.TriStripFaceList)
            {
                // The owner must be an ICadPart or the cast throws, and each face takes its
                // tri-strip's FacePid, which FindFaceByPid later searches for.
                ICadVizFace cadFace = new CadDocVizFace((ICadPart)OwnerComponent, null, triStripFace.FacePid);
                cadFace.HasColorAttribute = triStripFace.HasColorAttribute;
                cadFace.Color = triStripFace.Color;

                cadFace.GeometricSignature = GetGeometricSignature(triStripFace, mesh);

                faces.Add(cadFace);
            }
        }

        #region Geometric Signature

        /// <summary>
        /// The center is the midpoint of the face's bounding box and the size comes from BBox.Size,
        /// so a box from (0,0,0) to (2,4,6) gives the center (1,2,3); the mesh's float extreme
        /// point is widened to a double vector.
        /// </summary>
        private static CadGeometricSignature GetGeometricSignature(TriStripFace meshFace, PartMesh mesh)
        {
            BBox bbox = mesh.GetBBox(meshFace);
            Vector3d center = bbox.Min.MidPoint(bbox.Max);
            double size = bbox.Size();

            Coords3f extremePoint = mesh.GetExtremePoint(meshFace);
            var representativePoint = new Vector3d(extremePoint.x, extremePoint.y, extremePoint.z);

            return new CadGeometricSignature(size, center, representativePoint);
        }

        #endregion Geometric Signature

        public ICadFace FindFaceByPid(int facePid)
        {
            // Searches only the faces built by the most recent PopulateFaceData; before any mesh
            // is set, the collection is empty.
            return faces.FindByPrimaryId(facePid);
        }

        public IEnumerable<ICadFace> GetFaces()
        {
            // Returns the live collection, not a copy.
            return faces;
        }

        #endregion Face Data

        #region Fingerprint

        public ICoreFingerprint EntityIdFingerprint =>
            new EntityIdFingerprint(CoreEntityIdFactory.CreateCoreEntityId(this));

        #endregion Fingerprint

        public override string ToString()
        {
            return $"Body '{PublishedName}'";
        }

        public override IDynamicObjectType ObjectType => StandardDynamicObjectTypes.BodyType;

        /// <summary>
        /// Only SetMesh and ReadXml assign this, from the mesh's own dominant color.
        /// </summary>
        public Color4f DominantColor { get; private set; }
    }
}
