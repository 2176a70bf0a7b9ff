// Stand-in for the CAD system's database API: the table of layers.
namespace Autodesk.AutoCAD.DatabaseServices
{
    public class LayerTable : SymbolTable
    {
        internal LayerTable()
        {
        }

        public ObjectId Add(LayerTableRecord value)
        {
            return AddRecord(value);
        }
    }
}
