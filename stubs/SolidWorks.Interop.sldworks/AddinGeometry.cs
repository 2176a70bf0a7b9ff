// Stand-in for the CAD system's body and face enumerators and tessellation (IEnumBodies2,
// EnumFaces2, Body2.EnumFaces, IFace2.GetTessTriangles, IComponent2.EnumBodies2) and face
// coincidence. The stand-in's faces are planar polygons; they are tessellated as a fan over the
// outer loop.
using System;
using System.Collections.Generic;
using System.Linq;

namespace SolidWorks.Interop.sldworks
{
    /// <summary>Walks bodies.</summary>
    public interface IEnumBodies2
    {
        void Next(int celt, out Body2 rgelt, ref int pceltFetched);
        void Reset();
    }

    /// <summary>Walks faces (the class interface).</summary>
    public interface EnumFaces2
    {
        void Next(int celt, out Face2 rgelt, ref int pceltFetched);
        void Reset();
    }

    /// <summary>A body (the class interface).</summary>
    public interface Body2 : IBody2
    {
        EnumFaces2 EnumFaces();
    }

    /// <summary>A face (the class interface).</summary>
    public interface Face2 : IFace2
    {
    }

    public partial interface IFace2
    {
        int GetTessTriangleCount();
        object GetTessTriangles(bool noConversion);
        int IsCoincident(object face, double tolerance);
    }

    public partial interface IComponent2
    {
        IEnumBodies2 EnumBodies2(int bodyType);
    }

    /// <summary>An enumerator over a list, one item per Next.</summary>
    public class SwEnumerator<T>
    {
        private readonly List<T> items;
        private int position;

        public SwEnumerator(IEnumerable<T> items)
        {
            this.items = items.ToList();
        }

        /// <summary>Hands out up to celt items (the stand-in one at most); fetched is how many.</summary>
        protected void NextItem(out T item, ref int fetched)
        {
            if (position < items.Count)
            {
                item = items[position++];
                fetched = 1;
            }
            else
            {
                item = default(T);
                fetched = 0;
            }
        }

        public void Reset()
        {
            position = 0;
        }
    }

    /// <summary>Bodies of the stand-in.</summary>
    public class SwEnumBodies : SwEnumerator<SwBody>, IEnumBodies2
    {
        public SwEnumBodies(IEnumerable<SwBody> bodies)
            : base(bodies)
        {
        }

        public void Next(int celt, out Body2 rgelt, ref int pceltFetched)
        {
            NextItem(out SwBody body, ref pceltFetched);
            rgelt = body;
        }
    }

    /// <summary>Faces of the stand-in.</summary>
    public class SwEnumFaces : SwEnumerator<SwFace>, EnumFaces2
    {
        public SwEnumFaces(IEnumerable<SwFace> faces)
            : base(faces)
        {
        }

        public void Next(int celt, out Face2 rgelt, ref int pceltFetched)
        {
            NextItem(out SwFace face, ref pceltFetched);
            rgelt = face;
        }
    }

    public partial class SwBody : Body2
    {
        public EnumFaces2 EnumFaces() => new SwEnumFaces(Faces);
    }

    public partial class SwFace : Face2
    {
        /// <summary>The outer loop as a fan: one triangle per corner after the first two.</summary>
        public int GetTessTriangleCount() => Math.Max(0, Outer.Count - 2);

        /// <summary>Nine floats per triangle (three corners, x y z).</summary>
        public object GetTessTriangles(bool noConversion)
        {
            var values = new List<float>();
            for (int i = 1; i + 1 < Outer.Count; i++)
            {
                foreach (var p in new[] { Outer[0], Outer[i], Outer[i + 1] })
                {
                    values.Add((float)p[0]);
                    values.Add((float)p[1]);
                    values.Add((float)p[2]);
                }
            }
            return values.ToArray();
        }

        /// <summary>
        /// Whether another face lies on this one: 0 when both have the same corners in the same
        /// turn, 1 when the same corners turn the other way, -1 when they are not coincident.
        /// </summary>
        public int IsCoincident(object face, double tolerance)
        {
            var other = face as SwFace;
            if (other == null || other.Outer.Count != Outer.Count || Outer.Count == 0)
            {
                return -1;
            }
            bool Same(double[] a, double[] b) => Math.Abs(a[0] - b[0]) <= tolerance && Math.Abs(a[1] - b[1]) <= tolerance && Math.Abs(a[2] - b[2]) <= tolerance;
            int start = other.Outer.FindIndex(p => Same(p, Outer[0]));
            if (start < 0)
            {
                return -1;
            }
            int n = Outer.Count;
            if (Enumerable.Range(0, n).All(i => Same(Outer[i], other.Outer[(start + i) % n])))
            {
                return 0;
            }
            if (Enumerable.Range(0, n).All(i => Same(Outer[i], other.Outer[(start - i + n) % n])))
            {
                return 1;
            }
            return -1;
        }
    }

    public partial class SwComponent
    {
        /// <summary>The bodies of the component's part (none for a sub-assembly).</summary>
        public IEnumBodies2 EnumBodies2(int bodyType)
        {
            var part = GetModelDoc2() as SwPartDocument;
            var bodies = part == null ? null : (object[])part.GetBodies2(bodyType, true);
            return new SwEnumBodies(bodies == null ? new SwBody[0] : bodies.Cast<SwBody>());
        }
    }
}
