/*
 * Stores one piece of supplemental geometry for a CAD component: datum points, axes, planes and
 * coordinate systems, reference geometry, B-rep curves and section caps. The datum creation
 * methods append vertices and primitive groups to the inherited VisualRepresentation, starting at
 * its current vertex count. The matching getters read the vertices back with fixed strides: 1 for
 * points, 2 for axes, and 4 for planes and coordinate systems. DatumCount and the getters
 * therefore assume the representation holds only one kind of datum, laid out from vertex zero.
 * B-rep curve bytes live in a blob that only the BrepCurve type may use. WriteXml and ReadXml
 * round-trip a "Geometry" element, and DeepCopy clones the entity for a new owner.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Xml;

using Selmevex.Core.Component.Cad.Implementation.Documents.Primitives;
using Selmevex.Core.Component.Cad.Interfaces.Documents;
using Selmevex.Core.Component.Cad.Interfaces.Documents.Primitives;
using Selmevex.Core.Component.Cad.Interfaces.Fingerprints;
using Selmevex.Core.Framework.Implementation.DynamicObjectModel;
using Selmevex.Core.Framework.Implementation.Utility;
using Selmevex.Core.Framework.Interfaces;
using Selmevex.Core.Framework.Interfaces.DynamicObjectModel;
using Selmevex.Core.Framework.Interfaces.Utility;
using Selmevex.Core.Framework.Interfaces.Utility.CustomEventArgs;
using Selmevex.Core.Framework.Interfaces.Utility.Math;

namespace Selmevex.Core.Component.Cad.Implementation.Documents
{
    [Serializable]
    public class CadDocSupplementalGeometry : CadDocDisplayableChild, ICadSupplementalGeometry
    {
        /// <summary>
        /// Created on the first AddGeometryAssociation call. While it stays null, WriteXml emits no
        /// GeometryAssociations element and DeepCopy leaves the copy's reference as the clone made
        /// it.
        /// </summary>
        private CoreEntityIdCollection geometryAssociations;
        /// <summary>
        /// Set by the constructor and overwritten by ReadXml. It gates the B-rep methods and
        /// decides whether ReadXml decodes a BRepData element.
        /// </summary>
        private SupplementalGeometryType geometryType;
        /// <summary>
        /// May be null, in which case WriteXml leaves out the geometryId attribute.
        /// </summary>
        private string geometrySourceId;
        /// <summary>
        /// Stays null until CreateBrepCurveData runs, or until ReadXml decodes a BRepData element
        /// whose byte total matches its size attribute. WriteXml writes BRepData only when this is
        /// non-null.
        /// </summary>
        private CadDocBlobData brepCurveData;
        /// <summary>
        /// Starts as a default-constructed matrix. ReadXml falls back to the same default when the
        /// transform attribute is absent.
        /// </summary>
        private Matrix4x4 transform = new Matrix4x4();

        public CadDocSupplementalGeometry(string geometrySourceId, SupplementalGeometryType geometryType, ICadDagComponent ownerComponent)
            : base(ownerComponent)
        {
            this.geometrySourceId = geometrySourceId;
            this.geometryType = geometryType;
        }
        
        /// <summary>
        /// Throws InvalidOperationException for any type other than BrepCurve. The byte length
        /// comes from brepData.Length, so brepData must not be null. The polyline primitives
        /// replace the visual representation rather than being appended to it.
        /// </summary>
        public void CreateBrepCurveData(byte[] brepData, IPrimitives polylineData)
        {
            if (geometryType != SupplementalGeometryType.BrepCurve)
            {
                throw new InvalidOperationException();
            }

            brepCurveData = new CadDocBlobData(EBlobDataType.EBrep, brepData, brepData.Length);

            VisualRepresentation = polylineData;
        }

        /// <summary>
        /// Besides the type check, this needs CreateBrepCurveData or ReadXml to have stored a blob
        /// first.
        /// </summary>
        public byte[] GetBrepCurveData()
        {
            if (geometryType != SupplementalGeometryType.BrepCurve)
            {
                throw new InvalidOperationException();
            }

            brepCurveData.GetBlobData(EBlobDataType.EBrep, out byte[] blob, out int _);
            return blob;
        }

        /// <summary>
        /// Only the first four entries of points4 are read, and it must have at least four. Each
        /// coordinate is narrowed from double to float. A second call on the same representation
        /// appends: with 4 vertices already present, the new quad gets indices 4 to 7, and
        /// GetDatumPlane(1) reads them back.
        /// </summary>
        public void CreateDatumPlane(Point3d[] points4)
        {
            var reprep = VisualRepresentation;

            // A four-vertex triangle fan covers the quad with two triangles, sharing the first
            // vertex.
            const PrimitiveType primitiveType = PrimitiveType.Triangle_Fan;
            IPrimitiveGroup primitiveGroup = new PrimitiveGroup(primitiveType, Color4f.White);

            reprep.ObjectType = ObjectType.Plane;
            reprep.AddPrimitiveGroup(primitiveGroup);

            int startIndex = reprep.VertexCount;
            var verts = new List<int>();
            reprep.AddVertexIndexList(primitiveGroup, verts);
            verts.Add(startIndex++);
            reprep.AddVertex(
                (float)(points4[0]).X, 
                (float)(points4[0]).Y, 
                (float)(points4[0]).Z);
            verts.Add(startIndex++);
            reprep.AddVertex(
                (float)(points4[1]).X,
                (float)(points4[1]).Y,
                (float)(points4[1]).Z);
            verts.Add(startIndex++);
            reprep.AddVertex(
                (float)(points4[2]).X,
                (float)(points4[2]).Y,
                (float)(points4[2]).Z);
            verts.Add(startIndex++);
            reprep.AddVertex(
                (float)(points4[3]).X,
                (float)(points4[3]).Y,
                (float)(points4[3]).Z);
        }

        /// <summary>
        /// Uses the defaults: blue, solid line font, width 0.25.
        /// </summary>
        public void CreateDatumAxis(Point3d p1, Point3d p2)
        {
            CreateDatumAxis(p1, p2, Color4f.Blue, LineFont.Solid, 0.25f);
        }

        /// <summary>
        /// Appends one two-vertex Line group. With 2 vertices already present, the new indices are
        /// 2 and 3, which GetDatumAxis(1) reads back as p1 and p2.
        /// </summary>
        public void CreateDatumAxis(Point3d p1, Point3d p2, Color4f axisColor, LineFont lineFont, float lineWidth)
        {
            var reprep = VisualRepresentation;

            const PrimitiveType primitiveType = PrimitiveType.Line;
            IPrimitiveGroup primitiveGroup = new PrimitiveGroup(
                primitiveType,
                axisColor,                  
                GroupType.Static,
                hashValue: 0,
                lineWidth,                 
                lineFont);

            reprep.ObjectType = ObjectType.Axis;
            reprep.AddPrimitiveGroup(primitiveGroup);

            int startIndex = reprep.VertexCount;
            var verts = new List<int>();
            reprep.AddVertexIndexList(primitiveGroup, verts);
            verts.Add(startIndex++);
            reprep.AddVertex(
                (float)(p1).X, 
                (float)(p1).Y, 
                (float)(p1).Z);
            verts.Add(startIndex++);
            reprep.AddVertex(
                (float)(p2).X,
                (float)(p2).Y,
                (float)(p2).Z);
        }

        /// <summary>
        /// Only one vertex is added, so startIndex is used once and not incremented.
        /// </summary>
        public void CreateDatumPoint(Point3d p1)
        {
            var reprep = VisualRepresentation;

            const PrimitiveType primitiveType = PrimitiveType.Point;
            IPrimitiveGroup primitiveGroup = new PrimitiveGroup(primitiveType, Color4f.Blue);

            reprep.ObjectType = ObjectType.Point;
            reprep.AddPrimitiveGroup(primitiveGroup);

            int startIndex = reprep.VertexCount;
            var verts = new List<int>();
            reprep.AddVertexIndexList(primitiveGroup, verts);
            verts.Add(startIndex);
            reprep.AddVertex(
                (float)(p1).X,
                (float)(p1).Y,
                (float)(p1).Z);
        }


        /// <summary>
        /// The axis tips are the images of the unit points (1,0,0), (0,1,0) and (0,0,1) under t,
        /// and the origin is t's translation. The triad is drawn at fixed size with scale factor 40
        /// around that origin.
        /// </summary>
        public void CreateDatumCoordinateSystem(Matrix4x4 t)
        {
            Point3d origin = t.GetTranslate().AsPoint3d();
            Point3d x = t.Transform(new Point3d(1.0, 0, 0));
            Point3d y = t.Transform(new Point3d(0, 1.0, 0));
            Point3d z = t.Transform(new Point3d(0, 0, 1.0));

            var reprep = VisualRepresentation;

            reprep.ObjectType = ObjectType.CoordinateSystem;
            reprep.FixedSize = true;
            reprep.FixedSizeScaleFactor = 40.0f;
            reprep.FixedSizeOrigin = new Point3d((origin).X, (origin).Y, (origin).Z);

            // Indices are reserved in the order origin, X tip, Y tip, Z tip. The AddVertex calls
            // below follow the same order, and GetDatumCoordinateSystem relies on it.
            int startIndex = reprep.VertexCount;
            int originIndex = startIndex++;
            int xIndex = startIndex++;
            int yIndex = startIndex++;
            int zIndex = startIndex++;

            List<int> xVerts = new List<int>() { originIndex, xIndex };
            List<int> yVerts = new List<int>() { originIndex, yIndex };
            List<int> zVerts = new List<int>() { originIndex, zIndex };

            // Each axis is a separate line from the shared origin vertex: red for X, green for Y,
            // blue for Z.
            IPrimitiveGroup primitiveGroupX = new PrimitiveGroup(PrimitiveType.Line, Color4f.Red);
            reprep.AddPrimitiveGroup(primitiveGroupX);
            reprep.AddVertexIndexList(primitiveGroupX, xVerts);

            IPrimitiveGroup primitiveGroupY = new PrimitiveGroup(PrimitiveType.Line, Color4f.Green);
            reprep.AddPrimitiveGroup(primitiveGroupY);
            reprep.AddVertexIndexList(primitiveGroupY, yVerts);

            IPrimitiveGroup primitiveGroupZ = new PrimitiveGroup(PrimitiveType.Line, Color4f.Blue);
            reprep.AddPrimitiveGroup(primitiveGroupZ);
            reprep.AddVertexIndexList(primitiveGroupZ, zVerts);

            reprep.AddVertex((float)(origin).X, (float)(origin).Y, (float)(origin).Z);
            reprep.AddVertex((float)(x).X, (float)(x).Y, (float)(x).Z);
            reprep.AddVertex((float)(y).X, (float)(y).Y, (float)(y).Z);
            reprep.AddVertex((float)(z).X, (float)(z).Y, (float)(z).Z);
        }


        /// <summary>
        /// Adds no vertices and only changes the object type, so DatumCount falls into its default
        /// case and reports 1.
        /// </summary>
        public void CreateReferenceGeometry()
        {
            VisualRepresentation.ObjectType = ObjectType.ReferenceGeometry;
        }


        /// <summary>
        /// Divides the vertex count by the stride for the object type, dropping any partial datum.
        /// Examples: 8 plane vertices give 2, 6 axis vertices give 3, and 8 coordinate-system
        /// vertices give 8 / (3 + 1) = 2. Any other object type reports 1 whatever its vertex
        /// count.
        /// </summary>
        public int DatumCount
        {
            get
            {
                var reprep = VisualRepresentation;
                const int kCoordTriples = 3;
                switch (reprep.ObjectType)
                {
                    case ObjectType.Point:
                        return reprep.VertexCount;
                    case ObjectType.Axis:
                        return reprep.VertexCount / 2; 
                    case ObjectType.Plane:
                        return reprep.VertexCount / 4;
                    case ObjectType.CoordinateSystem:
                        return reprep.VertexCount / (kCoordTriples + 1);
                    default:
                        return 1;
                }
            }
        }


        /// <summary>
        /// The assert checks that the last of the four vertices exists. With 8 vertices, index 1
        /// gives 4 &lt;= 4 and passes, while index 2 gives 8 &lt;= 4 and fails. Debug.Assert only
        /// runs in debug builds. Widening the floats back to double does not restore precision lost
        /// when the plane was created.
        /// </summary>
        public void GetDatumPlane(int index, out Point3d[] points4)
        {
            const int kPointsPerPlaneRow = 4;
            Debug.Assert(index >= 0 && (index * kPointsPerPlaneRow <= (VisualRepresentation.VertexCount - kPointsPerPlaneRow)));

            var reprep = VisualRepresentation;

            Coords3f p1 = reprep.GetVertex(index * kPointsPerPlaneRow).ToCoords3f();
            Coords3f p2 = reprep.GetVertex(index * kPointsPerPlaneRow + 1).ToCoords3f();
            Coords3f p3 = reprep.GetVertex(index * kPointsPerPlaneRow + 2).ToCoords3f();
            Coords3f p4 = reprep.GetVertex(index * kPointsPerPlaneRow + 3).ToCoords3f();

            points4 = new Point3d[4];
            points4[0] = new Point3d(p1.x, p1.y, p1.z);
            points4[1] = new Point3d(p2.x, p2.y, p2.z);
            points4[2] = new Point3d(p3.x, p3.y, p3.z);
            points4[3] = new Point3d(p4.x, p4.y, p4.z);
        }

        /// <summary>
        /// The second assert means index*2+1 must be a valid vertex. With 4 vertices, index 1 gives
        /// 2 &lt; 3 and passes.
        /// </summary>
        public void GetDatumAxis(int index, out Point3d p1, out Point3d p2)
        {
            Debug.Assert(index >= 0);
            Debug.Assert(index * 2 < VisualRepresentation.VertexCount - 1);

            var reprep = VisualRepresentation;

            Coords3f c = reprep.GetVertex(index * 2).ToCoords3f();
            Coords3f c2 = reprep.GetVertex(index * 2 + 1).ToCoords3f();
            p1 = new Point3d(c.x, c.y, c.z);
            p2 = new Point3d(c2.x, c2.y, c2.z);
        }

        /// <summary>
        /// Points use a stride of one, so the datum index is also the vertex index.
        /// </summary>
        public void GetDatumPoint(int index, out Point3d p1)
        {
            Debug.Assert(index >= 0);
            Debug.Assert(index < VisualRepresentation.VertexCount);

            Coords3f c = VisualRepresentation.GetVertex(index).ToCoords3f();
            p1 = new Point3d(c.x, c.y, c.z);
        }

        /// <summary>
        /// Reads only the origin and the X and Y tips; the stored Z tip is ignored. The axis
        /// directions are the tips minus the origin, normalized, so any scale in the original
        /// matrix is lost. Example: t translating by (5,0,0) with no rotation stores the origin at
        /// (5,0,0) and the X tip at (6,0,0), giving vX = (1,0,0).
        /// </summary>
        public void GetDatumCoordinateSystem(int index, out Matrix4x4 coordinateSystem)
        {
            const int kPointsPerCoordinateSystemRow = 4;
            Debug.Assert(index >= 0 && ((index * kPointsPerCoordinateSystemRow) <= (VisualRepresentation.VertexCount - kPointsPerCoordinateSystemRow)));

            var reprep = VisualRepresentation;
            Coords3f origin = reprep.GetVertex(index * kPointsPerCoordinateSystemRow).ToCoords3f();
            Coords3f xAxis = reprep.GetVertex(index * kPointsPerCoordinateSystemRow + 1).ToCoords3f();
            Coords3f yAxis = reprep.GetVertex(index * kPointsPerCoordinateSystemRow + 2).ToCoords3f();
            
            Vector3d vX = new Vector3d((xAxis.x - origin.x), (xAxis.y - origin.y), (xAxis.z - origin.z));
            Vector3d vY = new Vector3d((yAxis.x - origin.x), (yAxis.y - origin.y), (yAxis.z - origin.z));

            vX.NormalizeInPlace();
            vY.NormalizeInPlace();

            coordinateSystem = new Matrix4x4();
            coordinateSystem.SetTranslate(origin.x, origin.y, origin.z);
            coordinateSystem.SetRotations(vX, vY);
        }

        public int SectionCapPartOccurrenceId { get; set; }

        /// <summary>
        /// True only for the SectionCap geometry type.
        /// </summary>
        public bool IsGeneratedCap => SupplementalGeometryType == SupplementalGeometryType.SectionCap;

        /// <summary>
        /// MemberwiseClone copies every field reference, so the copy first shares the original's
        /// objects. The visual representation and the associations are then replaced with deep
        /// copies. brepCurveData is not replaced, so the copy refers to the same blob object. When
        /// keepOriginalId is false, the copy is attached to the new owner's document without an
        /// update before it receives a fresh id.
        /// </summary>
        public ICadSupplementalGeometry DeepCopy(ICadDagComponent newOwner, bool keepOriginalId)
        {
            CadDocSupplementalGeometry deepCopy = (CadDocSupplementalGeometry)MemberwiseClone();

            deepCopy.OwnerComponent = newOwner;
            deepCopy.BranchFromOriginal();

            if (keepOriginalId == false)
            {
                deepCopy.SetOwnerCadDocNoUpdate(newOwner.OwnerCadDoc);
                deepCopy.MakeNewId();
            }

            deepCopy.VisualRepresentation = VisualRepresentation.DeepCopy();

            if (geometryAssociations != null)
            {
                // newThisCompId takes this original's owner id, and newAssocCompId takes the new
                // owner's id.
                deepCopy.geometryAssociations = 
                    geometryAssociations.DeepCopy(
                        newThisCompId: OwnerComponentId,
                        newAssocCompId: newOwner.Id);
            }

            deepCopy.Transform = Transform;

            return deepCopy;
        }

        /// <summary>
        /// Builds the collection lazily, so entities that never gain an association keep it null.
        /// </summary>
        public void AddGeometryAssociation(CoreEntityId coreId)
        {
            if (geometryAssociations == null)
            {
                geometryAssociations = new CoreEntityIdCollection();
            }

            geometryAssociations.Add(coreId);
        }

        /// <summary>
        /// Does nothing when no association was ever added.
        /// </summary>
        public void RemoveGeometryAssociation(CoreEntityId coreId)
        {
            if (geometryAssociations == null)
            {
                return;
            }

            geometryAssociations.Remove(coreId);
        }

        /// <summary>
        /// Reports 0 while the collection is null.
        /// </summary>
        public int GeometryAssociationCount => geometryAssociations != null ? geometryAssociations.Count : 0;

        /// <summary>
        /// Returns an empty array instead of null while no association exists.
        /// </summary>
        public IEnumerable<CoreEntityId> GeometryAssociations => geometryAssociations ?? new CoreEntityId[0];

        public override IDynamicObjectType ObjectType => StandardDynamicObjectTypes.SupplementalGeometryType;

        public string SourceCadId => geometrySourceId;

        public override EntityType TypeOfEntity => EntityType.SupplementalGeometry;

        public SupplementalGeometryType SupplementalGeometryType => geometryType;

        public Matrix4x4 Transform
        {
            get => transform;
            set => transform = value;
        }

        /// <summary>
        /// Writes nothing during a fingerprint-only pass. Booleans are written with ToString as
        /// True or False, which Convert.ToBoolean in ReadXml parses back.
        /// </summary>
        public override void WriteXml(
            XmlWriter writer,
            IFingerprintCatalog fingerprintCatalog,
            Dictionary<DynamicAttributeId, int> idToIndexMap)
        {
            if (fingerprintCatalog.IsFingerprintOnlyPass)
            {
                return;
            }

            writer.WriteStartElement("Geometry");
            if (geometrySourceId != null)
            {
                writer.WriteAttributeString("geometryId", geometrySourceId);
            }
            writer.WriteAttributeString("name", Name);
            writer.WriteAttributeString("id", Id.ToString(CultureInfo.InvariantCulture));
            writer.WriteAttributeString("isNew", IsNew.ToString(CultureInfo.InvariantCulture));
            writer.WriteAttributeString("type", ((int)SupplementalGeometryType).ToString(CultureInfo.InvariantCulture));
            writer.WriteAttributeString("isDeleted", IsDeleted.ToString(CultureInfo.InvariantCulture));
            writer.WriteAttributeString("transform", Transform.ToString());

            VisualRepresentation.WriteXml(writer);

            if (geometryAssociations != null)
            {
                writer.WriteStartElement("GeometryAssociations");
                writer.WriteAttributeString("v", "1");

                geometryAssociations.WriteXml(writer);
                writer.WriteEndElement();
            }

            // The B-rep bytes are written as base64 in slices of at most 4096 bytes, after a size
            // attribute that ReadXml checks. For example, 10000 bytes are written as slices of
            // 4096, 4096 and 1808.
            if (brepCurveData != null)
            {
                byte[] buffer = GetBrepCurveData();
                int bufferLength = buffer.Length;

                writer.WriteStartElement("BRepData");
                writer.WriteStartAttribute("size");
                writer.WriteValue(bufferLength);
                writer.WriteEndAttribute();

                int i = 0;
                while (i < bufferLength)
                {
                    int remaining = bufferLength - i;
                    int chunksize = remaining < 4096 ? remaining : 4096;
                    writer.WriteBase64(buffer, i, chunksize);
                    i += chunksize;
                }

                writer.WriteEndElement();
            }

            WriteOfflineAttributeValues(writer, idToIndexMap);
            WriteOriginalAttributeValues(writer, idToIndexMap);

            writer.WriteEndElement();
        }

        /// <summary>
        /// Expects the reader to be positioned on a Geometry element. The name, type and isDeleted
        /// attributes are required and raise CoreException when missing; id, isNew, geometryId and
        /// transform are optional.
        /// </summary>
        public override void ReadXml(
            XmlReader reader,
            System.Version documentVersion,
            IFingerprintCatalog fingerprintCatalog,
            AttributeIdAndType[] attributeIds)
        {
            geometrySourceId = reader.GetAttribute("geometryId");

            Name = reader.GetAttribute("name");
            if (Name == null)
            {
                throw new CoreException("name attribute not found!");
            }

            if (reader.MoveToAttribute("id"))
            {
                ChangeId(reader.ReadContentAsInt());
            }

            var isNewString = reader.GetAttribute("isNew");
            if (isNewString != null)
            {
                IsNew = Convert.ToBoolean(isNewString);
            }

            string typeString = reader.GetAttribute("type");
            if (typeString == null)
            {
                throw new CoreException("type attribute not found!");
            }

            geometryType = (SupplementalGeometryType)int.Parse(typeString, CultureInfo.InvariantCulture);

            string isDeletedString = reader.GetAttribute("isDeleted");

            if (isDeletedString == null)
            {
                throw new CoreException("isDeleted attribute not found!");
            }
            else
            {
                IsDeleted = Convert.ToBoolean(isDeletedString);
            }

            var transformString = reader.GetAttribute("transform");
            Transform = transformString != null 
                ? new Matrix4x4(transformString) 
                : new Matrix4x4();

            VisualRepresentation.ReadXml(reader);

            // Advances node by node until it reaches a known section name. "Geometry" is included
            // so the loop also stops at this element's end tag or at a following Geometry element.
            string name = reader.Name;
            while (name != "GeometryAssociations"
                && name != "BRepData"
                && name != "Attributes"
                && name != "OriginalValues"
                && name != "Geometry")
            {
                reader.Read();
                name = reader.Name;
            }

            // A v attribute marks the versioned format, which the collection reads itself. Without
            // it, each GeometryAssociation child element supplies a CoreId attribute and is added
            // one at a time.
            if (reader.Name == "GeometryAssociations")
            {
                if (reader.GetAttribute("v") != null) // needs to be "1" to be a legit ver 1 xml file, not the empty string ("" != null)
                {
                    geometryAssociations = new CoreEntityIdCollection();
                    geometryAssociations.ReadXml(reader, "GeometryAssociations");
                }
                else
                {
                    // Process the members of the Geometry Associations.
                    reader.MoveToElement();
                    if (reader.ReadToDescendant("GeometryAssociation"))
                    {
                        do
                        {
                            var geometryAssociationId = CoreEntityId.FromString(reader.GetAttribute("CoreId"));
                            AddGeometryAssociation(geometryAssociationId);
                        } while (reader.ReadToNextSibling("GeometryAssociation"));
                    }
                }
            }

            // Skips forward again so the B-rep check sees the next known section, even when there
            // were no associations.
            name = reader.Name;
            while (name != "BRepData"
                && name != "Attributes"
                && name != "OriginalValues"
                && name != "Geometry")
            {
                reader.Read();
                name = reader.Name;
            }

            // A BRepData element on any other type is not decoded here, and the reads below step
            // past it.
            if (geometryType == SupplementalGeometryType.BrepCurve && reader.Name == "BRepData") // only brep curves had data
            {
                // Decodes base64 in chunks of up to 4096 bytes. A chunk is kept only while the
                // running total stays within the declared size, but cursor counts every decoded
                // byte. With size 5000, chunks of 4096 and 904 bring cursor to 5000, which
                // matches, so the blob is stored. If the content decodes to 5100 bytes, the
                // 1004-byte chunk is dropped, cursor ends at 5100, and no blob is stored.
                reader.MoveToAttribute("size");
                int brepSize = reader.ReadContentAsInt();

                reader.MoveToElement();
                byte[] chunk = new byte[4096];
                long cursor = 0;
                int count;

                using (var stream = new MemoryStream())
                {
                    while ((count = reader.ReadElementContentAsBase64(chunk, 0, 4096)) > 0)
                    {
                        if (cursor + count <= brepSize)
                        {
                            stream.Write(chunk, 0, count);
                        }
                        cursor += count;
                        System.Array.Clear(chunk, 0, count);
                    }

                    if (brepSize == cursor)
                    {
                        byte[] buffer = stream.ToArray();
                        int size = buffer.Length;

                        brepCurveData = new CadDocBlobData(EBlobDataType.EBrep, buffer, size);
                    }
                }
            }

            // After the optional attribute sections, the loop below reads until it sits on a node
            // named Geometry that is either an end tag or an empty element. That leaves the reader
            // at the close of this entity.
            ReadOptionalAttributeSections(reader, attributeIds, "Geometry");

            // End element reading
            while ((reader.NodeType != XmlNodeType.EndElement && !reader.IsEmptyElement) || reader.Name != "Geometry")
            {
                reader.Read();
            }
        }

        /// <summary>
        /// Combines the entity's id, source id, type, name and geometric signature with the owner's
        /// fingerprint and this geometry's signature index within the owner.
        /// </summary>
        protected override ICoreFingerprint CreateFingerprint()
        {
            return new SupplementalGeometryFingerprint(
                Id,
                geometrySourceId,
                geometryType,
                Name,
                GeometricSignature,
                OwnerComponent.Fingerprint,
                OwnerComponent.FindIndexOfGeometricSignature(this));
        }

        /// <summary>Updates the observers of this entity of the change.</summary>
        /// <param name="docUpdateType">Type of the doc update.</param>
        protected override void NotifyObservers(DocUpdateType docUpdateType)
        {
            // Notifies each child occurrence that the product reports for this entity id, passing
            // null as the first argument, rather than notifying observers held on the entity
            // itself.
            foreach (ICadChildOccurrence childOccurrence in OwnerCadDoc.GetProduct().GetChildOccurrencesForEntity(Id))
            {
                childOccurrence.NotifyObservers(null, docUpdateType);
            }
        }

        /// <summary>
        /// A new object is built on every access. It uses the owner's id instead of the owner's
        /// fingerprint and leaves out this entity's own id.
        /// </summary>
        public ICoreFingerprint TemporaryFingerprint =>
            new TemporarySupplementalGeometryFingerprint(
                geometrySourceId,
                SupplementalGeometryType,
                Name,
                GeometricSignature,
                OwnerComponentId);

        /// <summary>Gets the fingerprint of the Unique Id.</summary>
        /// <value>The Unique Id fingerprint.</value>
        public ICoreFingerprint EntityIdFingerprint => new EntityIdFingerprint(CoreEntityIdFactory.CreateCoreEntityId(this));

        /// <summary>
        /// Shows the geometry type and the published name, not Name.
        /// </summary>
        public override string ToString()
        {
            return $"SupplementalGeometry {SupplementalGeometryType} '{PublishedName}'";
        }
    }
}
