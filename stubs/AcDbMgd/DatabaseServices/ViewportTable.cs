// Stand-in for the CAD system's database API: the table of model-space viewports; "*Active" is the
// one a drawing opens with.
namespace Autodesk.AutoCAD.DatabaseServices
{
    public class ViewportTable : SymbolTable
    {
        internal const string ActiveViewportName = "*Active";

        internal ViewportTable()
        {
        }

        internal ObjectId Add(ViewportTableRecord value)
        {
            return AddRecord(value);
        }
    }
}
