// Stand-in for the JT toolkit's entity factory (JtkEntityFactory).
using JTSSPILib;

/// <summary>
/// Creates hierarchy nodes in the current session.
/// </summary>
public static class JtkEntityFactory
{
    public static unsafe JtkAssembly* CreateAssembly(string name)
    {
        return (JtkAssembly*)JtkStore.Create(JtkEntity.TypeID.JtkASSEMBLY, name);
    }

    public static unsafe JtkPart* CreatePart(string name)
    {
        return (JtkPart*)JtkStore.Create(JtkEntity.TypeID.JtkPART, name);
    }

    /// <summary>
    /// An instance of the original node, with no transform until one is set.
    /// </summary>
    public static unsafe JtkInstance* CreateInstance(JtkHierarchy* original, string name)
    {
        JtkHierarchy* instance = JtkStore.Create(JtkEntity.TypeID.JtkINSTANCE, name);
        JtkStore.Node(instance->handle).Original = original->handle;
        return (JtkInstance*)instance;
    }
}
