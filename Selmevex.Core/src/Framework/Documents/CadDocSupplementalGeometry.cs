/*
 * Holds one supplemental geometry item of a component, such as a datum plane, axis, point,
 * coordinate system, B-rep curve or reference geometry, whose drawable form lives in the inherited
 * VisualRepresentation primitives. The Create methods append vertices and primitive groups to
 * those primitives. DatumCount and the Get methods read them back by a fixed stride: one vertex
 * per point, two per axis, and four per plane or coordinate system. B-rep curve bytes are kept
 * separately in a blob and written to and read from XML as chunked Base64 inside a BRepData
 * element. Changes are reported to every occurrence of the geometry in the product.
 */
using Selmevex.Core.Framework.DynamicObjectModel;
using Selmevex.Core.Framework.Fingerprints;
using Selmevex.Core.Framework.Primitives;
using Selmevex.Core.Framework.Utility;
using Selmevex.Core.Framework.Utility.CustomEventArgs;
using Selmevex.Core.Framework.Utility.Math;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Xml;

namespace Selmevex.Core.Framework.Documents
{
    /// <summary>
    /// Describes a supplemental geometry (datum or Reference) within CadDoc space.
    /// Supplemental Geometries are sometimes called features (datum features) in various CAD systems.
    /// </summary>
    [Serializable]
    public class CadDocSupplementalGeometry : CadDocDisplayableChild, ICadSupplementalGeometry
    {
        /// <summary>
        /// Reference window height used by GetDatumPlane: a view whose WindowSize is 720 gives a
        /// scale equal to FixedSizeScaleFactor, and a 1440 window doubles it.
        /// </summary>
        private const float WindowHeightInPixelsForDatumPlaneScale = 720;

        /// <summary>
        /// Native B-rep bytes, assigned only by CreateBrepCurveData or ReadXml; WriteXml emits a
        /// BRepData element only when this is non-null, and DeepCopy's clone shares the same blob
        /// reference.
        /// </summary>
        private CadDocBlobData brepCurveData;

        /// <summary>
        /// Create a CadDocGeometry that is contained within an ICadComponent.
        /// </summary>
        /// <param name="geometrySourceId">The original id used by the native CAD system to reference this geometry.</param>
        public CadDocSupplementalGeometry(string geometrySourceId, SupplementalGeometryType geometryType, ICadDagComponent ownerComponent) : base(ownerComponent)
        {
            SourceCadId = geometrySourceId;
            SupplementalGeometryType = geometryType;
        }

        /// <summary>
        /// Only valid if Type is EDatumBRepCurve.
        /// </summary>
        public void CreateBrepCurveData(byte[] brepData, Primitives.Primitives polylineData)
        {
            // Only DatumBRepCurve geometry accepts B-rep data, matching ReadXml, which restores
            // the blob only for that type; the polyline then replaces the current
            // VisualRepresentation as the drawable form.
            if (SupplementalGeometryType != SupplementalGeometryType.DatumBRepCurve) { throw new InvalidOperationException(); }
            // The whole array is stored, with its length as the byte count.
            this.brepCurveData = new CadDocBlobData(EBlobDataType.EBrep, brepData, brepData.Length);
            VisualRepresentation = polylineData;
        }

        /// <summary>
        /// Only valid if Type is EDatumBRepCurve. If the length of the data is zero, then the native data is no longer available.
        /// </summary>
        public byte[] GetBrepCurveData()
        {
            if (SupplementalGeometryType != SupplementalGeometryType.DatumBRepCurve) { throw new InvalidOperationException(); }
            byte[] data;
            int cbData;
            // The byte count output is not used; callers go by the returned array's length, and a
            // zero length means the native data is no longer available.
            brepCurveData.GetBlobData(EBlobDataType.EBrep, out data, out cbData);
            return data;
        }

        /// <summary>
        /// Only valid if Type is EDatumPlane.
        /// </summary>
        public void CreateDatumPlane(Vector3d[] points4)
        {
            // Appends to the existing primitives instead of replacing them, so repeated calls add
            // further planes of four vertices each, which is the stride DatumCount and
            // GetDatumPlane rely on.
            var primitives = VisualRepresentation;

            primitives.ObjectType = Primitives.ObjectType.Rectangles;
            // One white Quads group per plane; corners must be given in order around the quad,
            // because GetDatumPlane takes its edge directions from corners 0→1 and 0→3.
            var primGroup = new PrimitiveGroup(PrimitiveType.Quads, Utility.Math.Color4f.White);
            primitives.AddPrimitiveGroup(primGroup);
            var vertList = new List<Int32>();
            primitives.AddVertexIndexList(primGroup, vertList);
            vertList.Add(primitives.AddVertex(points4[0]));
            vertList.Add(primitives.AddVertex(points4[1]));
            vertList.Add(primitives.AddVertex(points4[2]));
            vertList.Add(primitives.AddVertex(points4[3]));
        }

        public void CreateDatumAxis(Vector3d p1, Vector3d p2)
        {
            // Convenience overload: a blue simple line of width 0.25 that scales with the model,
            // since fixedSize is false.
            CreateDatumAxis(p1, p2, Utility.Math.Color4f.Blue, LineFont.Simple, 0.25f, false);
        }

        /// <summary>
        /// Only valid if Type is EDatumAxis.
        /// </summary>
        public void CreateDatumAxis(Vector3d p1, Vector3d p2, Utility.Math.Color4f axisColor, LineFont lineFont, float lineWidth, bool fixedSize)
        {
            var primitives = VisualRepresentation;
            var primGroup = new PrimitiveGroup(PrimitiveType.Lines, axisColor, GroupType.Default, 0, lineWidth, lineFont);

            primitives.ObjectType = Primitives.ObjectType.Lines;

            if (fixedSize)
            {
                // Fixed-size axes are anchored at the midpoint of p1 and p2 with factor 10; for
                // example p1 (0,0,0) and p2 (4,0,0) give the anchor (2,0,0).
                primitives.MakeFixedSize(Vector3d.Average(p1, p2), 10);
            }

            primitives.AddPrimitiveGroup(primGroup);

            var vertList = new List<Int32>();
            primitives.AddVertexIndexList(primGroup, vertList);
            // Two vertices per axis, the stride used by DatumCount and GetDatumAxis.
            vertList.Add(primitives.AddVertex(p1));
            vertList.Add(primitives.AddVertex(p2));
        }

        /// <summary>
        /// Only valid if Type is EDatumPoint.
        /// </summary>
        public void CreateDatumPoint(Vector3d p1)
        {
            var primitives = VisualRepresentation;
            var primGroup = new PrimitiveGroup(PrimitiveType.Points, Utility.Math.Color4f.Blue);

            primitives.ObjectType = Primitives.ObjectType.Points;
            primitives.AddPrimitiveGroup(primGroup);

            // The vertex count is read before the vertex is added, so index is the position the
            // new vertex will take; with 3 existing vertices the group records index 3.
            var index = primitives.VertexCount;
            var vertList = new List<Int32>();
            primitives.AddVertexIndexList(primGroup, vertList);
            vertList.Add(index);
            // The point is passed as separate float components.
            primitives.AddVertex((float)p1.X, (float)p1.Y, (float)p1.Z);
        }

        public void CreateDatumCoordinateSystem(Matrix4x4 t, bool rightHand = true)
        {
            var translate = t.GetTranslate();
            // Axis tips are the images of the unit points, so each drawn axis has the transform's
            // own length along that direction; a left-handed frame takes its z tip from (0,0,-1).
            var x = t.TransformPosition(new Vector3d(1, 0, 0));
            var y = t.TransformPosition(new Vector3d(0, 1, 0));
            var z = t.TransformPosition(new Vector3d(0, 0, rightHand ? 1 : -1));
            // Recorded so GetDatumCoordinateSystem rebuilds the rotation with the same handedness;
            // the flag is one value for the whole geometry.
            IsLeftHandDatumCoordinateSystem = !rightHand;

            var primitives = VisualRepresentation;
            primitives.ObjectType = Primitives.ObjectType.CoordinateSystems;
            // The frame's origin is the fixed-size anchor, with factor 40.
            primitives.MakeFixedSize(translate, 40);

            // Indices are reserved ahead of the vertices: with 8 existing vertices o=8, px=9,
            // py=10 and pz=11, which matches the four AddVertex calls at the end only while they
            // stay in this order.
            int i = primitives.VertexCount;
            var o = i++;
            var px = i++;
            var py = i++;
            var pz = i++;

            var xAxis = new List<Int32>() { o, px };
            var yAxis = new List<Int32>() { o, py };
            var zAxis = new List<Int32>() { o, pz };
            // Red, green and blue line groups for X, Y and Z, each running from the shared origin
            // vertex.
            var gxAxis = new PrimitiveGroup(PrimitiveType.Lines, Utility.Math.Color4f.Red);
            primitives.AddPrimitiveGroup(gxAxis);
            primitives.AddVertexIndexList(gxAxis, xAxis);
            var gyAxis = new PrimitiveGroup(PrimitiveType.Lines, Utility.Math.Color4f.Green);
            primitives.AddPrimitiveGroup(gyAxis);
            primitives.AddVertexIndexList(gyAxis, yAxis);
            var gzAxis = new PrimitiveGroup(PrimitiveType.Lines, Utility.Math.Color4f.Blue);
            primitives.AddPrimitiveGroup(gzAxis);
            primitives.AddVertexIndexList(gzAxis, zAxis);
            primitives.AddVertex(translate);
            primitives.AddVertex(x);
            primitives.AddVertex(y);
            primitives.AddVertex(z);
        }

        /// <summary>
        /// Only valid if Type is EReferenceGeometry.
        /// </summary>
        public void CreateReferenceGeometry()
        {
            var primitives = VisualRepresentation;
            // Only the object type is set and no vertices are added, so DatumCount falls through
            // to its default of 1.
            primitives.ObjectType = Primitives.ObjectType.ReferenceGeometry;
        }

        /// <summary>
        /// Gets the number of datums of this supplemental geometry.
        /// </summary>
        public int DatumCount
        {
            get
            {
                var primitives = VisualRepresentation;
                // Counts datums by dividing the vertex total by each kind's stride; for example
                // two planes give 8 vertices and 8 / 4 = 2, and any other kind counts as a single
                // datum.
                switch (primitives.ObjectType)
                {
                    case Primitives.ObjectType.Points:
                        return primitives.VertexCount;
                    case Primitives.ObjectType.Lines:
                        return primitives.VertexCount / 2;
                    case Primitives.ObjectType.Rectangles:
                        return primitives.VertexCount / 4;
                    case Primitives.ObjectType.CoordinateSystems:
                        return primitives.VertexCount / 4;
                    default:
                        return 1;
                }
            }
        }

        /// <summary>
        /// Only valid if Type is EDatumPlane.
        /// </summary>
        public void GetDatumPlane(int index, out Vector3d[] points4)
        {
            var primitives = VisualRepresentation;
            // Plane i uses vertices 4i to 4i+3; each one is read as Coords3f and copied into a
            // Vector3d.
            var point0 = primitives.GetVertex(index * 4).ToCoords3f();
            var point1 = primitives.GetVertex(index * 4 + 1).ToCoords3f();
            var point2 = primitives.GetVertex(index * 4 + 2).ToCoords3f();
            var point3 = primitives.GetVertex(index * 4 + 3).ToCoords3f();
            points4 = new Vector3d[4];
            points4[0] = new Vector3d(point0.x, point0.y, point0.z);
            points4[1] = new Vector3d(point1.x, point1.y, point1.z);
            points4[2] = new Vector3d(point2.x, point2.y, point2.z);
            points4[3] = new Vector3d(point3.x, point3.y, point3.z);

            // For fixed-size primitives the stored corners supply only the directions, and the
            // plane is rebuilt around FixedSizeOrigin with half-extent scale along each direction.
            if (primitives.FixedSize)
            {
                var product = this.OwnerCadDoc.GetProduct();
                INamedView frontView = null;

                // The first occurrence found in any named view decides the scale; later
                // occurrences are not checked.
                foreach (var occ in product.GetChildOccurrencesForEntity(this.Id))
                {
                    INamedView view = product.GetFirstViewContainingOccurrence(occ);
                    if (view != null)
                    {
                        frontView = view;
                        break;
                    }
                }

                float scale = 1;
                if (frontView != null)
                {
                    // For example WindowSize 1440 and FixedSizeScaleFactor 0.5 give 1440 / 720 *
                    // 0.5 = 1.
                    scale = frontView.WindowSize / WindowHeightInPixelsForDatumPlaneScale * primitives.FixedSizeScaleFactor;
                }
                else
                {
                    var box = this.OwnerComponent.CalculateBoundingBox(true);     // In a couple of cases, the CAD systems show these DatumPlanes at at size the same as the entire model.
                    // Without a view, the half-extent is 55% of the owner's bounding-box diagonal;
                    // a diagonal of 200 gives 110.
                    scale = (float)box.DiagonalSize * .55f;
                }

                // Directions come from corners 0→1 and 0→3, normalized and then scaled, so the
                // corner order written by CreateDatumPlane matters.
                var xDir = points4[1].Subtract(points4[0]).NormalizeInPlace();
                var yDir = points4[3].Subtract(points4[0]).NormalizeInPlace();
                var center = primitives.FixedSizeOrigin;
                xDir.ScaleInPlace(scale);
                yDir.ScaleInPlace(scale);

                // The corners are set going around the square: -x-y, +x-y, +x+y, then -x+y.
                points4[0] = center.Subtract(xDir).SubtractInPlace(yDir);
                points4[1] = center.Add(xDir).SubtractInPlace(yDir);
                points4[2] = center.Add(xDir).AddInPlace(yDir);
                points4[3] = center.Subtract(xDir).AddInPlace(yDir);
            }
        }

        /// <summary>
        /// Axis i uses vertices 2i and 2i+1, so index should range from 0 to DatumCount - 1 for
        /// Lines geometry.
        /// </summary>
        public void GetDatumAxis(int index, out Vector3d p1, out Vector3d p2)
        {
            var primitives = VisualRepresentation;
            var point1 = primitives.GetVertex(index * 2).ToCoords3f();
            var point2 = primitives.GetVertex(index * 2 + 1).ToCoords3f();
            p1 = new Vector3d(point1.x, point1.y, point1.z);
            p2 = new Vector3d(point2.x, point2.y, point2.z);
        }

        /// <summary>
        /// Point i is vertex i, matching the one-vertex stride of CreateDatumPoint.
        /// </summary>
        public void GetDatumPoint(int index, out Vector3d p1)
        {
            var primitives = VisualRepresentation;
            var point = primitives.GetVertex(index).ToCoords3f();
            p1 = new Vector3d(point.x, point.y, point.z);
        }

        /// <summary>
        /// Rebuilds the frame from the origin, X tip and Y tip (vertices 4i to 4i+2); the Z tip is
        /// not read, handedness comes from IsLeftHandDatumCoordinateSystem, and normalizing drops
        /// any scale the original transform had.
        /// </summary>
        public void GetDatumCoordinateSystem(int index, out Matrix4x4 coordinateSystem)
        {
            var primitives = VisualRepresentation;
            var o = primitives.GetVertex(index * 4).ToCoords3f();
            var x = primitives.GetVertex(index * 4 + 1).ToCoords3f();
            var y = primitives.GetVertex(index * 4 + 2).ToCoords3f();
            var directionX = new Vector3d(x.x - o.x, x.y - o.y, x.z - o.z);
            var directionY = new Vector3d(y.x - o.x, y.y - o.y, y.z - o.z);
            directionX.NormalizeInPlace();
            directionY.NormalizeInPlace();
            coordinateSystem = new Matrix4x4();
            coordinateSystem.SetTranslate(o.x, o.y, o.z);
            if (IsLeftHandDatumCoordinateSystem)
                coordinateSystem.SetLHRotations(directionX, directionY);
            else
                coordinateSystem.SetRotations(directionX, directionY);
        }

        public int SectionCapPartOccurrenceId
        {
            get;
            set;
        }

        public bool IsGeneratedCap => SupplementalGeometryType == SupplementalGeometryType.EGeneratedCutCap;

        public bool IsLeftHandDatumCoordinateSystem
        {
            get;
            set;
        }

        /// <summary>
        /// MemberwiseClone copies fields shallowly; the copy is then pointed at newOwner and given
        /// its own primitives, so edits to its visual do not reach this geometry. A new owner
        /// document and id are assigned only when keepOriginalId is false.
        /// </summary>
        public ICadSupplementalGeometry DeepCopy(ICadDagComponent newOwner, bool keepOriginalId)
        {
            var value = (CadDocSupplementalGeometry)this.MemberwiseClone();
            value.OwnerComponent = newOwner;
            value.BranchFromOriginal();

            if (!keepOriginalId)
            {
                value.SetOwnerCadDocNoUpdate(newOwner.OwnerCadDoc);
                value.MakeNewId();
            }

            value.VisualRepresentation = this.VisualRepresentation.DeepCopy();
            return value;
        }

        /// <summary>
        /// Gets the ObjectType of this CadDocGeometry.
        /// </summary>
        public override DynamicObjectModel.IDynamicObjectType ObjectType { get { return DynamicObjectModel.StandardDynamicObjectTypes.SupplementalGeometryType; } }

        /// <summary>
        /// The original id used by the source CAD system to reference this geometry.
        /// </summary>
        public string SourceCadId { get; private set; }

        /// <summary>
        /// Gets the entity type of this object
        /// </summary>
        public override EntityType TypeOfEntity { get { return EntityType.SupplementalGeometry; } }

        /// <summary>
        /// Gets the SupplementalGeometryType for this ICadSupplementalGeometry. Use this type to see what kind of information you should query for this supplemental geometry.
        /// </summary>
        public SupplementalGeometryType SupplementalGeometryType { get; private set; }


        /// <summary>
        /// Writes the attributes, the primitives, an optional BRepData element and then the
        /// attribute value sections, all inside one Geometry element; nothing is written in a
        /// fingerprint-only pass.
        /// </summary>
        public override void WriteXml(XmlWriter writer, IFingerprintCatalog fingerprintCatalog, Dictionary<DynamicAttributeId, int> idToIndexMap)
        {
            if (fingerprintCatalog.IsFingerprintOnlyPass)
            {
                return;
            }
            writer.WriteStartElement("Geometry");
            // geometryId is omitted when SourceCadId is null, and ReadXml then reads it back as
            // null.
            if (SourceCadId != null)
            {
                writer.WriteAttributeString("geometryId", SourceCadId);
            }

            writer.WriteAttributeString("name", Name);
            writer.WriteAttributeString("id", Id.ToString(CultureInfo.InvariantCulture));
            writer.WriteAttributeString("isNew", IsNew.ToString(CultureInfo.InvariantCulture));
            // The type is stored as its integer value, so existing files depend on the enum's
            // numbering.
            writer.WriteAttributeString("type", ((int)SupplementalGeometryType).ToString(CultureInfo.InvariantCulture));
            writer.WriteAttributeString("isDeleted", IsDeleted.ToString(CultureInfo.InvariantCulture));
            VisualRepresentation.WriteXml(writer);

            if (this.brepCurveData != null)
            {
                // The byte count written as size is what ReadXml compares against the decoded
                // total.
                var brepData = GetBrepCurveData();
                int cbData = brepData.Length;
                writer.WriteStartElement("BRepData");
                writer.WriteStartAttribute("size");
                writer.WriteValue(cbData);
                writer.WriteEndAttribute();

                int dataOffset = 0;
                while (dataOffset < cbData)
                {
                    var leftBytes = cbData - dataOffset;
                    // Writes Base64 in chunks of at most 4096 bytes; for example 10000 bytes go
                    // out as 4096, 4096 and 1808.
                    var writeBytes = leftBytes < 4096 ? leftBytes : 4096;
                    writer.WriteBase64(brepData, dataOffset, writeBytes);
                    dataOffset += writeBytes;
                }

                writer.WriteEndElement();
            }

            this.WriteOfflineAttributeValues(writer, idToIndexMap);
            this.WriteOriginalAttributeValues(writer, idToIndexMap);

            writer.WriteEndElement();
        }

        public override void ReadXml(XmlReader reader, Version documentVersion, IFingerprintCatalog fingerprintCatalog, AttributeIdAndType[] attributeIds)
        {
            // name, type and isDeleted are required and throw CoreException when absent;
            // geometryId, id and isNew are optional.
            SourceCadId = reader.GetAttribute("geometryId");
            Name = reader.GetAttribute("name");
            if (Name == null) { throw new CoreException("name attribute not found!"); }

            if (reader.MoveToAttribute("id")) { ChangeId(reader.ReadContentAsInt()); }

            var isNewStr = reader.GetAttribute("isNew");

            if (isNewStr != null)
            {
                base.IsNew = Boolean.Parse(isNewStr);
            }

            var typeStr = reader.GetAttribute("type");
            if (typeStr == null) { throw new CoreException("type attribute not found!"); }
            SupplementalGeometryType = (SupplementalGeometryType)Int32.Parse(typeStr, CultureInfo.InvariantCulture);

            var isDeletedStr = reader.GetAttribute("isDeleted");
            if (isDeletedStr == null) { throw new CoreException("isDeleted attribute not found!"); }
            IsDeleted = Boolean.Parse(isDeletedStr);


            // Runs after the element's attributes are read and before the scan below, which moves
            // the reader forward past the primitive content.
            VisualRepresentation.ReadXml(reader);

            // Stops at the first BRepData, attribute section or Geometry node, so geometry with
            // nothing after its primitives also ends the scan.
            while (reader.Name != "BRepData" && reader.Name != "Attributes" && reader.Name != "OriginalValues" && reader.Name != "Geometry" /* Supplemental geometry may not have any attributes */)
            {
                reader.Read();
            }

            // Other geometry types never restore a B-rep blob, even if a BRepData element is
            // present.
            if (SupplementalGeometryType == SupplementalGeometryType.DatumBRepCurve)
            {
                if (reader.Name == "BRepData")
                {
                    reader.MoveToAttribute("size");
                    var cbData = reader.ReadContentAsInt();
                    reader.MoveToElement();

                    // read bytes sequentially
                    var data = new byte[4096];
                    int cb = 0;
                    long offset = 0;
                    using (var resultStream = new MemoryStream())
                    {
                        // Decodes up to 4096 bytes per call until the element content runs out;
                        // chunks that would push the total past size are counted but not stored.
                        while ((cb = reader.ReadElementContentAsBase64(data, 0, 4096)) > 0)
                        {
                            if (offset + cb <= cbData)
                            {
                                resultStream.Write(data, 0, cb);
                            }
                            offset += cb;
                            // The consumed bytes are cleared so no data from one chunk remains in
                            // the buffer for the next.
                            Array.Clear(data, 0, cb);
                        }

                        // The blob is kept only when the decoded total equals size exactly; size
                        // 10000 with 10000 decoded bytes is accepted, while any shortfall or
                        // excess leaves brepCurveData unset.
                        if (cbData == offset)
                        {
                            byte[] resultData = resultStream.ToArray();
                            var cbresultData = resultData.Length;
                            this.brepCurveData = new CadDocBlobData(EBlobDataType.EBrep, resultData, cbresultData);
                        }
                    }
                }
            }

            // Reads any attribute sections that follow, bounded by the Geometry element.
            ReadOptionalAttributeSections(reader, attributeIds, "Geometry");

            // Leaves the reader on the closing Geometry tag, or on a self-closing Geometry
            // element, so the caller carries on after this geometry.
            while (!((reader.NodeType == XmlNodeType.EndElement || reader.IsEmptyElement) && reader.Name == "Geometry"))
            {
                reader.Read();
            }
        }

        protected override ICoreFingerprint CreateFingerprint()
        {
            return new SupplementalGeometryFingerprint(this.Id, SourceCadId, this.SupplementalGeometryType, this.Name, this.GeometricSignature, this.OwnerComponent.Fingerprint, OwnerComponent.FindIndexOfGeometricSignature(this));
        }

        protected override void NotifyObservers(DocUpdateType docUpdateType)
        {
            // Notifications go to each occurrence of this geometry in the product, and the base
            // implementation is not called.
            foreach (var occ in OwnerCadDoc.GetProduct().GetChildOccurrencesForEntity(this.Id))
            {
                occ.NotifyObservers(null, docUpdateType);
            }
        }

        /// <summary>
        /// The best way to temporarily identify a geometry is to use the sourceId.
        /// </summary>
        public ICoreFingerprint TemporaryFingerprint
        {
            // Built from the source id, type, name, signature and owner id, without this
            // geometry's Id.
            get { return new TemporarySupplementalGeometryFingerprint(SourceCadId, SupplementalGeometryType, Name, GeometricSignature, OwnerComponentId); }
        }

        /// <summary>
        /// Returns the entity id fingerprint of this geometry.
        /// </summary>
        public ICoreFingerprint EntityIdFingerprint
        {
            get { return new EntityIdFingerprint(CoreEntityIdFactory.CreateCoreEntityId(this)); }
        }

        public override string ToString()
        {
            return $"SupplementalGeometry {SupplementalGeometryType} '{PublishedName}'";
        }
    }
}
