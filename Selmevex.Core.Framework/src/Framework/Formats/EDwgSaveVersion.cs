namespace Selmevex.Core.Framework.Formats
{
    /// <summary>
    /// The drawing file version a DWG export saves. The values follow the order of the drawing
    /// API's versions (2000, 2004, 2007, 2010, 2013, 2018), to which the export converts them.
    /// </summary>
    public enum EDwgSaveVersion
    {
        AutoCAD_2000,
        AutoCAD_2004,
        AutoCAD_2007,
        AutoCAD_2010,
        AutoCAD_2013,
        AutoCAD_2018
    }
}
