using System.Collections.Generic;
using System.Linq;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Primitives.Mesh;
using Selmevex.Core.Framework.Utility.Math;
using Xunit;

namespace Selmevex.Nx.Tests
{
    /// <summary>
    /// The heavy-weight section caps the NX import adds for views with clipping planes.
    /// </summary>
    public class CapToolTests
    {
        [Fact]
        public void CapClosesTheSectionAndIsTrimmedByTheOtherPlanes()
        {
            var tool = new CapTool(false, false);
            PartMesh frame = Frame();
            var cut = new Plane3d(new Vector3d(0, 0, 0.5), new Vector3d(0, 0, 1));

            // A 4 x 4 square with a 2 x 2 hole: the cap covers the ring only.
            Assert.Equal(12.0, Area(tool.MakeCap(frame, null, cut, new List<Plane3d>())), 6);

            // A second plane keeps x >= 2 only: the right half of the ring is left.
            var trim = new Plane3d(new Vector3d(2, 0, 0), new Vector3d(1, 0, 0));
            Assert.Equal(6.0, Area(tool.MakeCap(frame, null, cut, new List<Plane3d> { trim })), 6);

            // A plane that misses the body gives no cap.
            Assert.Empty(tool.MakeCap(frame, null, new Plane3d(new Vector3d(0, 0, 5), new Vector3d(0, 0, 1)), new List<Plane3d>()));
        }

        private static double Area(IEnumerable<Vector3d[]> triangles)
        {
            return triangles.Sum(t => t[1].Subtract(t[0]).Cross(t[2].Subtract(t[0])).Length() / 2);
        }

        /// <summary>
        /// A closed square frame of height 1: outer 0..4, hole 1..3, as a triangle mesh.
        /// </summary>
        private static PartMesh Frame()
        {
            var mesh = new PartMesh();
            var face = new TriStripFace { FacePid = 1 };
            mesh.TriStripFaceList.Add(face);
            double[][] outer = { new[] { 0.0, 0 }, new[] { 4.0, 0 }, new[] { 4.0, 4 }, new[] { 0.0, 4 } };
            double[][] inner = { new[] { 1.0, 1 }, new[] { 3.0, 1 }, new[] { 3.0, 3 }, new[] { 1.0, 3 } };
            for (int i = 0; i < 4; i++)
            {
                double[] a = outer[i], b = outer[(i + 1) % 4], c = inner[i], d = inner[(i + 1) % 4];
                Quad(mesh, face, P(a, 0), P(b, 0), P(b, 1), P(a, 1));
                Quad(mesh, face, P(d, 0), P(c, 0), P(c, 1), P(d, 1));
                Quad(mesh, face, P(a, 0), P(c, 0), P(d, 0), P(b, 0));
                Quad(mesh, face, P(a, 1), P(b, 1), P(d, 1), P(c, 1));
            }

            return mesh;
        }

        private static Coords3f P(double[] xy, double z)
        {
            return new Coords3f((float)xy[0], (float)xy[1], (float)z);
        }

        private static void Quad(PartMesh mesh, TriStripFace face, Coords3f a, Coords3f b, Coords3f c, Coords3f d)
        {
            var strip = new TriStrip();
            foreach (Coords3f corner in new[] { a, b, d, c })
            {
                mesh.PositionList.Add(corner);
                mesh.NormalList.Add(new Coords3f(0, 0, 1));
                mesh.Vertex2PositionMap.Add(mesh.PositionList.Count - 1);
                mesh.Vertex2NormalMap.Add(mesh.NormalList.Count - 1);
                strip.vertexList.Add(mesh.Vertex2PositionMap.Count - 1);
            }

            face.StripData.Add(strip);
        }
    }
}
