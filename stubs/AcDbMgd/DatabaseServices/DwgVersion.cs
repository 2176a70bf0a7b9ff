// Stand-in for the CAD system's database API: the file version a drawing is saved as.
namespace Autodesk.AutoCAD.DatabaseServices
{
    /// <summary>
    /// File versions, oldest first (2000, 2004, 2007, 2010, 2013 and 2018 releases).
    /// </summary>
    public enum DwgVersion
    {
        AC1015,
        AC1800,
        AC1021,
        AC1024,
        AC1027,
        AC1032
    }
}
