/*
 * Helpers for a JT import that link PMI annotations to imported geometry and document entities and
 * convert JT data into document values. ImportJtPart chooses between two import routes.
 * SetupFaceAssociationsPast and SetupNodeAssociations read the association tables held as static
 * fields on JtPmi, so those tables must be filled before either is called; until then they only
 * log and return. The remaining methods map JT type codes, test line primitives for a two-segment
 * cross, search occurrences by id, and do small vector computations for annotation placement.
 */
using Selmevex.Core.Component.Cad.Implementation.Formats;
using Microsoft.Extensions.Logging;
using JTSSPILib;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;

internal partial class JtUtil
{
    /// <summary>
    /// Dispatches on importOptions.LoadUsingEbom: when it is set the part goes through
    /// ImportJtPartEbom, otherwise through ImportJtPartWithMesh, with every argument passed through
    /// unchanged.
    /// </summary>
    internal static unsafe Selmevex.Core.Framework.Utility.IOutputArgs ImportJtPart(JtkPart* jtPart, double currentTransformScaleFactor, Selmevex.Core.Framework.Formats.JtImportOptions importOptions, Selmevex.Core.Framework.Kernel.ICadKernel* kernel, Selmevex.Core.Framework.Documents.ICadDocument cadDoc, Selmevex.Core.Framework.Documents.ICadPart* newPart, int actionId)
    {
        if (importOptions.LoadUsingEbom)
        {
            return ImportJtPartEbom(jtPart, currentTransformScaleFactor, importOptions, kernel, cadDoc, newPart, actionId);
        }

        return ImportJtPartWithMesh(jtPart, currentTransformScaleFactor, importOptions, kernel, cadDoc, newPart, actionId);
    }

    /// <summary>
    /// Resolves the part's JT id to its root id, then walks the nested table rootId → owner id →
    /// association list. Any missing level logs a warning and returns without changes. Faces are
    /// handled before edges, and every kernel entity whose JT id is not -1 is handed to
    /// AddMatchingAssociations together with the target part's id and entity type.
    /// </summary>
    internal static unsafe void SetupFaceAssociationsPast(JtkPart* jtPart, Selmevex.Core.Framework.Kernel.IKernelPart inFromKernelPart, Selmevex.Core.Framework.Documents.ICadPart inToCadPart)
    {
        using (LogScope sc = new LogScope(Selmevex.Core.Component.Cad.Implementation.Formats.JtOpen.logger, "SetupFaceAssociationsPast"))
        {
            var ownerIdToGdtAssociationsList = Selmevex.Core.Component.Cad.Implementation.Formats.JtPmi.ownerIdToGdtCADIdToAssociationList;
            var jtPmiToCoreEntityId = Selmevex.Core.Component.Cad.Implementation.Formats.JtPmi.jtEntityId2CoreEntityId;
            if (ownerIdToGdtAssociationsList != null)
            {
                // The part's own id is the owner key in both the association table and the entity
                // cache below.
                var topOwnerId = Selmevex.Core.Component.Cad.Implementation.Formats.JtOpen.GetJtkId((JtkHierarchy*)jtPart);
                var rootId = Selmevex.Core.Component.Cad.Implementation.Formats.JtOpen.GetRootIdFromEntityIdString(topOwnerId);
                if(string.IsNullOrEmpty(rootId))
                {
                    Selmevex.Core.Component.Cad.Implementation.Formats.JtOpen.logger.Log(Microsoft.Extensions.Logging.LogLevel.Warning, "Couldn't find rootId" );
                    return;
                }

                Dictionary<string, List<Selmevex.Core.Component.Cad.Implementation.Formats.GdtAssociationId>> gdtAssociationsForRootId = null;
                if (!ownerIdToGdtAssociationsList.TryGetValue(rootId, out gdtAssociationsForRootId))
                {
                    Selmevex.Core.Component.Cad.Implementation.Formats.JtOpen.logger.Log(Microsoft.Extensions.Logging.LogLevel.Warning, $"ownerIdToGdtCADIdToAssociationList does not contain rootId {rootId}");
                    return;
                }

                List<Selmevex.Core.Component.Cad.Implementation.Formats.GdtAssociationId> gdtAssociationsList = null;
                if (!gdtAssociationsForRootId.TryGetValue(topOwnerId, out gdtAssociationsList))
                {
                    Selmevex.Core.Component.Cad.Implementation.Formats.JtOpen.logger.Log(Microsoft.Extensions.Logging.LogLevel.Warning, $"no list of part associations");
                    return;
                }

                // The per-owner cache is created on first use and stored in the shared
                // jtEntityId2CoreEntityId map, so later calls for the same owner reuse it.
                Dictionary<int, Selmevex.Core.Framework.Documents.CoreEntityId> jtEntityIdToCoreEntityCache = null;
                if (!jtPmiToCoreEntityId.TryGetValue(topOwnerId, out jtEntityIdToCoreEntityCache))
                {
                    jtEntityIdToCoreEntityCache = new Dictionary<int, Selmevex.Core.Framework.Documents.CoreEntityId>();
                    jtPmiToCoreEntityId.Add(topOwnerId, jtEntityIdToCoreEntityCache);
                }

                foreach (var pid in inFromKernelPart.GetFacePids())
                {
                    var kernelId = GetJtEntityId(inFromKernelPart, pid);
                    // GetJtEntityId returning -1 means the kernel entity carries no usable JT id,
                    // so it cannot match any association.
                    if (kernelId != -1)
                    {
                        AddMatchingAssociations(kernelId, inToCadPart.Id, Selmevex.Core.Framework.Utility.EntityType.CadFace, gdtAssociationsList, jtEntityIdToCoreEntityCache);
                    }
                }

                foreach (var pid in inFromKernelPart.GetEdgePids())
                {
                    var kernelId = GetJtEntityId(inFromKernelPart, pid);
                    if (kernelId != -1)
                    {
                        AddMatchingAssociations(kernelId, inToCadPart.Id, Selmevex.Core.Framework.Utility.EntityType.CadEdge, gdtAssociationsList, jtEntityIdToCoreEntityCache);
                    }
                }
            }
            else
            {
                Selmevex.Core.Component.Cad.Implementation.Formats.JtOpen.logger.Log(Microsoft.Extensions.Logging.LogLevel.Information, $"No AssociationsLists yet");
            }
        }
    }

    /// <summary>
    /// Adds document entity ids to GD&amp;T annotations for a hierarchy node. If the node's own id
    /// has an association list, only its supplemental geometry entries are resolved and the method
    /// returns. Otherwise every list under the same root is scanned, skipping keys that contain
    /// "(", and both supplemental geometry and GD&amp;T entries are resolved.
    /// </summary>
    internal static unsafe void SetupNodeAssociations(JtkHierarchy* jtNode)
    {
        var ownerIdToGdtAssociationsList = Selmevex.Core.Component.Cad.Implementation.Formats.JtPmi.ownerIdToGdtCADIdToAssociationList;
        var idToSuppGeomMap = Selmevex.Core.Component.Cad.Implementation.Formats.JtPmi.supplementalGeometry;
        var idToGdtMap = Selmevex.Core.Component.Cad.Implementation.Formats.JtPmi.pmiIdToCadDocGdtMap;
        if (ownerIdToGdtAssociationsList != null)
        {
            var nodeId = Selmevex.Core.Component.Cad.Implementation.Formats.JtOpen.GetJtkId(jtNode);

            var rootId = Selmevex.Core.Component.Cad.Implementation.Formats.JtOpen.GetRootIdFromEntityIdString(nodeId);
            if (string.IsNullOrEmpty(rootId))
            {
                Selmevex.Core.Component.Cad.Implementation.Formats.JtOpen.logger.Log(Microsoft.Extensions.Logging.LogLevel.Warning, "Couldn't find rootId");
                return;
            }

            Dictionary<string, List<Selmevex.Core.Component.Cad.Implementation.Formats.GdtAssociationId>> nodeIdToAssociationList = null;
            if (string.IsNullOrEmpty(rootId))
            {
                var nodeOffsetMessage = $"Couldn't find rootId for nodeId:{nodeId}";
                Selmevex.Core.Component.Cad.Implementation.Formats.JtOpen.logger.Log(Microsoft.Extensions.Logging.LogLevel.Warning, nodeOffsetMessage);
                return;
            }
            else if (!ownerIdToGdtAssociationsList.TryGetValue(rootId, out nodeIdToAssociationList))
            {
                var offsetMessage = $"no nodeIdToAssociationList for node: {nodeId}";
                Selmevex.Core.Component.Cad.Implementation.Formats.JtOpen.logger.Log(Microsoft.Extensions.Logging.LogLevel.Warning, offsetMessage);
                return;
            }

            List<Selmevex.Core.Component.Cad.Implementation.Formats.GdtAssociationId> entityAssociations = null;
            if (nodeIdToAssociationList.TryGetValue(nodeId, out entityAssociations))
            {
                foreach (var eAssoc in entityAssociations)
                {
                    if (eAssoc.entityType == Selmevex.Core.Framework.Utility.EntityType.SupplementalGeometry)
                    {
                        var gdtOccurrence = eAssoc.gdtAnnotation;
                        Selmevex.Core.Framework.Documents.ICadSupplementalGeometry suppGeom = null;
                        // Associations whose id has no entry in the supplemental geometry map are
                        // skipped without a message.
                        if (idToSuppGeomMap.TryGetValue(eAssoc.id, out suppGeom))
                        {
                            var cadDocEntityId = Selmevex.Core.Framework.Documents.CoreEntityIdFactory.CreateCoreEntityId(suppGeom);
                            gdtOccurrence.AddGdtAssociation(cadDocEntityId);
                        }
                    }
                }

                return;
            }

            // Fallback when the node has no list of its own: every owner key under the root is
            // visited in dictionary order.
            foreach (var kvp in nodeIdToAssociationList)
            {
                var key = kvp.Key;

                const string offset = "(";
                // Keys holding "(" are the offset-style ids that ParseEntityId splits apart; they
                // are left out of this pass.
                if (key.Contains(offset))
                {
                    continue;
                }

                var aList = kvp.Value;
                foreach (var eAssoc in aList)
                {
                    var aType = eAssoc.entityType;
                    if (aType == Selmevex.Core.Framework.Utility.EntityType.SupplementalGeometry)
                    {
                        var gdtAnnos = eAssoc.gdtAnnotation;
                        Selmevex.Core.Framework.Documents.ICadSupplementalGeometry suppGeom = null;
                        if (idToSuppGeomMap.TryGetValue(eAssoc.id, out suppGeom))
                        {
                            var cadDocEntityId = Selmevex.Core.Framework.Documents.CoreEntityIdFactory.CreateCoreEntityId(suppGeom);
                            gdtAnnos.AddGdtAssociation(cadDocEntityId);
                        }
                    }
                    else if (aType == Selmevex.Core.Framework.Utility.EntityType.Gdt)
                    {
                        var gdtAnnos = eAssoc.gdtAnnotation;
                        Selmevex.Core.Framework.Documents.ICadGdtAnnotation gdtAnno = null;
                        // The GD&T target is looked up in pmiIdToCadDocGdtMap; a missing id is
                        // skipped just like missing supplemental geometry.
                        if (idToGdtMap.TryGetValue(eAssoc.id, out gdtAnno))
                        {
                            var cadDocEntityId = Selmevex.Core.Framework.Documents.CoreEntityIdFactory.CreateCoreEntityId(gdtAnno);
                            gdtAnnos.AddGdtAssociation(cadDocEntityId);
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Records one color per breadcrumb path; a later call for the same path overwrites the earlier
    /// color. A null occurrence or a null color leaves the dictionary unchanged.
    /// </summary>
    internal static void AddOverrideColor(Dictionary<Selmevex.Core.Framework.Documents.CadDocBreadCrumbPath, Selmevex.Core.Framework.Utility.Math.Color4f> breadCrumbToOverrideColor, Selmevex.Core.Framework.Documents.ICadPartOccurrence partOccurrence, Selmevex.Core.Framework.Utility.Math.Color4f overrideColor)
    {
        if (partOccurrence != null && overrideColor != null)
        {
            breadCrumbToOverrideColor[partOccurrence.BreadCrumbPath] = overrideColor;
        }
    }

    /// <summary>
    /// Builds the translation logger from the JTDebugFileName environment variable. Any value other
    /// than "noDebugFile" is used as the path of a Debug-level file sink; with "noDebugFile" the
    /// builder gets no file sink.
    /// </summary>
    internal static Selmevex.Core.Framework.TranslationLogging.TranslationLogger CreateTranslationLogger()
    {
        var builder = new Selmevex.Core.Framework.TranslationLogging.TranslationLoggerBuilder();
        var envVar = System.Environment.GetEnvironmentVariable("JTDebugFileName");
        if (!envVar.Equals("noDebugFile"))
        {
            builder = builder.File(Microsoft.Extensions.Logging.LogLevel.Debug, envVar, false);
        }

        return builder.Build();
    }

    /// <summary>
    /// Resets the shared unitScale field to rootUnitScale so that a scale changed while handling a
    /// subtree does not carry over to later entities.
    /// </summary>
    internal static void RestoreSharedValue()
    {
        unitScale = rootUnitScale;
    }

    /// <summary>
    /// Writes a fixed "JtkBREP" marker at the caller's level to the shared JtOpen logger.
    /// </summary>
    internal static void LogJtkBrep(Microsoft.Extensions.Logging.LogLevel level)
    {
        Selmevex.Core.Component.Cad.Implementation.Formats.JtOpen.logger.Log(level, "JtkBREP");
    }

    /// <summary>
    /// Writes a fixed "JtkSHAPE" marker at the caller's level to the shared JtOpen logger.
    /// </summary>
    internal static void LogJtkShape(Microsoft.Extensions.Logging.LogLevel level)
    {
        Selmevex.Core.Component.Cad.Implementation.Formats.JtOpen.logger.Log(level, "JtkSHAPE");
    }

    /// <summary>
    /// Maps a raw PMI type code to a GdtType. Only the nine codes listed are recognised; any other
    /// value, including zero and negatives, gives GdtType.Unknown.
    /// </summary>
    internal static Selmevex.Core.Framework.Documents.GdtType PmiTypeToGdtType(int pmiType)
    {
        switch (pmiType)
        {
            case 132:
                return Selmevex.Core.Framework.Documents.GdtType.CircularRunOut;
            case 65:
                return Selmevex.Core.Framework.Documents.GdtType.TotalRunOut;
            case 68:
                return Selmevex.Core.Framework.Documents.GdtType.DatumReference;
            case 129:
                return Selmevex.Core.Framework.Documents.GdtType.Profile;
            case 130:
                return Selmevex.Core.Framework.Documents.GdtType.Yhalc;
            case 136:
                return Selmevex.Core.Framework.Documents.GdtType.Yhalh;
            case 256:
                return Selmevex.Core.Framework.Documents.GdtType.Dimension;
            case 579:
                return Selmevex.Core.Framework.Documents.GdtType.Xhalh;
            case 582:
                return Selmevex.Core.Framework.Documents.GdtType.Xhalc;
            default:
                return Selmevex.Core.Framework.Documents.GdtType.Unknown;
        }
    }

    /// <summary>
    /// The return is marshalled as a one-byte boolean for native callers. True only for the two
    /// Xhal kinds, Xhalc and Xhalh.
    /// </summary>
    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    internal static bool IsXhalGdtType(Selmevex.Core.Framework.Documents.GdtType gdtType)
    {
        return gdtType == Selmevex.Core.Framework.Documents.GdtType.Xhalc || gdtType == Selmevex.Core.Framework.Documents.GdtType.Xhalh;
    }

    /// <summary>
    /// Four JT geometry type ids return their mapping directly. In the default branch the POINT id
    /// gives Circle and every other id gives Sphere, so unrecognised ids never yield the enum's
    /// default value.
    /// </summary>
    internal static Selmevex.Core.Framework.Documents.SupplementalGeometryType JtkTypeToSupplementalGeometryType(JtkEntity.TypeID jtkTypeId)
    {
        Selmevex.Core.Framework.Documents.SupplementalGeometryType result = default;
        switch (jtkTypeId)
        {
            case JtkEntity.TypeID.JTK_GEOMETRY_TYPE_GEOM_ELLIPSE:
                return Selmevex.Core.Framework.Documents.SupplementalGeometryType.Point;
            case JtkEntity.TypeID.JTK_GEOMETRY_TYPE_GEOM_HYPERBOLA:
                return Selmevex.Core.Framework.Documents.SupplementalGeometryType.Plane;
            case JtkEntity.TypeID.JTK_GEOMETRY_TYPE_GEOM_LINE:
                return Selmevex.Core.Framework.Documents.SupplementalGeometryType.Line;
            case JtkEntity.TypeID.JTK_GEOMETRY_TYPE_GEOM_PARABOLA:
                return Selmevex.Core.Framework.Documents.SupplementalGeometryType.Cylinder;
            default:
                result = Selmevex.Core.Framework.Documents.SupplementalGeometryType.Sphere;
                if (jtkTypeId == JtkEntity.TypeID.JTK_GEOMETRY_TYPE_GEOM_POINT)
                {
                    result = Selmevex.Core.Framework.Documents.SupplementalGeometryType.Circle;
                }

                break;
        }

        return result;
    }

    /// <summary>
    /// Widens single-precision mesh coordinates to a double vector component by component.
    /// </summary>
    internal static Selmevex.Core.Framework.Utility.Math.Vector3d ToVector3d(Selmevex.Core.Framework.Primitives.Mesh.Coords3f p)
    {
        return new Selmevex.Core.Framework.Utility.Math.Vector3d(p.x, p.y, p.z);
    }

    /// <summary>
    /// Looks only at the first primitive group. It walks the group's index lists to keep the last
    /// one, then takes that list's final index and returns its vertex. When there are no groups the
    /// method returns null.
    /// </summary>
    internal static Selmevex.Core.Framework.Utility.Math.Vector3d GetLastVertexOfFirstGroup(Selmevex.Core.Framework.Primitives.IPrimitives primitives)
    {
        using (System.Collections.Generic.IEnumerator<Selmevex.Core.Framework.Primitives.IPrimitiveGroup> enumerator = primitives.PrimitiveGroups.GetEnumerator())
        {
            if (enumerator.MoveNext())
            {
                Selmevex.Core.Framework.Primitives.IPrimitiveGroup current = enumerator.Current;
                Selmevex.Core.Framework.Utility.Math.Vector3d result = default;
                IList<int> list = null;
                using (System.Collections.Generic.IEnumerator<IList<int>> enumerator2 = current.VertexIndexData.GetEnumerator())
                {
                    while (enumerator2.MoveNext())
                    {
                        list = enumerator2.Current;
                    }
                }

                int num = list[list.Count - 1];
                Selmevex.Core.Framework.Primitives.Mesh.Coords3f coords3f = primitives.GetVertex(num).ToCoords3f();
                result = ToVector3d(coords3f);
                return result;
            }
        }

        return null;
    }

    /// <summary>
    /// Tests whether the last primitive group ends in two line segments that form a symmetric
    /// cross. The segments must have nonzero, equal lengths (within 1E-05), be nearly
    /// perpendicular, and share a midpoint. On success the midpoint is written into centerPtOfX.
    /// The last index of the final list is written to lastVertexIndex even when the method then
    /// returns false.
    /// </summary>
    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    internal static unsafe bool TryGetCrossCenter(Selmevex.Core.Framework.Primitives.IPrimitives primitives, Selmevex.Core.Framework.Utility.Math.Vector3d centerPtOfX, int* lastVertexIndex)
    {
        if (primitives.PrimitiveGroupCount == 0)
        {
            return false;
        }

        Selmevex.Core.Framework.Primitives.IPrimitiveGroup primitiveGroup = null;
        // Enumerating to the end leaves primitiveGroup holding the last group; only that group is
        // tested.
        using (System.Collections.Generic.IEnumerator<Selmevex.Core.Framework.Primitives.IPrimitiveGroup> enumerator = primitives.PrimitiveGroups.GetEnumerator())
        {
            while (enumerator.MoveNext())
            {
                primitiveGroup = enumerator.Current;
            }
        }

        if (primitiveGroup != null && primitiveGroup.GroupPrimitiveType != Selmevex.Core.Framework.Primitives.PrimitiveType.LineSegment)
        {
            return false;
        }

        int num3 = 0;
        int num = 0;
        // After the loop, num is the index count of the final list and num3 is that of the list
        // before it, so both must be 2 for two segments.
        using (System.Collections.Generic.IEnumerator<IList<int>> enumerator2 = primitiveGroup.VertexIndexData.GetEnumerator())
        {
            while (enumerator2.MoveNext())
            {
                var current = enumerator2.Current;
                num3 = num;
                num = current.Count;
                *lastVertexIndex = current[num - 1];
            }
        }

        // The four vertices are read as lastVertexIndex-3 through lastVertexIndex, so the two
        // segments must use consecutive vertex indices. The check >= 3 keeps the first read index
        // at 0 or above.
        if (num == 2 && num3 == 2 && *lastVertexIndex >= 3)
        {
            var p = ToVector3d(primitives.GetVertex(*lastVertexIndex - 3).ToCoords3f());
            var p2 = ToVector3d(primitives.GetVertex(*lastVertexIndex - 2).ToCoords3f());
            var p3 = ToVector3d(primitives.GetVertex(*lastVertexIndex - 1).ToCoords3f());
            var p4 = ToVector3d(primitives.GetVertex(*lastVertexIndex).ToCoords3f());
            // The vectors are built from each segment's two endpoints, so their lengths are the
            // segment lengths.
            var position = new Selmevex.Core.Framework.Utility.Math.Vector3d(p, p2);
            var position2 = new Selmevex.Core.Framework.Utility.Math.Vector3d(p3, p4);
            if (position.Length() < 1E-05 || position2.Length() < 1E-05)
            {
                return false;
            }

            if (System.Math.Abs(position.Length() - position2.Length()) > 1E-05)
            {
                return false;
            }

            // The normalised dot product is the cosine of the angle between the segments.
            // Requiring its absolute value to stay at or below 1.74E-2 keeps the segments close to
            // perpendicular.
            if (System.Math.Abs(position.Dot(position2) / (position2.Length() * position.Length())) > 1.74E-2)
            {
                return false;
            }

            // Example: p=(-1,0,0), p2=(1,0,0), p3=(0,-1,0), p4=(0,1,0). Both lengths are 2, the
            // dot product is 0, and both midpoints are (0,0,0), so the center is the origin and
            // the method returns true.
            var p5 = p.MidPoint(p2);
            var p6 = p3.MidPoint(p4);
            var dirOfY = new Selmevex.Core.Framework.Utility.Math.Vector3d(p5, p6);
            if (dirOfY.Length() > 1E-05)
            {
                return false;
            }

            centerPtOfX.Set(p5);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Returns the integer JT id in an entity id string, or -1 when none can be parsed. A string
    /// holding "(" yields the text between its last space and its first ")": "node (offset 42)"
    /// gives 42. If the last space is at index 0 or there is no space, the text is empty and the
    /// result is -1. A string without "(" is parsed whole, so "17" gives 17 and "abc" gives -1.
    /// </summary>
    internal static int ParseEntityId(string entityIdString)
    {
        string text;
        if (entityIdString.Contains("("))
        {
            var num = entityIdString.LastIndexOf(" ");
            var num2 = entityIdString.IndexOf(")");
            text = num < 1 ? "" : entityIdString.Substring(num + 1, num2 - num - 1);
        }
        else
        {
            text = entityIdString;
        }

        return !int.TryParse(text, out var result) ? -1 : result;
    }

    /// <summary>
    /// Collects every GD&amp;T occurrence, across all occurrences of the component, whose
    /// annotation Id equals gdtAnnotation.Id. The result is an empty list, never null, when nothing
    /// matches.
    /// </summary>
    internal static List<Selmevex.Core.Framework.Documents.ICadGdtOccurrence> FindGdtOccurrences(Selmevex.Core.Framework.Documents.ICadDagComponent cadDagComponent, Selmevex.Core.Framework.Documents.ICadGdtAnnotation gdtAnnotation)
    {
        var list = new List<Selmevex.Core.Framework.Documents.ICadGdtOccurrence>();
        using (System.Collections.Generic.IEnumerator<Selmevex.Core.Framework.Documents.ICadComponentOccurrence> enumerator = cadDagComponent.Occurrences.GetEnumerator())
        {
            while (enumerator.MoveNext())
            {
                using (System.Collections.Generic.IEnumerator<Selmevex.Core.Framework.Documents.ICadGdtOccurrence> enumerator2 = enumerator.Current.GdtNodes.GetEnumerator())
                {
                    while (enumerator2.MoveNext())
                    {
                        var current = enumerator2.Current;
                        if (current.Gdt.Id == gdtAnnotation.Id)
                        {
                            list.Add(current);
                        }
                    }
                }
            }
        }

        return list;
    }

    /// <summary>
    /// Same search as FindGdtOccurrences, but over SupplementalGeometryNodes and matching on the
    /// supplemental geometry Id.
    /// </summary>
    internal static List<Selmevex.Core.Framework.Documents.ICadSupplementalGeometryOccurrence> FindSupplementalGeometryOccurrences(Selmevex.Core.Framework.Documents.ICadDagComponent cadDagComponent, Selmevex.Core.Framework.Documents.ICadSupplementalGeometry suppGeom)
    {
        var list = new List<Selmevex.Core.Framework.Documents.ICadSupplementalGeometryOccurrence>();
        using (System.Collections.Generic.IEnumerator<Selmevex.Core.Framework.Documents.ICadComponentOccurrence> enumerator = cadDagComponent.Occurrences.GetEnumerator())
        {
            while (enumerator.MoveNext())
            {
                using (System.Collections.Generic.IEnumerator<Selmevex.Core.Framework.Documents.ICadSupplementalGeometryOccurrence> enumerator2 = enumerator.Current.SupplementalGeometryNodes.GetEnumerator())
                {
                    while (enumerator2.MoveNext())
                    {
                        var current = enumerator2.Current;
                        if (current.SupplementalGeometry.Id == suppGeom.Id)
                        {
                            list.Add(current);
                        }
                    }
                }
            }
        }

        return list;
    }

    /// <summary>
    /// Calculate the angle between two vectors, between [0, 180] degrees, using Math.Acos().
    /// If either vector has 0 length, we return 0.
    /// </summary>
    internal static float AngleBetweenInDegrees(Selmevex.Core.Framework.Utility.Math.Vector3d a, Selmevex.Core.Framework.Utility.Math.Vector3d b)
    {
        float result = default;
        // The dot product is computed up front but only used once both lengths pass the 1E-06 zero
        // test.
        var num = a.Dot(b);
        var num2 = a.Length();
        if (num2 < 1E-06)
        {
            result = 0f;
        }
        else
        {
            var num3 = b.Length();
            if (num3 < 1E-06)
            {
                result = 0f;
            }
            else
            {
                // Rounding can push the cosine slightly past ±1, which would make Math.Acos return
                // NaN; clamping prevents that.
                var num4 = num / (num3 * num2);
                if (num4 > 1.0)
                {
                    num4 = 1.0;
                }
                else if (num4 < -1.0)
                {
                    num4 = -1.0;
                }

                // Atan(1)*4 is pi, so the factor converts radians to degrees. Example: a=(1,0,0),
                // b=(0,1,0) gives cosine 0, Acos pi/2, and 90 degrees.
                result = (float)((double)(float)(180.0 / (System.Math.Atan(1.0) * 4.0)) * (double)(float)System.Math.Acos(num4));
            }
        }

        return result;
    }

    /// <summary>
    /// Normalises lineDir, takes the offset of point from linePt, and moves from linePt along the
    /// unit direction by the dot product of the two. Example: linePt at the origin, lineDir
    /// (2,0,0), point (3,4,0): unit (1,0,0), dot 3, result (3,0,0).
    /// </summary>
    internal static Selmevex.Core.Framework.Utility.Math.Vector3d ProjectPointOntoLine(Selmevex.Core.Framework.Utility.Math.Vector3d linePt, Selmevex.Core.Framework.Utility.Math.Vector3d lineDir, Selmevex.Core.Framework.Utility.Math.Vector3d point)
    {
        var p = lineDir.Normalize();
        var p2 = point.Subtract(linePt);
        return linePt.ScaleAndAdd(p, p.Dot(p2));
    }

    /// <summary>
    /// Builds a two-element breadcrumb path whose first id is always -999 and whose second is
    /// instanceId, so paths made here differ only by instance id.
    /// </summary>
    internal static Selmevex.Core.Framework.Documents.CadDocBreadCrumbPath CreateBreadCrumbPath(int instanceId)
    {
        var cadDocBreadCrumbPath = new Selmevex.Core.Framework.Documents.CadDocBreadCrumbPath();
        cadDocBreadCrumbPath.AddId(-999);
        cadDocBreadCrumbPath.AddId(instanceId);
        return cadDocBreadCrumbPath;
    }
}
