/*
 * Represents a body of a part document, backed by a mesh. Whenever the mesh is set, whether by
 * SetMesh or by ReadXml, PopulateFaceData rebuilds the face collection from the mesh's tri-strip
 * faces. FindFaceByPid and GetFaces therefore reflect the mesh set most recently. Each face gets a
 * geometric signature taken from the mesh's bounding box and extreme point for that face. The
 * fingerprint is an entity-id fingerprint built fresh from the body on each request. XML writing
 * places the base data, a sourceId attribute and the mesh inside a Body element.
 */
#region Using Statements

using System.Collections.Generic;
using System.Xml;
using Selmevex.Core.Component.Cad.Implementation.Documents.Primitives;
using Selmevex.Core.Component.Cad.Interfaces.Documents;
using Selmevex.Core.Component.Cad.Interfaces.Documents.Primitives;
using Selmevex.Core.Component.Cad.Interfaces.Fingerprints;
using Selmevex.Core.Framework.Interfaces.DynamicObjectModel;
using Selmevex.Core.Framework.Interfaces.Formats;
using Selmevex.Core.Framework.Interfaces.Utility;
using Selmevex.Core.Framework.Interfaces.Utility.CustomEventArgs;
using Selmevex.Core.Framework.Interfaces.Utility.Math;

#endregion Using Statements

namespace Selmevex.Core.Component.Cad.Implementation.Documents
{
    [System.Serializable]
    public class CadDocBody : CadDocDisplayableChild, ICadBody
    {
        public override EntityType TypeOfEntity
        {
            get { return EntityType.Body; }
        }

        /// <summary>
        /// Both FindFaceByPid and GetFaces depend on this mesh, since PopulateFaceData reads it.
        /// </summary>
        private IPartMesh mesh;

        /// <summary>
        /// The is the original model id in simplified product structure of the original source document.
        /// Multiple versions of a model may have the same source id.
        /// </summary>
        private string sourceId;

        /// <summary>
        /// keeps track from where the body is imported. The default format id is an invalid value and
        /// changes to appropriate value when the body is imported from a particular format
        /// </summary>
        private FormatId importFormatId = FormatId.InvalidId;

        /// <summary>
        /// Replaced as a whole by each PopulateFaceData call, never edited in place.
        /// </summary>
        private FingerprintedCollection<ICadFace> faces = new FingerprintedCollection<ICadFace>();

        public CadDocBody(string sourceId, ICadDagComponent ownerComponent)
            : base(ownerComponent)
        {
            this.sourceId = sourceId;
        }

        /// <summary>
        /// MemberwiseClone shares the same mesh and face collection with the original. Calling
        /// SetMesh on the copy gives only the copy a new mesh and new faces.
        /// </summary>
        public ICadBody ShallowCopy()
        {
            return (CadDocBody)MemberwiseClone();
        }

        public IPartMesh GetMesh()
        {
            return mesh;
        }

        /// <summary>
        /// Setting a mesh also rebuilds the faces, so the face lookups stay in step with the mesh.
        /// </summary>
        public void SetMesh(IPartMesh mesh)
        {
            this.mesh = mesh;
            PopulateFaceData();
        }

        public FormatId ImportFormatId
        {
            get { return importFormatId; }
            set { importFormatId = value; }
        }

        public string SourceCadId
        {
            get { return sourceId; }
        }

        /// <summary>
        /// The sourceId attribute has to follow base.WriteXml and come before the mesh is written.
        /// Attributes can only be added while the Body start tag is still open. GetMesh() is called
        /// without a null check.
        /// </summary>
        public override void WriteXml(XmlWriter writer, IFingerprintCatalog fingerprintCatalog, Dictionary<DynamicAttributeId, int> idToIndexMap)
        {
            writer.WriteStartElement("Body");
            base.WriteXml(writer, fingerprintCatalog, idToIndexMap);
            writer.WriteStartAttribute("sourceId");
            writer.WriteValue(sourceId);
            writer.WriteEndAttribute();
            GetMesh().WriteXml(writer);
            writer.WriteEndElement();
        }

        /// <summary>
        /// Mirrors WriteXml. It moves to Body, lets the base read its own part, then reads sourceId
        /// while the reader is still on that element. It then loads a new PartMesh and rebuilds the
        /// faces from it.
        /// </summary>
        public override void ReadXml(XmlReader reader, System.Version documentVersion, IFingerprintCatalog fingerprintCatalog, AttributeIdAndType[] attributeIds)
        {
            reader.ReadToDescendant("Body");
            base.ReadXml(reader, documentVersion, fingerprintCatalog, attributeIds);
            sourceId = reader.GetAttribute("sourceId");
            mesh = new PartMesh();
            mesh.ReadXml(reader, documentVersion);
            reader.Read();
            reader.Read();

            PopulateFaceData();
        }

        /// <summary>
        /// Returns a new fingerprint object on every call, built from the body's current core
        /// entity id.
        /// </summary>
        protected override ICoreFingerprint CreateFingerprint()
        {
            return EntityIdFingerprint;
        }

        /// <summary>
        /// Overridden with an empty body, so a body raises no document update notifications through
        /// this method.
        /// </summary>
        protected override void NotifyObservers(DocUpdateType docUpdateType)
        {
        }

        /// <summary>
        /// Creates one CadDocVizFace for each tri-strip face, in mesh order. Each face is keyed by
        /// the mesh face's FacePid, carries its color data, and is owned by OwnerComponent cast to
        /// ICadPart.
        /// </summary>
        public void PopulateFaceData()
        {
            faces = new FingerprintedCollection<ICadFace>();
            foreach (var meshFace in mesh.TriStripFaceList)
            {
                ICadVizFace docFace = new CadDocVizFace((ICadPart)OwnerComponent, null, meshFace.FacePid);
                docFace.HasColorAttribute = meshFace.HasColorAttribute;
                docFace.Color = meshFace.Color;
                docFace.GeometricSignature = GetGeometricSignature(meshFace, mesh);
                faces.Add(docFace);
            }
        }

        /// <summary>
        /// The signature is built from three values: the bounding box's Size(), the point MidPoint
        /// gives between the box's Min and Max corners, and the mesh's extreme point for the face.
        /// The extreme point comes as float coordinates and is converted to a Point3d here.
        /// </summary>
        private static CadGeometricSignature GetGeometricSignature(ITriStripFace meshFace, IPartMesh mesh)
        {
            BBox bbox = mesh.GetBBox(meshFace);
            Point3d facePoint = bbox.Min.MidPoint(bbox.Max);
            double area = bbox.Size();
            Coords3f coord3F = mesh.GetExtremePoint(meshFace);
            Point3d extremePoint = new Point3d(coord3F.x, coord3F.y, coord3F.z);
            return new CadGeometricSignature(area, facePoint, extremePoint);
        }

        /// <summary>
        /// Looks only among the faces built by the last PopulateFaceData call. What comes back for
        /// an unknown pid depends on FindByPrimaryId.
        /// </summary>
        public ICadFace FindFaceByPid(int facePid)
        {
            return faces.FindByPrimaryId(facePid);
        }

        public IEnumerable<ICadFace> GetFaces()
        {
            return faces;
        }

        /// <summary>
        /// Builds a new EntityIdFingerprint on every read, so two reads give two separate objects.
        /// </summary>
        public ICoreFingerprint EntityIdFingerprint
        {
            get { return new EntityIdFingerprint(CoreEntityIdFactory.CreateCoreEntityId(this)); }
        }

        public override string ToString()
        {
            return string.Format("Body '{0}'", PublishedName);
        }

        public override Framework.Interfaces.DynamicObjectModel.IDynamicObjectType ObjectType { get { return Framework.Implementation.DynamicObjectModel.StandardDynamicObjectTypes.BodyType; } }
        
    }
}
