using System.Globalization;
using Selmevex.Core.Component.Cad.Implementation.Formats;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Formats;
using Selmevex.Core.Framework.Kernel;
using Selmevex.Core.Framework.Primitives.Mesh;
using Selmevex.Core.Framework.Utility;
using Selmevex.Core.Framework.Utility.Math;

internal partial class JtUtil
{
    /// <summary>
    /// The unit scale in force while a node is read (metres per file unit), and the one to go
    /// back to when the node is done.
    /// </summary>
    internal static double unitScale = 1.0;

    internal static double rootUnitScale = 1.0;

    private static uint meshTimeStamp = 1;

    /// <summary>
    /// The key of a PMI entity in ViewInfo's lookups: its type, owning node id and PMI id, e.g.
    /// "256:1/4:7". A plain managed string in place of the native module's string building.
    /// </summary>
    internal static string PmiKey(int pmiType, string componentId, int pmiId)
    {
        return string.Concat(pmiType.ToString(CultureInfo.InvariantCulture), ":", componentId, ":", pmiId.ToString(CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Reads a JT part with its mesh: a new part of the document named after the node, whose mesh
    /// is the node's tri-strip set scaled to metres, each face keeping its id and colour. A part
    /// without a tri-strip set gets no mesh.
    /// </summary>
    internal static unsafe IOutputArgs ImportJtPartWithMesh(JtkPart* jtPart, double currentTransformScaleFactor, JtImportOptions importOptions, ICadKernel* kernel, ICadDocument cadDoc, ICadPart* newPart, int actionId)
    {
        ICadPart part = ImportJtPartEbom(jtPart, currentTransformScaleFactor, importOptions, kernel, cadDoc, newPart, actionId).Success ? *newPart : null;
        JtkTriStripSet strips = jtPart->GetTriStripSet();
        if (part == null || strips == null)
        {
            return CoreOutputArgs.Succeed();
        }
        if (strips.Positions.Count != strips.Normals.Count || strips.Positions.Count % 3 != 0)
        {
            return CoreOutputArgs.Fail("The mesh of JT part '" + ((JtkHierarchy*)jtPart)->GetName() + "' has " + strips.Positions.Count + " position and " + strips.Normals.Count + " normal values.");
        }
        var mesh = new PartMesh();
        for (int i = 0; i < strips.Positions.Count; i += 3)
        {
            mesh.PositionList.Add(new Coords3f((float)(strips.Positions[i] * currentTransformScaleFactor), (float)(strips.Positions[i + 1] * currentTransformScaleFactor), (float)(strips.Positions[i + 2] * currentTransformScaleFactor)));
            mesh.NormalList.Add(new Coords3f(strips.Normals[i], strips.Normals[i + 1], strips.Normals[i + 2]));
            mesh.Vertex2PositionMap.Add(i / 3);
            mesh.Vertex2NormalMap.Add(i / 3);
        }
        foreach (JtkTriStripFace jtFace in strips.Faces)
        {
            var face = new TriStripFace { FacePid = jtFace.FaceId };
            if (jtFace.Color != null && jtFace.Color.Length == 4)
            {
                face.Color = new Color4f(jtFace.Color[0], jtFace.Color[1], jtFace.Color[2], jtFace.Color[3]);
                face.HasColorAttribute = true;
            }
            foreach (int[] jtStrip in jtFace.Strips)
            {
                var strip = new TriStrip();
                strip.vertexList.AddRange(jtStrip);
                face.StripData.Add(strip);
            }
            mesh.TriStripFaceList.Add(face);
        }
        if (importOptions.DifferentiateMeshFacesByFeature)
        {
            DivideMeshIntoFaces(mesh);
        }
        var meshControls = new MeshControls();
        part.SetMesh(meshControls.MakeProcessKey(1e10), mesh, meshControls, meshTimeStamp++, false, 0);
        return CoreOutputArgs.Succeed();
    }

    /// <summary>
    /// Reads a JT part as a bill-of-materials entry only: a new part of the document named after
    /// the node, without geometry.
    /// </summary>
    internal static unsafe IOutputArgs ImportJtPartEbom(JtkPart* jtPart, double currentTransformScaleFactor, JtImportOptions importOptions, ICadKernel* kernel, ICadDocument cadDoc, ICadPart* newPart, int actionId)
    {
        ICadPart part = cadDoc.GetProduct().CreateCadPart();
        string name = ((JtkHierarchy*)jtPart)->GetName();
        part.Name = name;
        part.PublishedName = name;
        part.ActionId = actionId;
        *newPart = part;
        return CoreOutputArgs.Succeed();
    }
}
