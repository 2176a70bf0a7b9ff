// Stand-in for the CAD system's database API: what kind of support file is looked for.
namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum FindFileHint
    {
        CompiledShapeFile,
        TrueTypeFontFile,
        FontMapFile,
        PatternFile,
        ArxApplication,
        XRefDrawing
    }
}
