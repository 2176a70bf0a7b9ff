// Stand-in for the geometry kernel's entity model (the PK_ C interface's parts, bodies, faces,
// edges, assemblies, instances and attributes). Faces are planar polygons with optional holes.
using System.Collections.Generic;

namespace PkKernel
{
    /// <summary>Entity classes the stand-in knows.</summary>
    public enum PkClass
    {
        Null = 0,
        Body,
        Assembly,
        Instance,
        Face,
        Edge
    }

    /// <summary>Body types, as the kernel reports them.</summary>
    public enum PkBodyType
    {
        Empty = 0,
        Minimum,
        Acorn,
        Wire,
        Sheet,
        Solid,
        General
    }

    /// <summary>Anything with a tag, a name, a colour and attributes.</summary>
    internal class PkEntity
    {
        public int Tag;
        public PkClass Class;
        public string Name = string.Empty;
        public float[] Colour;
        public int Identifier;
        public readonly SortedDictionary<string, int> IntAttributes = new SortedDictionary<string, int>();
        public readonly SortedDictionary<string, string> TextAttributes = new SortedDictionary<string, string>();

        /// <summary>Copies name, colour, identifier and attributes onto another entity.</summary>
        public void CopyDataTo(PkEntity other)
        {
            other.Name = Name;
            other.Colour = Colour == null ? null : (float[])Colour.Clone();
            other.Identifier = Identifier;
            foreach (var pair in IntAttributes)
            {
                other.IntAttributes[pair.Key] = pair.Value;
            }

            foreach (var pair in TextAttributes)
            {
                other.TextAttributes[pair.Key] = pair.Value;
            }
        }
    }

    /// <summary>A planar face: an outer loop and inner loops (holes), each a list of points.</summary>
    internal class PkFace : PkEntity
    {
        public PkBody Owner;
        public List<double[]> Outer = new List<double[]>();
        public List<List<double[]>> Inner = new List<List<double[]>>();
    }

    /// <summary>A straight edge between two points.</summary>
    internal class PkEdge : PkEntity
    {
        public PkBody Owner;
        public double[] Start;
        public double[] End;
    }

    /// <summary>A body (part) owning faces and edges.</summary>
    internal class PkBody : PkEntity
    {
        public PkBodyType Type;
        public readonly List<PkFace> Faces = new List<PkFace>();
        public readonly List<PkEdge> Edges = new List<PkEdge>();
        public int NextIdentifier = 1;
    }

    /// <summary>An assembly owning instances.</summary>
    internal class PkAssembly : PkEntity
    {
        public readonly List<PkInstance> Instances = new List<PkInstance>();
    }

    /// <summary>A placed reference from an assembly to a body or an assembly; row-vector 4x4 transform.</summary>
    internal class PkInstance : PkEntity
    {
        public PkAssembly Owner;
        public int Part;
        public double[] Transform = PkGeometry.Identity();
    }
}
