// Stand-in for the JT toolkit's tri-strip set shape (JtkTriStripSet).
using System.Collections.Generic;

/// <summary>
/// A part's mesh: vertices (x, y, z per vertex, with a normal for each) and faces of triangle
/// strips over them.
/// </summary>
public class JtkTriStripSet
{
    public List<float> Positions { get; } = new List<float>();

    public List<float> Normals { get; } = new List<float>();

    public List<JtkTriStripFace> Faces { get; } = new List<JtkTriStripFace>();
}

/// <summary>
/// One face of a tri-strip set: its id, its colour (r, g, b, a; null for none) and its strips of
/// vertex indices.
/// </summary>
public class JtkTriStripFace
{
    public int FaceId { get; set; }

    public float[] Color { get; set; }

    public List<int[]> Strips { get; } = new List<int[]>();
}
