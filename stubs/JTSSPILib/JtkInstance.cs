// Stand-in for the JT toolkit's instance node (JtkInstance).
using JTSSPILib;

/// <summary>
/// A placed use of another node (its original); the placement is the node's transform.
/// </summary>
public struct JtkInstance
{
    internal int handle;

    public unsafe JtkHierarchy* GetOriginal()
    {
        return JtkStore.Pointer(JtkStore.Node(handle).Original);
    }
}
