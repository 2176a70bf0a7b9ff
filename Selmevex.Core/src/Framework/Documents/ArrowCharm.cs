/*
 * Describes an arrow from From to To with a reference Normal, builds a flat triangle mesh scaled
 * to the arrow's length, and a transform that puts the mesh tip at To and orients it from From and
 * Normal. To, From and Normal are persisted after the base Name element.
 */
#region

using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using Selmevex.Core.Framework.Primitives;
using Selmevex.Core.Framework.Primitives.Mesh;
using Selmevex.Core.Framework.Utility;
using Selmevex.Core.Framework.Utility.Math;

#endregion

namespace Selmevex.Core.Framework.Documents
{
    public class ArrowCharm : AbstractCharm
    {
        public override string CharmName => "Arrow";

        public Vector3d To { get; set; }

        public Vector3d From { get; set; }

        public Vector3d Normal { get; set; }

        /// <summary>
        /// Exact type match is required, so a subclass instance never equals an ArrowCharm.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null || !GetType().Equals(obj.GetType()))
            {
                return false;
            }

            var o = (ArrowCharm) obj;
            // Compares the vectors by value, so two arrows with equal but separate coordinates
            // are equal.
            return Equals(To, o.To) && Equals(From, o.From) && Equals(Normal, o.Normal);
        }
        
        public override int GetHashCode()
        {
            return (To.GetHashCode() << 2) ^ (From.GetHashCode() << 2) ^ (From.GetHashCode());
        }

        /// <summary>
        /// The distance between From and To. Setting it keeps To fixed and moves From along the
        /// same direction: To (0,0,0), From (0,0,2), Size 5 scales by 2.5 and puts From at (0,0,5).
        /// </summary>
        public double Size
        {
            get => To.Subtract(From).Length(); 
            set
            {
                var currentSize = To.Subtract(From).Length();
                From = To.Add(From.Subtract(To).Scale(value /currentSize));
            }
        }

        /// <summary>
        /// All three vectors start at Vector3d.Zero, so Size reads 0 until To and From differ.
        /// </summary>
        public ArrowCharm()
        {
            From = Normal = To = Vector3d.Zero;
        }

        public ArrowCharm(Vector3d to, Vector3d from, Vector3d normal)
        {
            To = to;
            From = from;
            Normal = normal;
        }

        public override PartMesh CreateMesh()
        {
            // PartMesh.CreateArrow1 assumed a Size of 100.  Adjust it to our desired size instead.
            Primitives.Primitives result = new Primitives.Primitives();
            var len = Size;

            // Vertex 0 at the origin is the tip; all points lie in the x = 0 plane with z from 0
            // to 1, so scaling by Size makes the mesh as long as the arrow.
            double[] ptData = new double[]
            {
                0, 0, 0, // 0
                0, 0.1907435655593872, 0.3814871311187744, // 1
                0, 0.0674380362033844, 0.3814871311187744, // 2
                0, -0.0674380362033844, 0.3814871311187744, // 3
                0, -0.1907435655593872, 0.3814871311187744, // 4
                0, 0.0674380362033844, 1, // 5
                0, -0.0674380362033844, 1, // 6
            };

            List<Vector3d> pts = new List<Vector3d>();
            for (int i = 0; i < ptData.Length; i += 3)
            {
                pts.Add(new Vector3d(ptData[i], ptData[i + 1], ptData[i + 2]));
            }

            foreach (var pt in pts)
            {
                result.AddVertex(new Coords3f(pt.Scale(len)));
            }

            result.AddNormal(new Coords3f(1, 0, 0));
            result.AddNormal(new Coords3f(-1, 0, 0));

            // Each triangle is three value pairs; the second value of each pair is a vertex index,
            // and the first is 0 here and 1 in the next list, matching the two normals added
            // above.
            int[] ptIndices = new int[]
            {
                0, 0, 0, 2, 0, 1,
                0, 0, 0, 3, 0, 2,
                0, 0, 0, 4, 0, 3,
                0, 2, 0, 3, 0, 6,
                0, 2, 0, 6, 0, 5,
            };

            // The same five triangles with the last two vertices swapped, giving the opposite
            // winding for the other face of the flat arrow.
            int[] nIndices = new int[]
            {
                1, 0, 1, 1, 1, 2,
                1, 0, 1, 2, 1, 3,
                1, 0, 1, 3, 1, 4,
                1, 2, 1, 6, 1, 3,
                1, 2, 1, 5, 1, 6,
            };

            var prim = new PrimitiveGroup(PrimitiveType.TRIANGLES, Color4f.Green);
            prim.AddVertexIndexList2(ptIndices.ToList());
            result.AddPrimitiveGroup(prim);

            prim = new PrimitiveGroup(PrimitiveType.TRIANGLES, Color4f.Green);
            prim.AddVertexIndexList2(nIndices.ToList());
            result.AddPrimitiveGroup(prim);

            // Closed outline: tip, one side of the head, up the shaft, across its end, down the
            // other side and back to the tip.
            var prim2 = new PrimitiveGroup(PrimitiveType.LINE_STRIP, Color4f.Black, GroupType.COSMETIC, 54322, 1.0f);
            prim2.AddVertexIndexList2(new List<int> {0, 1, 2, 5, 6, 3, 4, 0});
            result.AddPrimitiveGroup(prim2);

            var mesh = new PartMesh(result);
            mesh.MergeFaceIndices();
            
            return mesh;
        }

        /// <summary>
        /// u points from To toward From, w is the normalized Normal and v their cross product; if u
        /// equals w, w is replaced by a vector orthogonal to u so the cross product is not zero.
        /// Rotation is built from w and v, and the translation puts the mesh origin at To.
        /// </summary>
        public override Matrix4x4 GetTransform()
        {
            Matrix4x4 transform = new Matrix4x4();

            var u = From.Subtract(To);
            u.NormalizeInPlace();
            var w = Normal;
            w.NormalizeInPlace();
            if (u.Equals(w))
            {
                w = u.AnyOrthogonalVector();
            }

            var v = u.Cross(w);
            v.NormalizeInPlace();

            transform.SetRotations(w, v);
            transform.SetTranslate(To);

            return transform;
        }
        
        public override void OnReadXml(XmlReader reader, Version scriptVersion,
            IFingerprintCatalog fingerprintCatalog)
        {
            base.OnReadXml(reader, scriptVersion, fingerprintCatalog);

            if (!reader.IsStartElement("To")) reader.ReadToNextSibling("To");
            To = new Vector3d(reader.ReadElementContentAsString());

            if (!reader.IsStartElement("From")) reader.ReadToNextSibling("From");
            From = new Vector3d(reader.ReadElementContentAsString());

            if (!reader.IsStartElement("Normal")) reader.ReadToNextSibling("Normal");
            Normal = new Vector3d(reader.ReadElementContentAsString());
        }

        public override void OnWriteXml(XmlWriter writer, IFingerprintCatalog fingerprintCatalog)
        {
            base.OnWriteXml(writer, fingerprintCatalog);

            writer.WriteElementString("To", To.ToString());
            writer.WriteElementString("From", From.ToString());
            writer.WriteElementString("Normal", Normal.ToString());
        }
    }
}
