/*
 * Imports the model space of a DWG drawing into a CAD document, turning supported AutoCAD entities
 * into triangle-strip meshes grouped into one part per layer name. ReadDwgDocument loads the file
 * into an AutoCAD Database and passes it to ImportFromDatabase, which walks model-space records
 * through ProcessObject; block references recurse into their contents with a combined transform.
 * Each entity handler finds or makes a part by layer, builds a PartMesh in meters, and either
 * stores it with a new root-assembly instance or appends its strips to that part's existing mesh.
 * Once the walk ends, ResolveAllPartMeshes attaches the collected meshes to their parts. Length
 * units, the current block reference's layer and color, the counters and the logger all live in
 * fields, so calls on one instance must not overlap.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Kernel;
using Selmevex.Core.Framework.Utility;

using Selmevex.Core.Framework.Primitives.Mesh;
using Selmevex.Core.Framework.Formats;
using Selmevex.Core.Framework.Utility.Math;
using Selmevex.Core.Framework.TranslationLogging;

using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Geometry;

using Microsoft.Extensions.Logging;

using Exception = System.Exception;
using Surface = Autodesk.AutoCAD.DatabaseServices.Surface;
using Vector3d = Selmevex.Core.Framework.Utility.Math.Vector3d;

namespace Selmevex.Core.Component.Cad.Implementation.Formats
{
	/// <summary>
	/// Stateful importer: one instance keeps per-import caches and counters in its fields between
	/// the steps of an import.
	/// </summary>
	[System.Reflection.Obfuscation(Exclude = true)]
	class DwgImport
	{
		public DwgImport()
		{
		}

		/// <summary>
		/// Stores the document and action id in fields for later use by every created part and
		/// instance. The logger writes Information and above to the console and Warning and above
		/// into the document's report for this action, and is disposed when the call returns. Any
		/// exception becomes a failed result carrying the exception message.
		/// </summary>
		public IOutputArgs ReadDwgDocument(string inFileName, ICadDocument inCadDoc, DwgImportOptions importOptions, int inActionId)
		{
			cadDoc = inCadDoc;
			importActionId = inActionId;
			using (logger =
				new TranslationLoggerBuilder().Console(LogLevel.Information).Report(LogLevel.Warning, inCadDoc.GetOrCreateImportExportReport(inActionId)).Build())
			{
				try
				{
					// Per-import caches; clearing them keeps parts and meshes from an earlier call
					// from being reused.
					partMeshes.Clear();
					newParts.Clear();

					RuntimeSystem.Initialize(new DwgHost(), 1033);
					// The database starts empty, without a default drawing, and is filled from the
					// file on the next line.
					using (Database dwgDatabase = new Database(false, true))
					{
						dwgDatabase.ReadDwgFile(inFileName, FileOpenMode.OpenForReadAndWriteNoShare, false, null);
						// Loads every object into memory before the file is released, so later
						// reads do not depend on the open file.
						dwgDatabase.CloseInput(true);
						// Makes this database the working one for API calls that consult the
						// working database instead of taking one as an argument.
						HostApplicationServices.WorkingDatabase = dwgDatabase;
						IOutputArgs retVal = ImportFromDatabase(dwgDatabase, importOptions);
						return retVal;
					}
				}
				catch (Exception e)
				{
					IOutputArgs retVal = new CoreOutputArgs();
					retVal.ErrorMessage = e.Message;
					retVal.Success = false;
					return retVal;
				}
			}
		}

		/// <summary>
		/// Walks every model-space record and sets the outcome from the counters. Example: 5
		/// records with 2 failures gives Success true and the merged errors followed by "3 items
		/// were imported.", logged as an error; 3 records that all fail give "All 3 items in this
		/// file failed to import."; a single failing record gives "All items in this file failed to
		/// import.". Nested block contents add to both counters.
		/// </summary>
		private IOutputArgs ImportFromDatabase(Autodesk.AutoCAD.DatabaseServices.Database database, DwgImportOptions importOptions)
		{
			IOutputArgs retVal = new CoreOutputArgs();
			retVal.Success = true;
			retVal.ErrorMessage = "";
			// Drawing-level units are the starting point; an undefined value falls back to inches
			// while no unit is known yet.
			SetLengthUnits(database.Insunits);
			var transactionManager = database.TransactionManager;
			using (var transaction = transactionManager.StartTransaction())
			{
				// A root assembly must exist before BuildNewPartInstance adds instances to it.
				if (cadDoc.GetProduct().RootAssembly == null)
					cadDoc.GetProduct().CreateRootAssembly();
				var blockTable = (BlockTable)(transactionManager.GetObject(database.BlockTableId, OpenMode.ForRead));
				var modelSpaceRecords = (BlockTableRecord)(transactionManager.GetObject(blockTable[BlockTableRecord.ModelSpace], OpenMode.ForRead));
				var dbObjEnumerator = modelSpaceRecords.GetEnumerator();
				globalRecordCount = 0;
				globalFailCount = 0;
				while (dbObjEnumerator.MoveNext())
				{
					globalRecordCount++;
					// Block references change dwgLengthUnits to their block record's units, so the
					// model-space units are set again before each top-level entity.
					SetLengthUnits(modelSpaceRecords.Units);
					var dbObject = dbObjEnumerator.Current.GetObject(OpenMode.ForRead);
					IOutputArgs itemStatus = ProcessObject(database, transactionManager, dbObject, transaction,
					   new Matrix4x4());
					if (!itemStatus.Success)
					{
						globalFailCount++;
						MergeErrorMessages(ref retVal, itemStatus);
					}
				}
				if (globalRecordCount == 0)
				{
					retVal.Success = false;
					retVal.ErrorMessage = "Database was empty, nothing to import";
				}
				else if (globalRecordCount > globalFailCount)
				{
					// Meshes are attached and the occurrence tree rebuilt only when at least one
					// item succeeded.
					ResolveAllPartMeshes(cadDoc, importOptions);
					cadDoc.GetProduct().RebuildOccurrenceTree();
					retVal.ErrorMessage += (globalRecordCount - globalFailCount) + " items were imported.";
					if (globalFailCount > 0)
					{
						logger.LogError(retVal.ErrorMessage);
					}
				}
				else
				{
					retVal.Success = false;
					retVal.ErrorMessage += "All " + (globalRecordCount > 1 ? globalRecordCount + " " : "") + "items in this file failed to import.";
				}
			}
			return retVal;
		}

		/// <summary>
		/// Entities on layer "0" inside a block reference take the reference's layer color; every
		/// other entity uses its own layer's color. At top level currentBlockReferenceColor is
		/// null, so layer "0" entities use layer "0"'s own color. A per-entity color override is
		/// handled per strip in AddStripToMesh.
		/// </summary>
		private Color4f GetObjectColor(Database database, TransactionManager transactionManager, Entity entity)
		{
			if (entity.Layer == "0" && currentBlockReferenceColor != null)
				return currentBlockReferenceColor;
			else
				return AutoCadColors.GetColor(GetLayer(database, transactionManager, entity.Layer).Color);
		}

		/// <summary>
		/// Dispatches on the runtime type of the object. Meshed types build geometry and report
		/// success even when their handler catches and only logs an exception, and flat circles and
		/// arcs are skipped yet still count as imported. BRep solids, bodies, regions and every
		/// unhandled type return a failure with a message.
		/// </summary>
		private IOutputArgs ProcessObject(Database database, TransactionManager transactionManager, DBObject dbObject, Transaction transaction, Matrix4x4 matrix)
		{
			IOutputArgs retVal = new CoreOutputArgs();
			retVal.Success = true;
			if (dbObject is PolyFaceMesh)
			{
				PolyFaceMesh polyFaceMesh = (PolyFaceMesh)dbObject;
				Color4f color = GetObjectColor(database, transactionManager, polyFaceMesh);
				ProcessPolyFaceMesh(polyFaceMesh, transaction, color, matrix);
			}
			else if (dbObject is Face)
			{
				Face face = (Face)dbObject;
				Color4f color = GetObjectColor(database, transactionManager, face);
				ProcessFace(face, color, matrix);
			}
			else if (dbObject is PolygonMesh)
			{
				PolygonMesh polygonMesh = (PolygonMesh)dbObject;
				Color4f color = GetObjectColor(database, transactionManager, polygonMesh);
				ProcessPolygonMesh(polygonMesh, transaction, color, matrix);
			}
			else if (dbObject is Surface)
			{
				Surface surface = (Surface)dbObject;
				Color4f color = GetObjectColor(database, transactionManager, surface);
				ProcessSurface(surface, color, matrix);
			}
			else if (dbObject is Circle)
			{
				Circle circle = (Circle)dbObject;
				Color4f color = GetObjectColor(database, transactionManager, circle);
				ProcessCircle(circle, color, matrix);
			}
			else if (dbObject is Arc)
			{
				Arc arc = (Arc)dbObject;
				Color4f color = GetObjectColor(database, transactionManager, arc);
				ProcessArc(arc, color, matrix);
			}
			else if (dbObject is Solid3d)
			{
				retVal.Success = false;
				retVal.ErrorMessage = "ACW|ACS currently does not handle BRep-solids";
			}
			else if (dbObject is Body)
			{
				retVal.Success = false;
				retVal.ErrorMessage = "ACW|ACS currently does not handle BRep-bodies";
			}
			else if (dbObject is Region)
			{
				retVal.Success = false;
				retVal.ErrorMessage = "ACW|ACS currently does not handle Regions";
			}
			else if (dbObject is SubDMesh)
			{
				SubDMesh subDmesh = (SubDMesh)dbObject;
				Color4f color = GetObjectColor(database, transactionManager, subDmesh);
				ProcessSubDMesh(subDmesh, color, matrix);
			}
			else if (dbObject is BlockReference)
			{
				// The reference's layer color and name are kept in fields so layer "0" entities
				// inside the block take them as color, part name and instance name.
				BlockReference blockReference = (BlockReference)dbObject;
				Color4f color = AutoCadColors.GetColor(GetLayer(database, transactionManager, blockReference.Layer).Color);
				currentBlockReferenceColor = color;
				currentBlockReferenceLayer = blockReference.Layer;
				BlockTableRecord blockTableRecord = (BlockTableRecord)(blockReference.BlockTableRecord.GetObject(OpenMode.ForRead));
				BlockTableRecordEnumerator blockTableEnumerator =
					blockTableRecord.GetEnumerator();
				// Set before GetTransform, so the insertion origin is scaled with the block
				// record's units.
				SetLengthUnits(blockTableRecord.Units);
				// Combines the reference's transform with the parent matrix, so nested blocks
				// stack their transforms.
				Matrix4x4 transform = GetTransform(blockReference.BlockTransform).Multiply(matrix);
				while (blockTableEnumerator.MoveNext())
				{
					// Children add to the global counters, and a failing child also marks this
					// reference as failed, so the caller counts it again. Example: a reference
					// with two children, one failing, adds 3 to globalRecordCount and 2 to
					// globalFailCount.
					globalRecordCount++;
					DBObject tempObject = blockTableEnumerator.Current.GetObject(OpenMode.ForRead);
					IOutputArgs itemStatus = ProcessObject(database, transactionManager, tempObject, transaction, transform);
					if (itemStatus.Success == false)
					{
						globalFailCount++;
						retVal.Success = false;
						MergeErrorMessages(ref retVal, itemStatus);
					}
				}
				// These fields hold a single level: a nested reference overwrites them and clears
				// them to null when it finishes.
				currentBlockReferenceColor = null;
				currentBlockReferenceLayer = null;
			}
			else
			{
				retVal.Success = false;
				retVal.ErrorMessage = "ACW|ACS does not handle " + dbObject.GetRXClass().GetRuntimeType() + " objects";
			}
			return retVal;
		}

		/// <summary>
		/// Appends each line of the item's message that is not already contained in the combined
		/// message, so a repeated failure of the same type is listed once. Empty pieces from
		/// trailing newlines are always contained, so they are never appended.
		/// </summary>
		private void MergeErrorMessages(ref IOutputArgs status, IOutputArgs itemStatus)
		{
			foreach (string s in itemStatus.ErrorMessage.Split('\n'))
			{
				if (!status.ErrorMessage.Contains(s))
				{
					status.ErrorMessage += s + "\n";
				}
			}
		}

		/// <summary>
		/// Facets an entity into mesh data, wraps it in a temporary SubDMesh and then follows the
		/// same path as ProcessSubDMesh. Exceptions are logged and swallowed, so ProcessObject
		/// still reports the entity as a success.
		/// </summary>
		private void ProcessSolidEntityAsMeshData(Entity solidEntity, Color4f partColor, Matrix4x4 matrix)
		{
			try
			{
				MeshFaceterData meshFaceterData= new MeshFaceterData();
				meshFaceterData.FaceterMeshType = 2;
				meshFaceterData.FaceterDevNormal = 8.0;
				MeshDataCollection meshDataCollection = SubDMesh.GetObjectMesh(solidEntity, meshFaceterData);
				SubDMesh subDMesh = new SubDMesh();
				subDMesh.SetDatabaseDefaults();
				subDMesh.SetSubDMesh(meshDataCollection.VertexArray, meshDataCollection.FaceArray, 1);
				ICadPart part = FindOrMakePart(solidEntity.Layer, partColor);
				// True when the part already holds a mesh; its strips are then appended and no
				// second instance is made, so each part gets one instance.
				bool mixFormat = partMeshes.ContainsKey(part.Id);
				IPartMesh partMesh = BuildMeshFromSubDMesh(subDMesh, matrix);
				AddMeshToPart(part, partMesh, mixFormat);
				if (!mixFormat)
                    BuildNewPartInstance(solidEntity.Layer, cadDoc, part);
				subDMesh.Dispose();
			}
			catch (Exception e)
			{
				logger.LogError(solidEntity + " ProcessSolidEntityAsMeshData exception " + e);
			}

		}

		private void ProcessSubDMesh(SubDMesh subDmesh, Color4f color, Matrix4x4 matrix)
		{
			ICadPart part = FindOrMakePart(subDmesh.Layer, color);
			bool mixFormat = partMeshes.ContainsKey(part.Id);
			IPartMesh partMesh = BuildMeshFromSubDMesh(subDmesh, matrix);
			AddMeshToPart(part, partMesh, mixFormat);
			if (!mixFormat)
				BuildNewPartInstance(subDmesh.Layer, cadDoc, part);
		}

		/// <summary>
		/// Builds one position and one normal per SubD vertex so that faces share vertex indices.
		/// FaceArray is flat: a vertex count followed by that many indices. Example: [3,0,1,2,
		/// 4,2,1,5,6] yields a triangle 0,1,2 and a quad written to the strip as 2,1,6,5. Faces
		/// with other counts are logged and skipped, and the cursor still advances by their count
		/// so parsing stays aligned.
		/// </summary>
		private IPartMesh BuildMeshFromSubDMesh(SubDMesh subDmesh, Matrix4x4 matrix)
		{
			IPartMesh newMesh = new PartMesh();
			int vertexId = 0;
			foreach (Point3d vertex in subDmesh.Vertices)
			{
				Coords3f point = NewCoord3fPosition(matrix, vertex);
				newMesh.PositionList.Add(point);
				newMesh.Vertex2PositionMap.Add(vertexId);
				newMesh.Vertex2NormalMap.Add(vertexId);
				// Placeholder normal, overwritten by the normal of each face using the vertex; a
				// shared vertex ends up with the normal of the last such face.
				newMesh.NormalList.Add(new Coords3f(1f, 0f, 0f));
				vertexId++;
			}

			var faceList = subDmesh.FaceArray.ToArray();
			for(int vertex =0; vertex< faceList.Length;)
			{
				int numVerts = faceList[vertex];
				vertex++;
				if (numVerts == 3 || numVerts == 4)
				{
					TriStrip newStrip = new TriStrip();
					int[] order1234 = { 0, 1, 3, 2 }; // For 4 points, the order is important
					int[] order123 = { 0, 1, 2 };// For 3 points, the order is same and starts at 0
					int[] order = numVerts == 4 ? order1234 : order123;
					for (int j = 0; j < numVerts; j++)
					{
						newStrip.vertexList.Add(faceList[vertex + order[j]]);
					}

					Coords3f normal = GetPlaneNormal(newMesh.PositionList[faceList[vertex + order[0]]], newMesh.PositionList[faceList[vertex + order[1]]], newMesh.PositionList[faceList[vertex + order[2]]]);
					for (int j = 0; j < numVerts; j++)
						newMesh.NormalList[faceList[vertex + j]] = normal;

					AddStripToMesh(subDmesh, newStrip, newMesh);
				}
				else
				{
					logger.LogWarning(vertex + " Unexpected numVerts " + numVerts);
				}
				vertex += numVerts;
			}

			return newMesh;
		}

		/// <summary>
		/// Copies the axes of the block transform's coordinate system into the first three rows and
		/// its origin into the fourth. Only the origin is scaled to meters, because positions are
		/// converted to meters before the transform is applied. Example: origin (10,0,0) in
		/// millimeters gives M41 = 0.01.
		/// </summary>
		private Matrix4x4 GetTransform(Matrix3d matrix3d)
		{
			Matrix4x4 matrix4d = new Matrix4x4();
			matrix4d.M11 = matrix3d.CoordinateSystem3d.Xaxis.X;
			matrix4d.M12 = matrix3d.CoordinateSystem3d.Xaxis.Y;
			matrix4d.M13 = matrix3d.CoordinateSystem3d.Xaxis.Z;
			matrix4d.M21 = matrix3d.CoordinateSystem3d.Yaxis.X;
			matrix4d.M22 = matrix3d.CoordinateSystem3d.Yaxis.Y;
			matrix4d.M23 = matrix3d.CoordinateSystem3d.Yaxis.Z;
			matrix4d.M31 = matrix3d.CoordinateSystem3d.Zaxis.X;
			matrix4d.M32 = matrix3d.CoordinateSystem3d.Zaxis.Y;
			matrix4d.M33 = matrix3d.CoordinateSystem3d.Zaxis.Z;
			double scale = MeasuresAndUnits.ConversionFactor(dwgLengthUnits, ELengthUnit.Meter);
			matrix4d.M41 = matrix3d.CoordinateSystem3d.Origin.X * scale;
			matrix4d.M42 = matrix3d.CoordinateSystem3d.Origin.Y * scale;
			matrix4d.M43 = matrix3d.CoordinateSystem3d.Origin.Z * scale;
			return matrix4d;
		}

		/// <summary>
		/// Maps AutoCAD units to the framework's length units. Undefined keeps the current unit and
		/// sets inches only while none is known yet; any value not listed maps to meters.
		/// </summary>
		private void SetLengthUnits(UnitsValue unitsValue)
		{
			switch (unitsValue)
			{
				case UnitsValue.Undefined:
					if (dwgLengthUnits == ELengthUnit.UnknownUnit)
						dwgLengthUnits = ELengthUnit.Inches;
					break;
				case UnitsValue.Inches:
					dwgLengthUnits = ELengthUnit.Inches;
					break;
				case UnitsValue.Feet:
					dwgLengthUnits = ELengthUnit.Foot;
					break;
				case UnitsValue.Miles:
					dwgLengthUnits = ELengthUnit.Mile;
					break;
				case UnitsValue.Millimeters:
					dwgLengthUnits = ELengthUnit.Millimeter;
					break;
				case UnitsValue.Centimeters:
					dwgLengthUnits = ELengthUnit.Centimeter;
					break;
				case UnitsValue.Meters:
					dwgLengthUnits = ELengthUnit.Meter;
					break;
				case UnitsValue.Kilometers:
					dwgLengthUnits = ELengthUnit.Kilometer;
					break;
				case UnitsValue.MicroInches:
					dwgLengthUnits = ELengthUnit.Microinch;
					break;
				case UnitsValue.Mils:
					dwgLengthUnits = ELengthUnit.Mil;
					break;
				case UnitsValue.Microns:
					dwgLengthUnits = ELengthUnit.Micron;
					break;
				case UnitsValue.Decimeters:
					dwgLengthUnits = ELengthUnit.Decimeters;
					break;
				case UnitsValue.Nanometers:
					dwgLengthUnits = ELengthUnit.NanoMeter;
					break;
				default:
					dwgLengthUnits = ELengthUnit.Meter;
					break;
			}
		}

		private void ProcessFace(Face face, Color4f color, Matrix4x4 transform)
		{
			ICadPart part = FindOrMakePart(face.Layer, color);
			bool mixFormat = partMeshes.ContainsKey(part.Id);
			IPartMesh partMesh = BuildMeshFromFace(face, transform);
			AddMeshToPart(part, partMesh, mixFormat);
			if (!mixFormat)
				BuildNewPartInstance(face.Layer, cadDoc, part);
		}

		/// <summary>
		/// The part is made before meshing, so when BuildMeshFromPolyMesh throws, the part remains
		/// without a mesh and the error is only logged.
		/// </summary>
		private void ProcessPolygonMesh(PolygonMesh polygonMesh, Transaction transaction, Color4f partColor, Matrix4x4 transform)
		{
			ICadPart part = FindOrMakePart(polygonMesh.Layer, partColor);
			bool mixFormat = partMeshes.ContainsKey(part.Id);
			try
			{
				IPartMesh partMesh = BuildMeshFromPolyMesh(polygonMesh, transaction, transform);
				AddMeshToPart(part, partMesh, mixFormat);
				if (!mixFormat)
					BuildNewPartInstance(polygonMesh.Layer, cadDoc, part);
			}
			catch (Exception e)
			{
				logger.LogError(e.ToString());
			}
		}

		/// <summary>
		/// Only circles with a thickness above 1e-6 in magnitude are extruded into a surface and
		/// meshed; flat ones are logged at debug level and skipped. ProcessArc applies the same
		/// rule to arcs.
		/// </summary>
		private void ProcessCircle(Circle circle, Color4f partColor, Matrix4x4 transform)
		{
			if (Math.Abs(circle.Thickness) > 0.000001)
			{
				try
				{
					AddBrepFromThickenedEntity(circle, partColor, transform);
				}
				catch (Exception e)
				{
					logger.LogError("ProcessCircle " + e);
				}
			}
			else
			{
				logger.LogDebug("Skipped non-thickened circle " + circle);
			}
		}

		private void ProcessArc(Arc arc, Color4f partColor, Matrix4x4 transform)
		{
			if (Math.Abs(arc.Thickness) > 0.000001)
			{
				try
				{
					AddBrepFromThickenedEntity(arc, partColor, transform);
				}
				catch (Exception e)
				{
					logger.LogError("ProcessArc " + e);
				}
			}
			else
			{
				logger.LogDebug("Skipped non-thickened arc " + arc);
			}
		}

		private void AddBrepFromThickenedEntity(Entity thickenedEntity, Color4f partColor, Matrix4x4 transform)
		{
			// The created surface takes the entity's properties and is faceted below.
			Surface thickenedSurface = Surface.CreateFrom(thickenedEntity);
			thickenedSurface.SetPropertiesFrom(thickenedEntity);
			logger.LogDebug("Thickened entity " + thickenedEntity.Layer + " type " + thickenedEntity);

			// Exceptions from Surface.CreateFrom or faceting reach the caller's catch, which logs
			// them.
			ProcessSolidEntityAsMeshData(thickenedSurface, partColor, transform);
		}

		private void ProcessSurface(Surface surface, Color4f partColor, Matrix4x4 transform)
		{
			ProcessSolidEntityAsMeshData(surface,partColor, transform);
		}

		/// <summary>
		/// A simple mesh uses its MSize by NSize grid from the start of the vertex list. Smoothed
		/// meshes list the control grid first, so surface vertices begin after MSize*NSize and
		/// follow the surface densities. Example: simple 3 by 4 gives 2 by 3 = 6 quads; cell (1,2)
		/// has v1 = 6 and corners 6, 7, 11, 10.
		/// </summary>
		private IPartMesh BuildMeshFromPolyMesh(PolygonMesh polygonMesh, Transaction transaction, Matrix4x4 transform)
		{
			IPartMesh newMesh = new PartMesh();
			int mSurfaceDensity;
			int nSurfaceDensity;
			int offset;
			if (polygonMesh.PolyMeshType == PolyMeshType.SimpleMesh)
			{
				mSurfaceDensity = polygonMesh.MSize;
				nSurfaceDensity = polygonMesh.NSize;
				offset = 0;
			}
			else
			{
				mSurfaceDensity = polygonMesh.MSurfaceDensity;
				nSurfaceDensity = polygonMesh.NSurfaceDensity;
				offset = polygonMesh.MSize * polygonMesh.NSize;
			}
			var vertices = new List<Coords3f>();
			foreach (ObjectId vertexId in polygonMesh)
			{
				Entity entity = transaction.GetObject(vertexId, OpenMode.ForRead) as Entity;
				if (entity is PolygonMeshVertex meshVertex)
				{
					Coords3f point = NewCoord3fPosition(transform, (float)meshVertex.Position.X,
						(float)meshVertex.Position.Y, (float)meshVertex.Position.Z);
					vertices.Add(point);
				}
				else
				{
					// Any child that is not a mesh vertex aborts the whole mesh;
					// ProcessPolygonMesh catches and logs the exception.
					throw new Exception("Not PolygonMeshVertex");
				}
			}

			int vertex2Position = 0;
			int vertex2Normal = 0;
			int offset2 = 0;
			for (int iSurf = 0; iSurf < (mSurfaceDensity - 1); iSurf++)
			{
				for (int jSurf = 0; jSurf < (nSurfaceDensity - 1); jSurf++)
				{
					// Each quad gets four new vertices and a flat normal from its first three
					// corners, so no positions are shared; offset2 numbers strip indices across
					// the whole mesh.
					TriStrip newStrip = new TriStrip();
					Coords3f[] indices = new Coords3f[4];

					int v1 = iSurf * (nSurfaceDensity) + jSurf + offset;
					indices[0] = vertices[v1];
					indices[1] = vertices[v1 + 1];
					indices[2] = vertices[v1 + nSurfaceDensity + 1];
					indices[3] = vertices[v1 + nSurfaceDensity];
					var normal = GetPlaneNormal(indices[0], indices[1], indices[2]);

					int[] order = { 0, 1, 3, 2 };//For some reason these don't work in 0 1 2 3 order unlike other mesh-types
					for (int j = 0; j < 4; j++)
					{
						newStrip.vertexList.Add(offset2++);
						newMesh.PositionList.Add(indices[order[j]]);
						newMesh.Vertex2PositionMap.Add(vertex2Position++);
						newMesh.NormalList.Add(normal);
						newMesh.Vertex2NormalMap.Add(vertex2Normal++);
					}
					AddStripToMesh(polygonMesh, newStrip, newMesh);
				}
			}
			return newMesh;
		}

		/// <summary>
		/// Groups strips into faces by color. An entity whose color is not ByLayer goes into a face
		/// carrying that color; ByLayer entities go into one face without a color attribute. A new
		/// face is made only when no existing face matches.
		/// </summary>
		private static void AddStripToMesh(Entity acEntity, TriStrip triStrip, IPartMesh newMesh)
		{
			bool hasColorAttribute = false;
			Color4f color = Color4f.DefaultColor;
			if (acEntity.Color.ColorMethod != Autodesk.AutoCAD.Colors.ColorMethod.ByLayer)
			{
				hasColorAttribute = true;
				color = AutoCadColors.GetColor(acEntity.Color);
			}

			bool stripAdded = false;
			foreach (ITriStripFace triStripFace in newMesh.TriStripFaceList)
			{
				if (!triStripFace.HasColorAttribute && hasColorAttribute == false)
				{
					triStripFace.StripData.Add(triStrip);
					stripAdded = true;
				}
				else if (triStripFace.HasColorAttribute && hasColorAttribute && (triStripFace.Color.Equals(color)))
				{
					triStripFace.StripData.Add(triStrip);
					stripAdded = true;
				}
			}

			if (!stripAdded)
			{
				ITriStripFace newTriStripFace = new TriStripFace();
				newTriStripFace.HasColorAttribute = hasColorAttribute;
				newTriStripFace.Color = color;
				newTriStripFace.StripData.Add(triStrip);
				newMesh.AddFace(newTriStripFace);
			}
		}

		/// <summary>
		/// A 3D face whose third and fourth corners coincide is meshed as a triangle, otherwise as
		/// a quad with one flat normal.
		/// </summary>
		private IPartMesh BuildMeshFromFace(Face face, Matrix4x4 transform)
		{
			IPartMesh newMesh = new PartMesh();
			int numPoints = 4;
			if (IsSamePoint(face.GetVertexAt(2), face.GetVertexAt(3)))
			{
				numPoints = 3;
			}
			int vertex2Position = 0;
			for (short i = 0; i < numPoints; i++)
			{
				Coords3f point = NewCoord3fPosition(transform, (float)face.GetVertexAt(i).X,
					(float)face.GetVertexAt(i).Y, (float)face.GetVertexAt(i).Z);
				newMesh.PositionList.Add(point);
				newMesh.Vertex2PositionMap.Add(vertex2Position);
				newMesh.Vertex2NormalMap.Add(vertex2Position);
				newMesh.NormalList.Add(new Coords3f());
				vertex2Position++;
			}

			TriStrip newStrip = new TriStrip();
			// A strip forms each triangle from a vertex and the two before it, so corners a,b,c,d
			// around a quad are listed a,b,d,c to give triangles a,b,d and b,d,c.
			int[] order1234 = { 0, 1, 3, 2 }; // For 4 points, the order is important
			int[] order123 = { 0, 1, 2 };// For 3 points, the order is same and starts at 0
			int[] order = (numPoints == 4) ? order1234 : order123;
			for (int i = 0; i < numPoints; i++)
			{
				newStrip.vertexList.Add(order[i]);
			}

			Coords3f normal = GetPlaneNormal(newMesh.PositionList[order[0]], newMesh.PositionList[order[1]], newMesh.PositionList[order[2]]);
			for (int i = 0; i < numPoints; i++)
				newMesh.NormalList[i] = normal; //assign a single normal

			AddStripToMesh(face, newStrip, newMesh);

			return newMesh;
		}

		/// <summary>
		/// Scales raw coordinates to meters with the current units, then applies the transform,
		/// whose translation GetTransform has already scaled. Example: x = 1 in inches becomes
		/// 0.0254 before the transform. Coordinates are cast to float before scaling.
		/// </summary>
		private Coords3f NewCoord3fPosition(Matrix4x4 transform, float xx, float yy, float zz)
		{
			float scale = (float)MeasuresAndUnits.ConversionFactor(dwgLengthUnits, ELengthUnit.Meter);
			Vector3d point = transform.TransformPosition(new Vector3d(scale * xx, scale * yy, scale * zz));
			return new Coords3f((float)point.X, (float)point.Y, (float)point.Z);
		}

		private Coords3f NewCoord3fPosition(Matrix4x4 transform, Point3d acPt)
		{
			return NewCoord3fPosition(transform, (float)acPt.X, (float)acPt.Y, (float)acPt.Z);
		}

		private static bool IsSamePoint(Point3d p1, Point3d p2)
		{
			// Squared-distance test: points count as the same when they are closer than 1e-5
			// drawing units.
			return ((p2.X - p1.X) * (p2.X - p1.X) + (p2.Y - p1.Y) * (p2.Y - p1.Y) + (p2.Z - p1.Z) * (p2.Z - p1.Z) < 0.0000000001);
		}

		/// <summary>
		/// Looks up a layer record by name in the layer table, opened for read only.
		/// </summary>
		private static LayerTableRecord GetLayer(Database database, TransactionManager transactionManager, string layerName)
		{
			LayerTable layerTable = (LayerTable)(transactionManager.GetObject(database.LayerTableId, OpenMode.ForRead, false));
			var layerObjId = (layerTable[layerName]);
			return (LayerTableRecord)(layerObjId.GetObject(OpenMode.ForRead));
		}

		private void ProcessPolyFaceMesh(PolyFaceMesh polyFaceMesh, Transaction transaction, Color4f color, Matrix4x4 transform)
		{
			ICadPart part = FindOrMakePart(polyFaceMesh.Layer, color);
			bool mixFormat = partMeshes.ContainsKey(part.Id);
			IPartMesh partMesh = BuildMeshFromPolyFaceMesh(polyFaceMesh, transaction, transform);
			AddMeshToPart(part, partMesh, mixFormat);
			if (!mixFormat)
				BuildNewPartInstance(polyFaceMesh.Layer, cadDoc, part);
		}

		/// <summary>
		/// Applies the same layer "0" substitution as FindOrMakePart, so instance names match part
		/// names. The instance gets a default transform because mesh positions are already
		/// transformed.
		/// </summary>
		private void BuildNewPartInstance(string instanceName, ICadDocument cadDoc, ICadPart newPart)
		{
			if (instanceName == "0")
				if (currentBlockReferenceLayer != null)
					instanceName = currentBlockReferenceLayer;

			ICadInstance cadInstance = cadDoc.GetProduct().CreateCadInstance();
			cadInstance.SetTransform(new Matrix4x4());
			cadInstance.Name = cadInstance.PublishedName = instanceName;
			cadInstance.ReferencedEntity = newPart;
			cadInstance.ActionId = importActionId;
			cadDoc.GetProduct().RootAssembly.AddInstance(cadInstance);
		}

		/// <summary>
		/// Visits every part in the product but only those meshed in this import, matched by Id.
		/// With RepairMeshData set, vertices are welded at a tolerance of 1e-6 first. s_IdGenerator
		/// is static, so its numbers keep rising across instances and imports.
		/// </summary>
		private void ResolveAllPartMeshes(ICadDocument cadDoc, DwgImportOptions importOptions)
		{
			foreach (ICadPart part in cadDoc.GetProduct().Parts)
			{
				if (partMeshes.ContainsKey(part.Id))
				{
					IPartMesh partMesh = importOptions.RepairMeshData ? partMeshes[part.Id].WeldVertices(1e-06) : partMeshes[part.Id];
					MeshControls meshControls = new MeshControls();
					meshControls.MeshGeneration = EMeshGeneration.Fine;
					part.SetMesh(meshControls.MakeProcessKey(1e10), (PartMesh)partMesh, meshControls, s_IdGenerator++, true, 0);
					part.BBox.Set(partMesh.GetBBox());
					part.BuildVizSignatures();
				}
			}
		}

		/// <summary>
		/// Appending requires an existing entry and adding requires none, since Dictionary.Add
		/// throws on a duplicate key; callers set the flag from ContainsKey.
		/// </summary>
		private void AddMeshToPart(ICadPart part, IPartMesh mesh, bool appendToExistingPart)
		{
			if (appendToExistingPart)
				partMeshes[part.Id].AppendStrips(mesh);
			else
				partMeshes.Add(part.Id, mesh);
		}

		/// <summary>
		/// Parts created in this import, searched by name; partMeshes maps each part Id to its
		/// accumulated mesh.
		/// </summary>
		private readonly List<ICadPart> newParts = new List<ICadPart>();
		readonly Dictionary<int, IPartMesh> partMeshes = new Dictionary<int, IPartMesh>();

		private static UInt32 s_IdGenerator = 70707;
		/// <summary>
		/// Unit of raw coordinates; UnknownUnit until SetLengthUnits first runs.
		/// </summary>
		private ELengthUnit dwgLengthUnits = ELengthUnit.UnknownUnit;
		/// <summary>
		/// Set only while the contents of a block reference are processed, and null otherwise.
		/// </summary>
		private string currentBlockReferenceLayer;
		private Color4f currentBlockReferenceColor;
		private ICadDocument cadDoc;
		private int importActionId;
		private int globalRecordCount;
		private int globalFailCount;
		private IDisposableLogger logger;

		/// <summary>
		/// Layer "0" entities inside a block are filed under the reference's layer. Only parts
		/// created in this import are searched, so document parts with the same name are not
		/// reused. The color is used only when the part is created; later entities on the same
		/// layer keep its first color.
		/// </summary>
		private ICadPart FindOrMakePart(string layerName, Color4f color)
		{
			if (layerName == "0")
				if (currentBlockReferenceLayer != null)
					layerName = currentBlockReferenceLayer;

			return FindExistingPartWithSameLayerName(layerName) ?? MakePart(layerName, cadDoc, color);
		}

		private ICadPart FindExistingPartWithSameLayerName(string layerName)
		{
			return newParts.FirstOrDefault(part => part.Name == layerName);
		}

		private ICadPart MakePart(string layerName, ICadDocument cadDoc, Color4f partColor)
		{
			ICadPart newPart = cadDoc.GetProduct().CreateCadPart();
			newParts.Add(newPart);
			newPart.Name = newPart.PublishedName = layerName;
			newPart.DefaultColor = partColor;
			newPart.Layer = layerName;
			newPart.ActionId = importActionId;
			return newPart;
		}

		/// <summary>
		/// Children are vertex records and face records, and the vertex records must come first
		/// because faces index the list built so far. Face indices are 1-based, and a negative
		/// value marks an invisible edge, hence Math.Abs. A fourth index of 0 makes a triangle.
		/// Example: face (1,2,-3,4) uses vertices[0], [1], [3], [2] in strip order.
		/// </summary>
		private IPartMesh BuildMeshFromPolyFaceMesh(PolyFaceMesh polyFaceMesh, Transaction transaction, Matrix4x4 transform)
		{
			IPartMesh newMesh = new PartMesh();
			int vertex2Position = 0;
			int vertex2Normal = 0;
			int offset2 = 0;
			var vertices = new List<Coords3f>();
			foreach (ObjectId vertexId in polyFaceMesh)
			{
				Entity entity = transaction.GetObject(vertexId, OpenMode.ForRead) as Entity;
				if (entity is PolyFaceMeshVertex faceMeshVertex)
				{
					Coords3f point = NewCoord3fPosition(transform, (float)faceMeshVertex.Position.X,
						(float)faceMeshVertex.Position.Y, (float)faceMeshVertex.Position.Z);
					vertices.Add(point);
				}
				else if (entity is FaceRecord faceRecord)
				{
					var indices = new List<short>(4);
					for (short i = 0; i < 4; i++)
					{
						indices.Add(Convert.ToInt16(Math.Abs(faceRecord.GetVertexAt(i))));
					}

					int[] order1234 = { 0, 1, 3, 2 }; // For 4 points, the order is important
					int[] order123 = { 0, 1, 2 };
					int numPoints;
					int[] order;
					Coords3f normal;
					if (indices[3] == 0)
					{
						numPoints = 3;
						order = order123;
						normal = GetPlaneNormal(vertices[indices[order[0]] - 1], vertices[indices[order[1]] - 1], vertices[indices[order[2]] - 1]);
					}
					else
					{
						numPoints = 4;
						order = order1234;
						normal = GetQuadNormal(vertices[indices[order[0]] - 1], vertices[indices[order[1]] - 1], vertices[indices[order[2]] - 1], vertices[indices[order[3]] - 1]);
					}

					TriStrip newStrip = new TriStrip();
					for (int j = 0; j < numPoints; j++)
					{
						newStrip.vertexList.Add(offset2++);
						newMesh.PositionList.Add(vertices[indices[order[j]] - 1]);
						newMesh.Vertex2PositionMap.Add(vertex2Position++);
						newMesh.NormalList.Add(normal);
						newMesh.Vertex2NormalMap.Add(vertex2Normal++);
					}

					AddStripToMesh(faceRecord, newStrip, newMesh);
				}
			}
			return newMesh;
		}

		/// <summary>
		/// When the first three points give a zero normal, the normal is taken from p4, p3, p2
		/// instead.
		/// </summary>
		private static Coords3f GetQuadNormal(Coords3f p1, Coords3f p2, Coords3f p3, Coords3f p4)
		{
			Coords3f normal = GetPlaneNormal(p1, p2, p3);
			if (Vector3f.Length(normal) < 1e-10)
				normal = GetPlaneNormal(p4, p3, p2);
			return normal;
		}

		/// <summary>
		/// Unit normal of (p2 - p1) × (p3 - p1); a near-zero cross product is returned
		/// unnormalized. Example: (0,0,0), (1,0,0), (0,1,0) gives (0,0,1).
		/// </summary>
		private static Coords3f GetPlaneNormal(Coords3f p1, Coords3f p2, Coords3f p3)
		{

			var vector1 = Vector3f.Minus(p2, p1);
			var vector2 = Vector3f.Minus(p3, p1);
			var crossProduct = Vector3f.Cross(vector1, vector2);

			var length = Vector3f.Length(crossProduct);
			if (length < 0.0000000001)
				return crossProduct; //return a null vector
			return Vector3f.Scale(crossProduct, 1.0f / length);
		}
	}
}
