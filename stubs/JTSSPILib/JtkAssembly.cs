// Stand-in for the JT toolkit's assembly node (JtkAssembly).
using JTSSPILib;

/// <summary>
/// An assembly node: an ordered list of child nodes (instances, parts or assemblies).
/// </summary>
public struct JtkAssembly
{
    internal int handle;

    public unsafe void AddChild(JtkHierarchy* child)
    {
        JtkStore.Node(handle).Children.Add(child->handle);
    }

    public int NumChildren()
    {
        return JtkStore.Node(handle).Children.Count;
    }

    public unsafe JtkHierarchy* GetChild(int index)
    {
        return JtkStore.Pointer(JtkStore.Node(handle).Children[index]);
    }
}
