// Stand-in for the CAD system's database API: a subdivision mesh, and the faceter that turns
// thickened curves and their surfaces into mesh data.
using System;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    /// <summary>
    /// A mesh of vertices and faces packed as a vertex count followed by that many vertex indices.
    /// </summary>
    public class SubDMesh : Entity
    {
        private const double DefaultDevNormal = 15.0;

        public Point3dCollection Vertices { get; private set; } = new Point3dCollection();

        public Int32Collection FaceArray { get; private set; } = new Int32Collection();

        internal int SmoothLevel { get; private set; }

        /// <summary>
        /// Sets the mesh; every face must have at least three vertices, all of them in range.
        /// </summary>
        public void SetSubDMesh(Point3dCollection vertexArray, Int32Collection indexArray, int smoothLevel)
        {
            for (int i = 0; i < indexArray.Count; i += indexArray[i] + 1)
            {
                int count = indexArray[i];
                if (count < 3 || i + count >= indexArray.Count)
                {
                    throw new Runtime.Exception("eInvalidInput");
                }
                for (int j = 1; j <= count; j++)
                {
                    if (indexArray[i + j] < 0 || indexArray[i + j] >= vertexArray.Count)
                    {
                        throw new Runtime.Exception("eInvalidInput");
                    }
                }
            }
            var vertices = new Point3dCollection();
            vertices.AddRange(vertexArray);
            var faces = new Int32Collection();
            faces.AddRange(indexArray);
            Vertices = vertices;
            FaceArray = faces;
            SmoothLevel = smoothLevel;
        }

        /// <summary>
        /// Facets the wall that a thickened circle or arc, or the surface made from one, sweeps
        /// along Z. Other objects cannot be faceted here.
        /// </summary>
        public static MeshDataCollection GetObjectMesh(Entity entity, MeshFaceterData faceterData)
        {
            Entity profile = entity is Surface surface ? surface.Profile : entity;
            if (profile is Circle circle && circle.Thickness != 0.0)
            {
                return FacetWall(circle.Center, circle.Radius, 0.0, 2.0 * Math.PI, true, circle.Thickness, faceterData);
            }
            if (profile is Arc arc && arc.Thickness != 0.0)
            {
                double sweep = arc.EndAngle - arc.StartAngle;
                if (sweep <= 0.0)
                {
                    sweep += 2.0 * Math.PI;
                }
                return FacetWall(arc.Center, arc.Radius, arc.StartAngle, sweep, false, arc.Thickness, faceterData);
            }
            throw new Runtime.Exception("eNotApplicable");
        }

        private static MeshDataCollection FacetWall(Point3d center, double radius, double startAngle, double sweep,
            bool closed, double thickness, MeshFaceterData faceterData)
        {
            double devNormal = faceterData.FaceterDevNormal > 0.0 ? faceterData.FaceterDevNormal : DefaultDevNormal;
            int segments = Math.Max(1, (int)Math.Ceiling(sweep * 180.0 / Math.PI / devNormal));
            int columns = closed ? segments : segments + 1;
            var vertices = new Point3dCollection();
            for (int k = 0; k < columns; k++)
            {
                double angle = startAngle + sweep * k / segments;
                double x = center.X + radius * Math.Cos(angle);
                double y = center.Y + radius * Math.Sin(angle);
                vertices.Add(new Point3d(x, y, center.Z));
                vertices.Add(new Point3d(x, y, center.Z + thickness));
            }
            var faces = new Int32Collection();
            for (int k = 0; k < segments; k++)
            {
                int bottom0 = 2 * k;
                int bottom1 = 2 * ((k + 1) % columns);
                if (faceterData.FaceterMeshType == 0)
                {
                    faces.AddRange(new[] { 4, bottom0, bottom1, bottom1 + 1, bottom0 + 1 });
                }
                else
                {
                    faces.AddRange(new[] { 3, bottom0, bottom1, bottom1 + 1 });
                    faces.AddRange(new[] { 3, bottom0, bottom1 + 1, bottom0 + 1 });
                }
            }
            return new MeshDataCollection(vertices, faces);
        }
    }
}
