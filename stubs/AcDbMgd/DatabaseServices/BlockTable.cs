// Stand-in for the CAD system's database API: the table of block definitions, model space among them.
namespace Autodesk.AutoCAD.DatabaseServices
{
    public class BlockTable : SymbolTable
    {
        internal BlockTable()
        {
        }

        public ObjectId Add(BlockTableRecord value)
        {
            return AddRecord(value);
        }
    }
}
