using System.ComponentModel;

namespace Selmevex.Core.CadUtilities.IntegrationSupport
{
    /// <summary>
    /// Which geometry of a part an import reads: its Brep data, its mesh data, or the Brep data
    /// where there is some and the mesh otherwise.
    /// </summary>
    public enum ELoadGeometryType
    {
        [Description("Brep only")]
        BrepOnly,

        [Description("Mesh only")]
        MeshOnly,

        [Description("Brep if available, otherwise mesh")]
        BrepOrMesh
    }
}
