using System;
using System.IO;
using Selmevex.Core.Framework.Primitives.Mesh;
using Selmevex.Core.Framework.Utility.Math;

namespace Selmevex.Tests
{
    /// <summary>
    /// Tessellation as an import leaves it on a part, and a file for an export to write.
    /// </summary>
    internal static class TestMesh
    {
        /// <summary>
        /// A 10 mm square in the XY plane: one strip of four vertices, two triangles, in one face
        /// of the given colour (null: a face without a colour of its own).
        /// </summary>
        public static PartMesh Square(Color4f faceColor)
        {
            var mesh = new PartMesh();
            mesh.PositionList.Add(new Coords3f(0f, 0f, 0f));
            mesh.PositionList.Add(new Coords3f(0.01f, 0f, 0f));
            mesh.PositionList.Add(new Coords3f(0f, 0.01f, 0f));
            mesh.PositionList.Add(new Coords3f(0.01f, 0.01f, 0f));
            mesh.NormalList.Add(new Coords3f(0f, 0f, 1f));
            var face = faceColor == null ? new TriStripFace() : new TriStripFace(faceColor);
            face.FacePid = 1;
            var strip = new TriStrip();
            for (int i = 0; i < 4; i++)
            {
                mesh.Vertex2PositionMap.Add(i);
                mesh.Vertex2NormalMap.Add(0);
                strip.vertexList.Add(i);
            }
            face.StripData.Add(strip);
            mesh.TriStripFaceList.Add(face);
            return mesh;
        }

        /// <summary>
        /// A new file name with the extension in the temp folder.
        /// </summary>
        public static string TempFile(string extension)
        {
            return Path.Combine(Path.GetTempPath(), "test-" + Guid.NewGuid().ToString("N") + extension);
        }
    }
}
