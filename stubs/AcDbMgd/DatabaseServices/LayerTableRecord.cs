// Stand-in for the CAD system's database API: a layer and its colour.
using Autodesk.AutoCAD.Colors;

namespace Autodesk.AutoCAD.DatabaseServices
{
    /// <summary>
    /// A layer. A new layer is white (index 7).
    /// </summary>
    public class LayerTableRecord : SymbolTableRecord
    {
        private Color color = Color.FromColorIndex(ColorMethod.ByAci, 7);

        public Color Color
        {
            get => color;
            set
            {
                if (value == null || value.ColorMethod == ColorMethod.ByLayer)
                {
                    throw new Runtime.Exception("eInvalidInput");
                }
                color = value;
            }
        }
    }
}
