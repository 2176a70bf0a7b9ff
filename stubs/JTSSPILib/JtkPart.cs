// Stand-in for the JT toolkit's part node (JtkPart) with its tessellated shape.
using JTSSPILib;

/// <summary>
/// A part node; its shape is one tri-strip set (null when the part has no mesh).
/// </summary>
public struct JtkPart
{
    internal int handle;

    public JtkTriStripSet GetTriStripSet()
    {
        return JtkStore.Node(handle).Mesh;
    }

    public void SetTriStripSet(JtkTriStripSet mesh)
    {
        JtkStore.Node(handle).Mesh = mesh;
    }
}
