// Stand-in for the CAD system's database API: the length unit of a drawing or block.
namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum UnitsValue
    {
        Undefined,
        Inches,
        Feet,
        Miles,
        Millimeters,
        Centimeters,
        Meters,
        Kilometers,
        MicroInches,
        Microns,
        Decimeters,
        Nanometers,
        Mils
    }
}
