/*
 * Writes a CAD document's tessellated parts into an AutoCAD DWG database and saves it to disk.
 * WriteDocument resets the per-export state and sets up the runtime and database; ExportToDatabase
 * then creates a layer per part, writes the selected part occurrences and adds a viewport. Each
 * occurrence goes either straight into model space with its full transform applied to the points,
 * or into a per-part block placed by a BlockReference. Geometry is written as a PolyFaceMesh or as
 * separate 3D Face entities; for faces, strip triangles are regrouped into quads and edge flags
 * come from face flatness and an edge table (allEdges) built over shared positions. Every point
 * passes TransformPointToGlobal, which scales it to the chosen length unit and grows bbox, and an
 * empty bbox marks an export that wrote no geometry.
 */
#region using
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Formats;
using Selmevex.Core.Framework.Primitives.Mesh;
using Selmevex.Core.Framework.Utility;
using Selmevex.Core.Framework.Utility.Math;
using Matrix4x4 = Selmevex.Core.Framework.Utility.Math.Matrix4x4;
using Vector3d = Selmevex.Core.Framework.Utility.Math.Vector3d;
#endregion

namespace Selmevex.Core.Component.Cad.Implementation.Formats
{
    [System.Reflection.Obfuscation(Exclude = true)]
    internal partial class DwgExport
    {
        /// <summary>
        /// Cosine threshold used by IsQuad to decide that two triangles lie in one plane; it also
        /// seeds hiddenAngleTol until WriteDocument overwrites it.
        /// </summary>
        const float quadAngleTol = 0.999962f; // about 0.5 degrees

        /// <summary>
        /// Single entry point for an export. The per-export maps and the bounding box are cleared
        /// first because the same instance may export more than once. Returns the result of
        /// ExportToDatabase; the file is written only when that result reports success.
        /// </summary>
        public IOutputArgs WriteDocument(ICadDocument inCadDocument, string saveFileName, DwgExportOptions exportOptions)
        {
            layerName2LayerIdHash.Clear();
            part2BlockIdHash.Clear();
            bbox.SetEmpty();

            // rotateUp is consumed later by TransformPointToGlobal, or copied into the placement
            // matrix by GetResultantTransform when block references are used.
            if (exportOptions.Rotate90AboutX)
            {
                Vector3d inFrom = new Vector3d(1.0, 0, 0);
                Vector3d inTo = new Vector3d(0, 0, 1.0);
                rotateUp.SetRotations(inFrom, inTo);
            }

            // Stores the cosine of the hidden-edge angle so later tests compare dot products of
            // unit normals directly. For example, 60 degrees gives 0.5, and two normals count as a
            // sharp edge once their dot product is at or below 0.5.
            hiddenAngleTol = (float)System.Math.Cos(exportOptions.HiddenEdgeAngleInDegrees * System.Math.PI / 180.0);

            RuntimeSystem.Initialize(new DwgHost(), 1033);

            Database database = new Database(true, false);
            try
            {
                // The working database is set before any entity is created, so new objects belong
                // to this database.
                HostApplicationServices.WorkingDatabase = database;

                var returnValue = ExportToDatabase(database, inCadDocument, exportOptions);
                if (returnValue.Success)
                    database.SaveAs(saveFileName, GetDwgVersion(exportOptions));
                return returnValue;
            }
            finally
            {
                database.Dispose();
                RuntimeSystem.Terminate();
            }
        }

        /// <summary>
        /// Casts the option value straight to DwgVersion, so the numeric values of SaveVersion must
        /// match those of the DwgVersion enum.
        /// </summary>
        static DwgVersion GetDwgVersion(DwgExportOptions exportOptions)
        {
            return (DwgVersion)exportOptions.SaveVersion;
        }

        /// <summary>
        /// The order matters: layers must exist before occurrences are written, because the writers
        /// look layer ids up in layerName2LayerIdHash. bbox is only filled while occurrences are
        /// written, so it is checked last.
        /// </summary>
        IOutputArgs ExportToDatabase(Database database, ICadDocument inCadDocument, DwgExportOptions exportOptions)
        {
            BuildPartLayers(database, inCadDocument, exportOptions);
            var returnValue = BuildOccurrences(database, inCadDocument, exportOptions);
            AddViewport(database, inCadDocument, exportOptions);

            // An empty box means no point went through TransformPointToGlobal. Success stays true;
            // only a message is attached.
            if (bbox.IsEmpty())
                returnValue.ErrorMessage =
                    "The file was exported but contains no tessellation data.\r\n" +
                    "Please modify the recipe to import the data as Tessellated BREP rather than BREP or apply a simplify action.";

            return returnValue;
        }

        static Autodesk.AutoCAD.Geometry.Point3d ConvertPoint(Vector3d p)
        {
            return new Autodesk.AutoCAD.Geometry.Point3d(p.X, p.Y, p.Z);
        }

        /// <summary>
        /// Skips deleted occurrences, non-part occurrences and parts whose mesh generation setting
        /// is not B_Rep. The returned Success is always true; failures surface only as exceptions.
        /// </summary>
        IOutputArgs BuildOccurrences(Database database, ICadDocument document, DwgExportOptions exportOptions)
        {
            IOutputArgs returnValue = new CoreOutputArgs { Success = true };

            foreach (ICadComponentOccurrence componentOccurrence in document.GetProduct().Occurrences)
            {
                if (componentOccurrence.IsDeleted)
                    continue;

                if (!(componentOccurrence is ICadPartOccurrence))
                    continue;

                ICadPartOccurrence partOccurrence = (ICadPartOccurrence)componentOccurrence;

                if (partOccurrence.GetSharableMesh().GetMeshControls().MeshGeneration != EMeshGeneration.B_Rep)
                    continue;

                try
                {
                    // With block references, the part geometry goes into a shared block and only a
                    // placement is added per occurrence. Otherwise the full, transformed mesh is
                    // written again for each occurrence.
                    if (exportOptions.UseBlockReferences)
                        BlockFaceMesh(database, document, partOccurrence, exportOptions);
                    else
                        BuildFaceMesh(database, partOccurrence, exportOptions);
                }
                catch (Autodesk.AutoCAD.Runtime.Exception ex)
                {
                    // Catch 'Overflow' exception and invite user to highlight problem part/file.
                    if (ex.Message == "eInvalidMeshVertexIndex")
                        throw new Exception("DWG overflow on part '" + UserVisibleName(partOccurrence) + "' which has " +
                                            partOccurrence.GetMesh().GetNumberOfPolygons() + " polygons.\n" +
                                            "Try retesselating to reduce the number of polygons on this part, or switch the DWG export option to 'Faces3D'");
                    // Every other AutoCAD error, and the overflow case as a new exception, leaves
                    // this loop, so no further occurrences are written.
                    throw;
                }
            }

            return returnValue;
        }

        /// <summary>
        /// Uses the part's published name and falls back to the instance's name when the part's is
        /// null or empty.
        /// </summary>
        static string UserVisibleName(ICadPartOccurrence partOccurrence)
        {
            return !string.IsNullOrEmpty(partOccurrence.ReferencedPart.PublishedName) ? partOccurrence.ReferencedPart.PublishedName : partOccurrence.Instance.PublishedName;
        }

        /// <summary>
        /// The chosen writer applies the occurrence's full transform to every point. Disposing the
        /// transaction without a commit, when the writer throws, discards the partial mesh. Mesh
        /// types other than PolyFaceMesh and Faces3D write nothing.
        /// </summary>
        void BuildFaceMesh(Database database, ICadPartOccurrence partOccurrence, DwgExportOptions exportOptions)
        {   // build mesh into ModelSpace, place at resultant4x4

            IPartMesh partMesh = partOccurrence.GetMesh();

            TransactionManager transactionManager = database.TransactionManager;
            Transaction transaction = transactionManager.StartTransaction();

            try
            {
                BlockTable blockTable = (BlockTable)transactionManager.GetObject(database.BlockTableId, OpenMode.ForRead, false);
                BlockTableRecord modelSpaceBlockTableRecord = (BlockTableRecord)transactionManager.GetObject(blockTable[BlockTableRecord.ModelSpace], OpenMode.ForWrite, false);
                // The model space units are reset for each occurrence, but the value depends only
                // on the options.
                modelSpaceBlockTableRecord.Units = DesiredDwgUnits(exportOptions);

                if (exportOptions.PartMeshType == EDwgPartMeshType.PolyFaceMesh)
                    BuildPolyFaceMesh(partOccurrence, transactionManager, modelSpaceBlockTableRecord, exportOptions);
                else if (exportOptions.PartMeshType == EDwgPartMeshType.Faces3D)
                    Build3DFaces(partOccurrence, transactionManager, modelSpaceBlockTableRecord, exportOptions);

                transaction.Commit();
            }
            finally
            {
                transaction.Dispose();
            }
        }

        /// <summary>
        /// Builds the part's block the first time the part is met and reuses it for later
        /// occurrences of the same part, so the geometry is stored once per part. Each occurrence
        /// only adds a BlockReference at the origin, whose BlockTransform carries the placement.
        /// </summary>
        void BlockFaceMesh(Database database, ICadDocument document, ICadPartOccurrence partOccurrence, DwgExportOptions exportOptions)
        {
            TransactionManager transactionManager = database.TransactionManager;
            Transaction transaction = transactionManager.StartTransaction();

            try
            {
                string blockName = GetBlockName(document, partOccurrence.ReferencedPart);

                BlockTable blockTable = (BlockTable)transactionManager.GetObject(database.BlockTableId, OpenMode.ForRead);
                if (!blockTable.Has(blockName))
                {  // create block
                    // BuildBlockForPart opens and commits its own transaction nested inside this
                    // one, so the block is in the table before it is read back through
                    // blockTable[blockName].
                    ObjectId id = BuildBlockForPart(partOccurrence.ReferencedPart, database, blockName, exportOptions);
                    part2BlockIdHash.Add(partOccurrence.ReferencedPart.Id, id);
                }

                BlockTableRecord referencedBlock = (BlockTableRecord)transactionManager.GetObject(blockTable[blockName], OpenMode.ForRead);
                BlockTableRecord modelSpaceBlockTableRecord = (BlockTableRecord)transactionManager.GetObject(blockTable[BlockTableRecord.ModelSpace], OpenMode.ForWrite);

                using (BlockReference refBlock = new BlockReference(Autodesk.AutoCAD.Geometry.Point3d.Origin, referencedBlock.ObjectId))
                {
                    double convertFactor = MeasuresAndUnits.ConversionFactor(ELengthUnit.Meters, exportOptions.LengthUnit);
                    // The occurrence transform is in meters, so only its translation is scaled to
                    // the export unit; the block contents are scaled separately when their points
                    // are written.
                    Autodesk.AutoCAD.Geometry.Matrix3d matrix3d = GetMatrix3d(GetResultantTransform(partOccurrence, exportOptions), convertFactor);

                    refBlock.BlockTransform = matrix3d;
                    // The layer is set on the reference, not on the entities inside the block. The
                    // cast needs BuildPartLayers to have registered the part's layer name.
                    refBlock.SetLayerId((ObjectId)layerName2LayerIdHash[GetLayerName(partOccurrence.ReferencedPart)], false);
                    modelSpaceBlockTableRecord.AppendEntity(refBlock);
                    transaction.AddNewlyCreatedDBObject(refBlock, true);
                }

                transaction.Commit();
            }
            finally
            {
                transaction.Dispose();
            }
        }

        /// <summary>
        /// The published name gets the part id as a suffix when PartByNameUnique returns null for
        /// it; for example "Bolt" with id 42 becomes "Bolt_42" before sanitizing.
        /// </summary>
        static string GetBlockName(ICadDocument document, ICadPart part)
        {
            string blockName = part.PublishedName;

            if (document.GetProduct().PartByNameUnique(blockName) == null)
                // Block names must be unique. If the name has been reused (e.g. the same mesh file is used in two or more parts)
                //  then add the part ID to make it unique.
                blockName += "_" + part.Id;

            return SanitizeName(blockName);
        }

        /// <summary>
        /// Creates a new block table record named after the part and fills it with the part's mesh
        /// built from a freshly constructed matrix rather than an occurrence transform. Placement
        /// comes later from the BlockReference. Returns the new record's id.
        /// </summary>
        ObjectId BuildBlockForPart(ICadPart part, Database database, string blockName, DwgExportOptions exportOptions)
        {
            ObjectId blockId;

            Transaction transaction = database.TransactionManager.StartTransaction();

            try
            {
                BlockTableRecord modelSpace = new BlockTableRecord();
                SafeSetName(modelSpace, blockName);
                BlockTable blockTable = (BlockTable)database.TransactionManager.GetObject(database.BlockTableId, OpenMode.ForRead, false);

                modelSpace.Units = DesiredDwgUnits(exportOptions);
                // The block table was opened for read and must be upgraded before a record can be
                // added.
                blockTable.UpgradeOpen();
                blockId = blockTable.Add(modelSpace);

                // The record is added to the table before the geometry is appended, so its
                // entities are added to a record that is already in the database.
                if (exportOptions.PartMeshType == EDwgPartMeshType.PolyFaceMesh)
                    BlockPolyFaceMesh(part, new Matrix4x4(), database.TransactionManager, modelSpace, exportOptions);
                else if (exportOptions.PartMeshType == EDwgPartMeshType.Faces3D)
                    Block3DFaces(part, new Matrix4x4(), database.TransactionManager, modelSpace, exportOptions);

                transaction.AddNewlyCreatedDBObject(modelSpace, true);
                transaction.Commit();
            }
            finally
            {
                transaction.Dispose();
            }

            return blockId;
        }

        /// <summary>
        /// Converts a placement matrix into an AutoCAD Matrix3d. The source keeps its translation
        /// in M41, M42 and M43, while Matrix3d takes 16 row-major values with translation at 3, 7
        /// and 11, so the matrix is transposed element by element.
        /// </summary>
        static Autodesk.AutoCAD.Geometry.Matrix3d GetMatrix3d(Matrix4x4 mat, double scaleFactor)
        {
            mat.MakeRigidTransform();   // remove any scaling (and shearing) affecting part placement

            double[] doubles = new double[16];
            doubles[0] = mat.M11;
            doubles[1] = mat.M21;
            doubles[2] = mat.M31;
            doubles[3] = mat.M41;
            doubles[4] = mat.M12;
            doubles[5] = mat.M22;
            doubles[6] = mat.M32;
            doubles[7] = mat.M42;
            doubles[8] = mat.M13;
            doubles[9] = mat.M23;
            doubles[10] = mat.M33;
            doubles[11] = mat.M43;
            doubles[12] = mat.M14;
            doubles[13] = mat.M24;
            doubles[14] = mat.M34;
            doubles[15] = mat.M44;

            // Only the translation is scaled, since the rotation part is rigid. For example, a
            // 0.25 m offset with a factor of 1000 becomes 250.
            doubles[3] *= scaleFactor;
            doubles[7] *= scaleFactor;
            doubles[11] *= scaleFactor;

            Autodesk.AutoCAD.Geometry.Matrix3d autocadMatrix = new Autodesk.AutoCAD.Geometry.Matrix3d(doubles);
            return autocadMatrix;
        }

        /// <summary>
        /// Model-space path: bakes the occurrence's full transform into the mesh vertices.
        /// </summary>
        void BuildPolyFaceMesh(ICadPartOccurrence partOccurrence, TransactionManager transactionManager, BlockTableRecord blockTableRecord, DwgExportOptions exportOptions)
        {
            Matrix4x4 resultantMatrix = GetResultantTransform(partOccurrence, exportOptions);
            BlockPolyFaceMesh(partOccurrence.ReferencedPart, resultantMatrix, transactionManager, blockTableRecord, exportOptions);
        }

        /// <summary>
        /// Writes one PolyFaceMesh holding all of the part's positions and one face record per
        /// strip triangle. The mesh is appended to the record before any vertex, so it is already
        /// in the database when vertices and face records are appended to it.
        /// </summary>
        void BlockPolyFaceMesh(ICadPart part, Matrix4x4 resultant4x4, TransactionManager transactionManager, BlockTableRecord blockTableRecord, DwgExportOptions exportOptions)
        {
            IPartMesh partMesh = part.GetMesh();
            PolyFaceMesh polyFaceMesh = new PolyFaceMesh();

            using (polyFaceMesh)
            {
                blockTableRecord.AppendEntity(polyFaceMesh);
                AddAllVertices(transactionManager, polyFaceMesh, partMesh, resultant4x4, exportOptions);

                foreach (ITriStripFace stripFace in partMesh.TriStripFaceList)
                    AddFaceRecord(transactionManager, polyFaceMesh, partMesh, stripFace, part, exportOptions);

                // With block references the layer is set on the BlockReference instead.
                if (!exportOptions.UseBlockReferences)
                    polyFaceMesh.SetLayerId((ObjectId)layerName2LayerIdHash[GetLayerName(part)], false);

                transactionManager.AddNewlyCreatedDBObject(polyFaceMesh, true);
            }
        }

        /// <summary>
        /// Returns the normal of the first vertex of the first non-empty strip, or a zero vector
        /// when every strip is empty.
        /// </summary>
        static Coords3f GetFirstNormal(ITriStripFace stripFace, IPartMesh mesh)
        {
            foreach (TriStrip strip in stripFace.StripData)
            {
                if (strip.vertexList.Count > 0)
                    return mesh.NormalList[mesh.Vertex2NormalMap[strip.vertexList[0]]];
            }

            return new Coords3f(0, 0, 0);
        }

        /// <summary>
        /// Returns the smallest dot product between any vertex normal of the face and the first
        /// normal: 1 when all are parallel, 0 for a right angle, -1 for opposite normals. An empty
        /// face returns 1.
        /// </summary>
        static float GetFaceAngleRange(ITriStripFace stripFace, IPartMesh mesh)
        {
            float minDot = 1.0f;
            Coords3f firstNormal = GetFirstNormal(stripFace, mesh);

            foreach (TriStrip strip in stripFace.StripData)
            {
                for (int i = 0; i < strip.vertexList.Count; i++)
                {
                    int v1 = strip.vertexList[i];
                    float dot = Vector3f.Dot(mesh.NormalList[mesh.Vertex2NormalMap[v1]], firstNormal);
                    if (dot < minDot)
                        minDot = dot;
                }
            }

            return minDot;
        }

        /// <summary>
        /// Two tests must both pass. First, the overall spread of normals must stay within twice
        /// the hidden-edge angle: with a 60 degree setting, hiddenAngleTol is 0.5, angle is 120
        /// degrees and the minimum dot must be at least -0.5. When hiddenAngleTol is negative, the
        /// single angle is used instead, since doubling would pass 180 degrees. Second, each pair
        /// of neighbouring strip vertices must differ by less than the hidden-edge angle.
        /// </summary>
        bool IsFaceNearlyFlat(ITriStripFace stripFace, IPartMesh mesh)
        {
            // Are vertex normals close to the first?
            float flatness = GetFaceAngleRange(stripFace, mesh);
            double angle = 2.0 * Math.Acos(hiddenAngleTol); // range of angles covered by this face
            if (hiddenAngleTol < 0.0f)
                angle = Math.Acos(hiddenAngleTol);
            if (flatness < Math.Cos(angle))
                return false;

            // Also check normals of adjacent vertexes - for mostly flat quads
            foreach (TriStrip strip in stripFace.StripData)
            {
                for (int i = 0; i < strip.vertexList.Count - 1; i++)
                {
                    int v1 = strip.vertexList[i];
                    int v2 = strip.vertexList[i + 1];

                    Coords3f n1 = mesh.NormalList[mesh.Vertex2NormalMap[v1]];
                    Coords3f n2 = mesh.NormalList[mesh.Vertex2NormalMap[v2]];
                    if (Vector3f.Dot(n1, n2) <= hiddenAngleTol)
                        return false;
                }
            }

            return true;
        }

        /// <summary>
        /// The geometric test needs the edge table, which Block3DFaces builds before any call; the
        /// valency test works on the given face alone.
        /// </summary>
        bool IsEdgeSharp(int vert1, int vert2, ITriStripFace stripFace, IPartMesh mesh)
        {
            // Two possible methods
            if (allEdges.Count > 0)
                return IsEdgeSharpByGeometry(vert1, vert2, mesh);
            return IsEdgeSharpByValency(vert1, vert2, stripFace);
        }

        /// <summary>
        /// Looks up the shared edge by its two positions, so normals contributed from every
        /// triangle that touches those positions are compared.
        /// </summary>
        bool IsEdgeSharpByGeometry(int vertA, int vertB, IPartMesh mesh)
        {
            MeshEdge edge = GetEdge(mesh, allEdges, vertA, vertB);

            return edge.IsSharp(hiddenAngleTol);
        }

        /// <summary>
        /// Counts how often the edge occurs in the face's strip triangles, using the same winding
        /// decode as the face writers. Edges between the first two or last two corners of a
        /// triangle add 2, except in the first and last triangle of a strip where they add 1; the
        /// closing corner-2 to corner-0 edge adds 1.
        /// </summary>
        static bool IsEdgeSharpByValency(int vert1, int vert2, ITriStripFace stripFace) // find edge for vertexes
        {
            int valencyOfEdge = 0;

            foreach (TriStrip strip in stripFace.StripData)
            {
                for (int i = 0; i < strip.vertexList.Count - 2; i++)
                {
                    int[] vertsInTri = new int[3];
                    for (int j = 0; j < 3; j++)
                    {
                        int offsetFor2s = (i % 2 == 0) ? 2 - j : j;
                        vertsInTri[j] = strip.vertexList[i + offsetFor2s];
                    }

                    if ((vertsInTri[0] == vert1 && vertsInTri[1] == vert2) || (vertsInTri[0] == vert2 && vertsInTri[1] == vert1))
                    {
                        if (i == 0 || i == strip.vertexList.Count - 3)
                            valencyOfEdge += 1;
                        else
                            valencyOfEdge += 2;
                    }
                    else if ((vertsInTri[1] == vert1 && vertsInTri[2] == vert2) || (vertsInTri[1] == vert2 && vertsInTri[2] == vert1))
                    {
                        if (i == 0 || i == strip.vertexList.Count - 3)
                            valencyOfEdge += 1;
                        else
                            valencyOfEdge += 2;
                    }
                    else if ((vertsInTri[2] == vert1 && vertsInTri[0] == vert2) || (vertsInTri[2] == vert2 && vertsInTri[0] == vert1))
                        valencyOfEdge += 1;
                }
            }

            if (valencyOfEdge == 0)
                Console.WriteLine("Verts not found {0} {1}", vert1.ToString(CultureInfo.InvariantCulture), vert2.ToString(CultureInfo.InvariantCulture));

            // A count below 2, including 0 when the edge was not found at all, makes the edge
            // sharp.
            if (valencyOfEdge < 2)
                return true; // Forced to have edge

            return false; // not a forced edge
        }

        /// <summary>
        /// A face counts as mostly quads when at least one quad is found and no more than eight
        /// leftover triangles remain. A quad consumes two strip triangles, so the index skips one.
        /// </summary>
        static bool IsMostlyQuads(ITriStripFace stripFace, IPartMesh mesh)
        {
            int quadsCount = 0;
            int trisCount = 0;

            foreach (TriStrip strip in stripFace.StripData)
            {
                for (int i = 0; i < strip.vertexList.Count - 2; i++)
                {
                    if (IsQuad(strip, i, mesh))
                    {
                        quadsCount++;
                        i++; // it's a quad, so we can count 2 triangles at once
                    }
                    else
                        trisCount++; // it's not a quad, so we can count 1 triangle
                }
            }

            if (trisCount > 8) // Allow a few tris to trigger the smooth result
                return false; // Yes we have a few quads, but mostly tris

            return quadsCount > 0; // we have some quads and only a few tris
        }

        /// <summary>
        /// Tests whether the strip triangles starting at vIndex and vIndex+1 form a planar quad.
        /// Four strip vertices are needed, so vIndex must be below Count-3; for a 4-vertex strip
        /// only index 0 qualifies.
        /// </summary>
        static bool IsQuad(TriStrip triStrip, int vIndex, IPartMesh mesh)
        {
            if (vIndex >= triStrip.vertexList.Count - 3)
                return false;

            Coords3f[] vertexes = new Coords3f[4];
            const double smallNormal = 0.000001;
            // After reordering, vertexes holds strip positions i, i+2, i+3 and i+1, so vecA runs
            // along the diagonal i to i+2, while vecB and vecC point to the two corners on
            // opposite sides of it.
            int[] vertIndexes = { 0, 2, 3, 1 }; // Incoming verts are in diagonally opposite pairs. we need them in vertical pairs
            //  012
            //  213

            for (int v = 0; v < 4; v++) // local representation of vertexes
            {
                int vIndex2 = triStrip.vertexList[vIndex + vertIndexes[v]];
                Coords3f position = mesh.PositionList[mesh.Vertex2PositionMap[vIndex2]];

                vertexes[v] = position;
            }

            Coords3f vecA = Vector3f.Minus(vertexes[1], vertexes[0]);
            Coords3f vecB = Vector3f.Minus(vertexes[2], vertexes[0]);
            Coords3f vecC = Vector3f.Minus(vertexes[3], vertexes[0]);
            // For a flat quad the two cross products point in opposite directions, giving a dot
            // product near -1. Near-zero lengths mean degenerate triangles and are rejected before
            // normalizing.
            Coords3f normal1 = Vector3f.Cross(vecA, vecB);
            Coords3f normal2 = Vector3f.Cross(vecA, vecC);

            float len1 = Vector3f.Length(normal1);
            float len2 = Vector3f.Length(normal2);
            if (len1 < smallNormal || len2 < smallNormal)
                return false; // Probably not a quad: may be poor orientation

            normal1 = Vector3f.Scale(normal1, 1.0f / len1);
            normal2 = Vector3f.Scale(normal2, 1.0f / len2);

            float dp = Vector3f.Dot(normal1, normal2);

            // Accepts the quad only when the absolute dot product reaches quadAngleTol, so normals
            // that are parallel or antiparallel both pass and anything in between fails.
            if (0.0 <= dp && dp < quadAngleTol)
                return false; // Whoa, these Triangles are not flat

            if (0.0 > dp && dp > -quadAngleTol)
                return false; // Whoa, these Triangles are not flat

            return true;
        }

        /// <summary>
        /// Model-space path: bakes the occurrence's full transform into each Face's corners.
        /// </summary>
        void Build3DFaces(ICadPartOccurrence partOccurrence, TransactionManager transactionManager, BlockTableRecord blockTableRecord, DwgExportOptions exportOptions)
        {
            Matrix4x4 resultantMatrix = GetResultantTransform(partOccurrence, exportOptions);
            Block3DFaces(partOccurrence.ReferencedPart, resultantMatrix, transactionManager, blockTableRecord, exportOptions);
        }

        /// <summary>
        /// Writes one Face entity per quad or triangle of the part. The edge table is rebuilt per
        /// part before the loop because IsEdgeSharp reads it. Per face, allFlat and mostlyQuads
        /// decide the edge flags, and singleQuad lets a flat face that is exactly one four-vertex
        /// strip still be written as a quad.
        /// </summary>
        void Block3DFaces(ICadPart part, Matrix4x4 resultant4x4, TransactionManager transactionManager, BlockTableRecord blockTableRecord, DwgExportOptions exportOptions)
        {
            IPartMesh partMesh = part.GetMesh();
            double convertFactor = MeasuresAndUnits.ConversionFactor(ELengthUnit.Meters, exportOptions.LengthUnit);
            allEdges.Clear();
            BuildCoincidentEdges(partMesh);

            string layerName = GetLayerName(part);

            foreach (ITriStripFace stripFace in partMesh.TriStripFaceList)
            {
                bool allFlat = IsFaceNearlyFlat(stripFace, partMesh);
                bool singleQuad = allFlat && stripFace.StripData.Count == 1 && stripFace.StripData[0].vertexList.Count == 4;
                bool mostlyQuads = !allFlat && IsMostlyQuads(stripFace, partMesh);
                for (int s = 0; s < stripFace.StripData.Count; s++)
                {
                    TriStrip strip = stripFace.StripData[s];
                    for (int i = 0; i < strip.vertexList.Count - 2; i++)
                    {
                        Entity entity;
                        // Flat faces other than a single quad always take the triangle path.
                        if ((!allFlat || singleQuad) && IsQuad(strip, i, partMesh)) // quad
                        {
                            Autodesk.AutoCAD.Geometry.Point3d[] posns = new Autodesk.AutoCAD.Geometry.Point3d[4];
                            int[] forwardRoute = { 0, 1, 3, 2 };
                            int[] backwardRoute = { 0, 2, 3, 1 };
                            int[] verts = new int[4];

                            for (int v = 0; v < 4; v++)
                            {
                                // The route lists the quad's corners in perimeter order rather
                                // than strip order. For an even i with strip a,b,c,d, the corners
                                // are a,b,d,c; an odd i uses the reverse route to keep the winding
                                // consistent.
                                int[] offsetTable = (i % 2 == 0) ? forwardRoute : backwardRoute;
                                verts[v] = strip.vertexList[i + offsetTable[v]];
                                Coords3f vertPosition = partMesh.PositionList[partMesh.Vertex2PositionMap[verts[v]]];
                                posns[v] = TransformPointToGlobal(vertPosition, resultant4x4, convertFactor, exportOptions);
                            }

                            bool[] invis = new bool[4];
                            // All four edge flags passed to the Face constructor are true for a
                            // quad.
                            invis[0] = invis[1] = invis[2] = invis[3] = true;
                            entity = new Face(posns[0], posns[1], posns[2], posns[3], invis[0], invis[1], invis[2], invis[3]); // invisible or everything gets triangulated
                            // The quad covers the triangles at i and i+1, so the loop skips the
                            // second one.
                            i += 1; // 2 faces at once
                        }
                        else // triangle
                        {
                            Autodesk.AutoCAD.Geometry.Point3d[] posns = new Autodesk.AutoCAD.Geometry.Point3d[3];
                            int[] verts = new int[3];

                            for (int v = 0; v < 3; v++)
                            {
                                // Strip triangles alternate winding: an even i reads vertices i+2,
                                // i+1, i and an odd i reads i, i+1, i+2. With the reversed order
                                // in the Face call, strip a,b,c,d gives a,b,c for i=0 and d,c,b
                                // for i=1.
                                int offsetFor2s = (i % 2 == 0) ? 2 - v : v;

                                verts[v] = strip.vertexList[i + offsetFor2s];
                                Coords3f vertPosition = partMesh.PositionList[partMesh.Vertex2PositionMap[verts[v]]];
                                posns[v] = TransformPointToGlobal(vertPosition, resultant4x4, convertFactor, exportOptions);
                            }

                            bool[] invis = new bool[3];
                            // Each flag belongs to the edge running from the corner it follows in
                            // the Face call to the next corner. It becomes true for the whole face
                            // when the face is flat or mostly quads, and otherwise only when that
                            // edge is sharp.
                            invis[2] = allFlat || mostlyQuads || IsEdgeSharp(verts[2], verts[1], stripFace, partMesh); // last 3 are opp vert flags
                            invis[1] = allFlat || mostlyQuads || IsEdgeSharp(verts[1], verts[0], stripFace, partMesh);
                            invis[0] = allFlat || mostlyQuads || IsEdgeSharp(verts[0], verts[2], stripFace, partMesh);
                            entity = new Face(posns[2], posns[1], posns[0], invis[2], invis[1], invis[0], invis[0]); // invisible or everything gets triangulated
                        }

                        // With other color schemes the entity keeps its default color and takes
                        // its appearance from its layer or block.
                        if (exportOptions.FaceColorScheme == EDwgFaceColorScheme.ByFace)
                            entity.Color = GetAutocadColor(GetFaceColor(part, stripFace), exportOptions);

                        blockTableRecord.AppendEntity(entity);
                        transactionManager.AddNewlyCreatedDBObject(entity, true);

                        if (!exportOptions.UseBlockReferences)
                        {
                            // A missing layer entry here leaves the entity on its default layer
                            // instead of throwing.
                            if (layerName2LayerIdHash.ContainsKey(layerName))
                                entity.SetLayerId((ObjectId)layerName2LayerIdHash[layerName], false);// May be inside a part, so bypass containership checks
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Registers the three edges of one triangle, each taking the normal of its first vertex.
        /// </summary>
        void AddCoincidentEdges(IPartMesh mesh, int[] verts)
        {
            AddCoincidentEdge(mesh, verts[0], verts[1]);   // special case - may not have convex normals
            AddCoincidentEdge(mesh, verts[1], verts[2]);
            AddCoincidentEdge(mesh, verts[2], verts[0]);
        }

        /// <summary>
        /// Edges are keyed by position indexes, not vertex indexes, so coincident vertices carrying
        /// different normals share one edge. Each triangle touching the edge appends one normal,
        /// which leaves an interior edge with two or more normals and a boundary edge with one.
        /// </summary>
        void AddCoincidentEdge(IPartMesh mesh, int v0, int v1)
        {
            uint hash = GetNonCollidingEdgeHash(mesh, allEdges, v0, v1);
            MeshEdge edge;
            if (allEdges.ContainsKey(hash))
                edge = allEdges[hash];
            else
            {
                edge = new MeshEdge(mesh.Vertex2PositionMap[v0], mesh.Vertex2PositionMap[v1]);
                allEdges.Add(hash, edge);
            }
            Coords3f normal0 = mesh.NormalList[mesh.Vertex2NormalMap[v0]]; // use only one normal of the constituent vertexes - but which is best?

            edge.normals.Add(normal0);
        }

        /// <summary>
        /// Summing the two endpoints makes the hash independent of order, so A-B and B-A hash the
        /// same. Different edges with equal sums collide, for example (0,0,0)-(1,1,0) and
        /// (1,0,0)-(0,1,0); callers resolve such collisions by probing successive values.
        /// </summary>
        static uint BuildEdgeHash(Coords3f p1, Coords3f p2)
        { // simply add vertexes together by dimension. Can't use xor because 2 and 5 would coincide with 6 and 1
            return (uint)((p1.x + p2.x) * 179425020.0f + (p1.y + p2.y) * 373587680.0f + (p1.z + p2.z) * 776531400.0f);
        }

        /// <summary>
        /// Starts at the endpoint hash and probes successive hash values until it finds the entry
        /// whose two position indexes match this pair.
        /// </summary>
        static MeshEdge GetEdge(IPartMesh mesh, IDictionary<uint, MeshEdge> allEdges, int v1, int v2)
        {   // we have vertexes, we want position maps

            Coords3f p1 = mesh.PositionList[mesh.Vertex2PositionMap[v1]];
            Coords3f p2 = mesh.PositionList[mesh.Vertex2PositionMap[v2]];

            uint hash = BuildEdgeHash(p1, p2);
            MeshEdge edge = allEdges[hash];
            if (EdgeIsConistentWithVertices(mesh, edge, v1, v2))
                return edge;   // no collision, i.e. first hash conflict (or empty)

            edge = null; // clear prev collision

            do
            {
                hash += 1;
                if (allEdges.ContainsKey(hash))
                    edge = allEdges[hash];
            } while (edge != null && !EdgeIsConistentWithVertices(mesh, edge, v1, v2));

            return edge;   // return null if not found as edge
        }

        /// <summary>
        /// Returns the key of the entry already stored for this edge, or else the first unused key
        /// found by probing upward from the base hash. Probing stops at the first free key because
        /// edge is cleared on every step.
        /// </summary>
        static uint GetNonCollidingEdgeHash(IPartMesh mesh, IDictionary<uint, MeshEdge> allEdges, int vert1, int vert2)
        {
            Coords3f p1 = mesh.PositionList[mesh.Vertex2PositionMap[vert1]];
            Coords3f p2 = mesh.PositionList[mesh.Vertex2PositionMap[vert2]];

            uint hash = BuildEdgeHash(p1, p2);
            if (allEdges.ContainsKey(hash))
            {
                MeshEdge edge = allEdges[hash];
                if (EdgeIsConistentWithVertices(mesh, edge, vert1, vert2))
                    return hash;   // no collision, i.e. first hash conflict (or empty)

                do // hash collision, so find non-collision
                {
                    edge = null;
                    hash += 1;
                    if (allEdges.ContainsKey(hash))
                        edge = allEdges[hash];
                } while (edge != null && !EdgeIsConistentWithVertices(mesh, edge, vert1, vert2));
            }
            return hash;
        }

        /// <summary>
        /// Compares position indexes in either order, so the direction of an edge does not matter.
        /// </summary>
        static bool EdgeIsConistentWithVertices(IPartMesh mesh, MeshEdge edge, int vert1, int vert2)
        {
            if (mesh.Vertex2PositionMap[vert1] == edge.vertMap1 && mesh.Vertex2PositionMap[vert2] == edge.vertMap2)
                return true;
            if (mesh.Vertex2PositionMap[vert2] == edge.vertMap1 && mesh.Vertex2PositionMap[vert1] == edge.vertMap2)
                return true;
            return false;
        }

        /// <summary>
        /// One entry of the edge table: the two position indexes of the edge and the normals
        /// contributed by the triangles that use it.
        /// </summary>
        [System.Reflection.Obfuscation(Exclude = true)]
        internal class MeshEdge
        {
            internal MeshEdge(int vm1, int vm2)
            {
                vertMap1 = vm1;
                vertMap2 = vm2;
            }

            public int vertMap1;
            public int vertMap2;
            public List<Coords3f> normals = new List<Coords3f>();

            /// <summary>
            /// An edge with one normal or none is treated as a boundary and is sharp. Otherwise it
            /// is sharp when any later normal meets the first one at or beyond the hidden-edge
            /// angle, that is when their dot product is at or below hiddenAngleTol.
            /// </summary>
            public bool IsSharp(float hiddenAngleTol)
            {
                if (normals.Count <= 1)
                    return true;

                Coords3f normal0 = normals[0];
                for (int i = 1; i < normals.Count; i++)
                {
                    Coords3f normal1 = normals[i];
                    if (Vector3f.Dot(normal0, normal1) <= hiddenAngleTol)
                        return true;        // angle between normals reaches the hidden edge angle
                }
                return false;
            }
        }

        /// <summary>
        /// Fills allEdges from every strip triangle of every face of the mesh, decoding the
        /// alternating strip winding the same way as the face writers.
        /// </summary>
        void BuildCoincidentEdges(IPartMesh mesh)
        {   // Work out valency of all meshed edges

            allEdges.Clear();

            foreach (ITriStripFace stripFace in mesh.TriStripFaceList)
            {
                foreach (TriStrip strip in stripFace.StripData)
                {
                    for (int i = 0; i < strip.vertexList.Count - 2; i++)
                    {
                        int[] vertsInTri = new int[3];
                        for (int j = 0; j < 3; j++)
                        {
                            int offsetFor2s = (i % 2 == 0) ? 2 - j : j;
                            vertsInTri[j] = strip.vertexList[i + offsetFor2s];
                        }
                        AddCoincidentEdges(mesh, vertsInTri);
                    }
                }
            }
        }

        /// <summary>
        /// Sanitized layer name to layer ObjectId, filled by BuildPartLayers and read by every
        /// writer that assigns layers.
        /// </summary>
        readonly Hashtable layerName2LayerIdHash = new Hashtable();
        /// <summary>
        /// Part id to block ObjectId, recorded when BlockFaceMesh creates a part's block.
        /// </summary>
        readonly Hashtable part2BlockIdHash = new Hashtable();
        /// <summary>
        /// Extents of every written point in export units, reset by WriteDocument.
        /// </summary>
        readonly BBox bbox = new BBox();
        /// <summary>
        /// Rotation set by WriteDocument when Rotate90AboutX is on, and applied to points in the
        /// model-space path.
        /// </summary>
        readonly Matrix4x4 rotateUp = new Matrix4x4();
        /// <summary>
        /// Cosine of the hidden-edge angle, replaced from the options at the start of each export.
        /// </summary>
        float hiddenAngleTol = quadAngleTol;
        /// <summary>
        /// Edge table keyed by probed edge hash, rebuilt for each part in Block3DFaces.
        /// </summary>
        readonly Dictionary<uint, MeshEdge> allEdges = new Dictionary<uint, MeshEdge>();

        /// <summary>
        /// Maps the export length unit onto the DWG units value; Undefined and any unlisted unit
        /// give UnitsValue.Undefined.
        /// </summary>
        static UnitsValue DesiredDwgUnits(DwgExportOptions options)
        {
            switch (options.LengthUnit)
            {
                case ELengthUnit.Centimeters:
                    return UnitsValue.Centimeters;
                case ELengthUnit.Decimeters:
                    return UnitsValue.Decimeters;
                case ELengthUnit.Feet:
                    return UnitsValue.Feet;
                case ELengthUnit.Inches:
                    return UnitsValue.Inches;
                case ELengthUnit.Kilometers:
                    return UnitsValue.Kilometers;
                case ELengthUnit.Meters:
                    return UnitsValue.Meters;
                case ELengthUnit.Micrometers:
                    return UnitsValue.Microns;
                case ELengthUnit.Microinches:
                    return UnitsValue.MicroInches;
                case ELengthUnit.Millimeters:
                    return UnitsValue.Millimeters;
                case ELengthUnit.Nanometers:
                    return UnitsValue.Nanometers;
                case ELengthUnit.Miles:
                    return UnitsValue.Miles;
                case ELengthUnit.Undefined:
                default:
                    return UnitsValue.Undefined;
            }
        }

        static Autodesk.AutoCAD.Geometry.Point3d TransformToAutoCADPoint3d(Vector3d ourPoint, double scaleFactor)
        {
            return new Autodesk.AutoCAD.Geometry.Point3d(ourPoint.X * scaleFactor, ourPoint.Y * scaleFactor, ourPoint.Z * scaleFactor);
        }

        static Autodesk.AutoCAD.Geometry.Vector3d TransformToAutoCADVector3d(Vector3d ourVector, double scaleFactor)
        {
            return new Autodesk.AutoCAD.Geometry.Vector3d(ourVector.X * scaleFactor, ourVector.Y * scaleFactor, ourVector.Z * scaleFactor);
        }

        /// <summary>
        /// Applies the occurrence matrix, then rotateUp when the rotation is not already folded
        /// into a block placement, then the unit factor, and records the result in bbox. For
        /// example, a point at 0.1 m on X with a factor of 1000 becomes (100, 0, 0).
        /// </summary>
        Autodesk.AutoCAD.Geometry.Point3d TransformPointToGlobal(Coords3f posn, Matrix4x4 resultant4x4, double scaleFactor, DwgExportOptions exportOptions)
        {
            Vector3d temp = resultant4x4.TransformPosition(new Vector3d(posn.x, posn.y, posn.z));

            if (exportOptions.Rotate90AboutX && !exportOptions.UseBlockReferences)
                temp = rotateUp.TransformPosition(temp);

            Vector3d sceneLocation = temp.ScaleInPlace(scaleFactor);

            bbox.Add(sceneLocation);
            return TransformToAutoCADPoint3d(sceneLocation, 1.0);
        }

        /// <summary>
        /// Appends one vertex per position-list entry, in list order, so a position's index plus
        /// one is its vertex number in the face records.
        /// </summary>
        void AddAllVertices(TransactionManager manager, PolyFaceMesh polyFaceMesh, IPartMesh partMesh, Matrix4x4 resultant4x4, DwgExportOptions exportOptions)
        {
            double convertFactor = MeasuresAndUnits.ConversionFactor(ELengthUnit.Meters, exportOptions.LengthUnit);

            foreach (Coords3f position in partMesh.PositionList)
            {
                PolyFaceMeshVertex vertex = new PolyFaceMeshVertex(TransformPointToGlobal(position, resultant4x4, convertFactor, exportOptions));
                polyFaceMesh.AppendVertex(vertex);
                manager.AddNewlyCreatedDBObject(vertex, true);
            }
        }

        /// <summary>
        /// Emits one face record per strip triangle. Face records use one-based vertex numbers
        /// stored as short, so they refer to positions through Vertex2PositionMap plus one, which
        /// can only be represented up to position index 32766.
        /// </summary>
        static void AddFaceRecord(TransactionManager transactionManager, PolyFaceMesh polyFaceMesh, IPartMesh mesh,
            ITriStripFace stripFace, ICadPart part, DwgExportOptions exportOptions)
        {
            foreach (TriStrip strip in stripFace.StripData)
            {
                for (int i = 0; i < strip.vertexList.Count - 2; i++)
                {
                    List<short> vertices = new List<short>(3);
                    for (int v = 0; v < 3; v++)
                    {
                        int offsetFor2s = (i % 2 == 0) ? 2 - v : v;

                        int vertexId = strip.vertexList[i + offsetFor2s];
                        vertices.Add((short)(mesh.Vertex2PositionMap[vertexId] + 1));
                    }
                    // Corners are reversed as in Block3DFaces, so both writers give triangles the
                    // same orientation. The fourth index is 0.
                    FaceRecord faceRecord = new FaceRecord(vertices[2], vertices[1], vertices[0], 0);

                    if (exportOptions.FaceColorScheme == EDwgFaceColorScheme.ByFace)
                        faceRecord.Color = GetAutocadColor(GetFaceColor(part, stripFace), exportOptions);

                    polyFaceMesh.AppendFaceRecord(faceRecord);
                    transactionManager.AddNewlyCreatedDBObject(faceRecord, true);
                }
            }
        }

        /// <summary>
        /// A face's own color takes precedence over the part's default color.
        /// </summary>
        static Color4f GetFaceColor(ICadPart part, ITriStripFace face)
        {
            return face.HasColorAttribute ? face.Color : part.DefaultColor;
        }

        /// <summary>
        /// Falls back from the part's layer to its published name and then to its id, each
        /// sanitized except the id. A part with no layer and published name "Bolt" gets layer
        /// "Bolt".
        /// </summary>
        static string GetLayerName(ICadPart part)
        {
            string name = SanitizeName(part.Layer);
            if (string.IsNullOrEmpty(name))
                name = SanitizeName(part.PublishedName);

            if (string.IsNullOrEmpty(name))
                name = part.Id.ToString(CultureInfo.InvariantCulture);
            return name;
        }

        /// <summary>
        /// Ensures every part that still has a live occurrence has a layer and an entry in
        /// layerName2LayerIdHash. Each part uses its own transaction, so an exception for one part
        /// is printed and skipped, leaving that part without a map entry while the other parts go
        /// on.
        /// </summary>
        void BuildPartLayers(Database database, ICadDocument document, DwgExportOptions exportOptions)
        {
            foreach (ICadPart part in document.GetProduct().Parts)
            {
                if (IsPartTotallyDeleted(part))
                    continue;

                TransactionManager transactionManager = database.TransactionManager;
                Transaction transaction = transactionManager.StartTransaction();

                try
                {
                    LayerTable layerTable = (LayerTable)transactionManager.GetObject(database.LayerTableId, OpenMode.ForWrite, true, true);

                    foreach (ObjectId layerId in layerTable)
                        layerId.GetObject(OpenMode.ForRead);

                    string layerName = GetLayerName(part);
                    // Parts that share a layer name reach this branch after the first one has
                    // created the layer; the map entry is added only once, but the color is set
                    // again for each part.
                    if (layerTable.Has(layerName))
                    {
                        LayerTableRecord layerTableRecord = (LayerTableRecord)layerTable[layerName].GetObject(OpenMode.ForWrite);
                        if (!layerName2LayerIdHash.ContainsKey(layerTableRecord.Name))
                            layerName2LayerIdHash.Add(layerTableRecord.Name, layerTableRecord.ObjectId);
                        layerTableRecord.Color = GetAutocadColor(part.DominantColor, exportOptions);
                        transaction.Commit();
                    }
                    else
                    {
                        LayerTableRecord layerTableRecord = new LayerTableRecord();
                        SafeSetName(layerTableRecord, layerName);

                        // A new layer takes the part's dominant color only under the ByPart
                        // scheme; with other schemes its color is left at the record's default.
                        if (exportOptions.FaceColorScheme == EDwgFaceColorScheme.ByPart)
                            layerTableRecord.Color = GetAutocadColor(part.DominantColor, exportOptions);

                        layerTable.Add(layerTableRecord);
                        layerName2LayerIdHash.Add(layerTableRecord.Name, layerTableRecord.ObjectId);

                        transactionManager.AddNewlyCreatedDBObject(layerTableRecord, true);
                        transaction.Commit();
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex);
                }
                finally
                {
                    transaction.Dispose();
                }
            }
        }

        /// <summary>
        /// A null name leaves the record unchanged. If AutoCAD rejects the sanitized name with
        /// eInvalidInput, the record also keeps its previous name; any other AutoCAD error
        /// propagates.
        /// </summary>
        static void SafeSetName(SymbolTableRecord entity, string name)
        {
            if (name == null)
                return;

            string sanitizedName = SanitizeName(name);
            try
            {
                entity.Name = sanitizedName;
            }
            catch (Autodesk.AutoCAD.Runtime.Exception autoCADException)
            {   // Dodgy text can get this far (accidentally left tabs)
                if (autoCADException.Message == "eInvalidInput")
                    return;
                throw;
            }
        }

        /// <summary>
        /// Returns an AutoCAD color index when the options ask for indexes and ConvertRgbToAci
        /// finds one (it returns -1 otherwise); in all other cases returns a true RGB color.
        /// </summary>
        static Color GetAutocadColor(Color4f coreColor, DwgExportOptions exportOptions)
        {
            // Some versions of Autocad prefer specification of exact color index: If no such index was specified, go
            // for known color and specify RGB:

            int colorIndex = AutoCadColors.ConvertRgbToAci(coreColor);

            if (colorIndex != -1 && exportOptions.ColorType == EDwgColorType.ByIndex)
                return Color.FromColorIndex(ColorMethod.ByAci, (short)colorIndex);

            // On a little-endian machine a packed value of 0x00FF8000 gives bytes 00, 80, FF, 00,
            // so red is FF, green 80 and blue 00.
            byte[] colorBytes = BitConverter.GetBytes(coreColor.ToUint32());
            // In the ARGB 32bit representation f.ex. red is stored as A=0 B=0 G=0 R=255. 
            Color returnValue = Color.FromRgb(colorBytes[2], colorBytes[1], colorBytes[0]);

            return returnValue;
        }

        /// <summary>
        /// A part counts as totally deleted when every occurrence of it is deleted; BuildPartLayers
        /// creates no layer for such parts.
        /// </summary>
        public static bool IsPartTotallyDeleted(ICadPart part)
        {
            return part.AreAllOccurrencesDeleted;
        }

        /// <summary>
        /// Composes the occurrence transform with those of all its ancestors, from the occurrence
        /// up to the root, taking default-view placements instead of instance transforms when that
        /// option is on.
        /// </summary>
        static Matrix4x4 GetResultantTransform(ICadComponentOccurrence inOccurrence, DwgExportOptions exportOptions)
        {
            Matrix4x4 resultant = new Matrix4x4();

            // First add any occurrence specific transform
            resultant.Set(inOccurrence.InstanceTransform);

            // Now add any "View Placement" stored in the default view
            if (exportOptions.UseDefaultViewPlacements)
                // Overrides InstanceTransform
                resultant.Set(inOccurrence.GetDisplacedTransformInDefaultView());

            // Now add any transform at higher level occurrences
            for (ICadComponentOccurrence parentOccurrence = inOccurrence.Parent; parentOccurrence != null; parentOccurrence = parentOccurrence.Parent)
            {
                Matrix4x4 trans = parentOccurrence.InstanceTransform;

                // Optionally add any "View Placement" stored in the default view
                if (exportOptions.UseDefaultViewPlacements)
                    // Overrides InstanceTransform
                    trans = parentOccurrence.GetDisplacedTransformInDefaultView();

                // Each parent matrix is multiplied on the right, so the child transform is applied
                // first and the outermost ancestor last.
                resultant.Set(resultant.Multiply(trans));
            }

            // We should return a matrix that will transform from occurrence space into document compatible space.

            // Some formats require and additional transform to make Y axis up (e.g. JT, U3D)
            // because they transform the whole model from Z up to Y up in WriteDocumnet functions
            if (exportOptions.Rotate90AboutX && exportOptions.UseBlockReferences)    // if rotation will not be baked into mesh vertex data, then add it to matrix
            {
                Vector3d vecFrom = new Vector3d(1.0, 0, 0);
                Vector3d vecTo = new Vector3d(0, 0, 1.0);
                Matrix4x4 yMatrix4x4 = new Matrix4x4();
                yMatrix4x4.SetRotations(vecFrom, vecTo);
                resultant.Set(resultant.Multiply(yMatrix4x4));
            }

            return resultant;
        }

        /// <summary>
        /// Null or empty input gives an empty string. Otherwise AutoCAD's repair routine is tried
        /// first, and MySanitizeName takes over when it throws.
        /// </summary>
        static string SanitizeName(string value)
        {
            if (string.IsNullOrEmpty(value))
                return string.Empty;

            try
            {
                return SymbolUtilityServices.RepairSymbolName(value, true);
            }
            catch (Exception)
            {
                // For some reason the DLL call fails to replace all bad chars. Possibly Autodesk.AutoCad.Database.dll is a bit old...?
                return MySanitizeName(value);
            }
        }

        /// <summary>
        /// Replaces every character outside letters, digits, hyphen, parentheses and underscore
        /// with a hyphen; for example "Part #1.a" becomes "Part--1-a".
        /// </summary>
        static string MySanitizeName(string value)
        {
            if (value == null)
                return null;
            // Allowed chars are A-Z,a-z,0-9,-,_ ,(,)
            // Replace others with '-'
            return Regex.Replace(value, "[^A-Za-z0-9\\-\\(\\)_]", "-");
        }
    }
}
