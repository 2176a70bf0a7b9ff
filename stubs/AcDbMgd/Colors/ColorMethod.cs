// Stand-in for the CAD system's database API: how an entity's or layer's colour is given.
namespace Autodesk.AutoCAD.Colors
{
    /// <summary>
    /// How a colour is given: from the layer, as a palette index, or as a true colour.
    /// </summary>
    public enum ColorMethod
    {
        ByLayer,
        ByColor,
        ByAci
    }
}
