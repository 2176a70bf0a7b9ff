// Stand-in for the JT toolkit's hierarchy node (JtkHierarchy), the base of assemblies, parts and
// instances. Like the toolkit's, nodes are handed out as pointers that stay valid for the session.
using System.Collections.Generic;
using JTSSPILib;

/// <summary>
/// A node of the JT hierarchy: name, persistent id, optional transform and string properties.
/// </summary>
public struct JtkHierarchy
{
    internal int handle;

    public JtkEntity.TypeID GetTypeID()
    {
        return JtkStore.Node(handle).Type;
    }

    public string GetName()
    {
        return JtkStore.Node(handle).Name;
    }

    public void SetName(string name)
    {
        JtkStore.Node(handle).Name = name ?? "";
    }

    /// <summary>
    /// The node's id, unique within its file and kept when the file is written and read back.
    /// </summary>
    public int GetId()
    {
        return JtkStore.Node(handle).Id;
    }

    /// <summary>
    /// The id of the root node of the file this node was read from or written to; 0 before that.
    /// </summary>
    public int GetRootId()
    {
        return JtkStore.Node(handle).RootId;
    }

    /// <summary>
    /// The node's 4x4 transform, row-major with the translation in the last row; null for none.
    /// </summary>
    public double[] GetTransform()
    {
        double[] transform = JtkStore.Node(handle).Transform;
        return transform == null ? null : (double[])transform.Clone();
    }

    public void SetTransform(double[] transform)
    {
        JtkStore.Node(handle).Transform = transform == null ? null : (double[])transform.Clone();
    }

    public void AddProperty(string key, string value)
    {
        JtkStore.Node(handle).Properties.Add(new KeyValuePair<string, string>(key, value ?? ""));
    }

    public IList<KeyValuePair<string, string>> GetProperties()
    {
        return JtkStore.Node(handle).Properties.AsReadOnly();
    }
}
