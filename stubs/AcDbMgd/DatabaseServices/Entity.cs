// Stand-in for the CAD system's database API: a drawable object with a layer and a colour.
using Autodesk.AutoCAD.Colors;

namespace Autodesk.AutoCAD.DatabaseServices
{
    /// <summary>
    /// A drawable object. It lies on layer "0" and takes its colour from the layer until told
    /// otherwise.
    /// </summary>
    public abstract class Entity : DBObject
    {
        private Color color = Color.ByLayer;

        public string Layer { get; internal set; } = "0";

        public Color Color
        {
            get => color;
            set => color = value ?? throw new Runtime.Exception("eInvalidInput");
        }

        /// <summary>
        /// Puts the entity on the layer that layerId names.
        /// </summary>
        public void SetLayerId(ObjectId layerId, bool doSubents)
        {
            if (!(layerId.GetObject(OpenMode.ForRead) is LayerTableRecord layer))
            {
                throw new Runtime.Exception("eWrongObjectType");
            }
            Layer = layer.Name;
        }

        /// <summary>
        /// Gives the entity the layer and colour of another entity.
        /// </summary>
        public void SetPropertiesFrom(Entity entity)
        {
            Layer = entity.Layer;
            color = entity.Color;
        }

        /// <summary>
        /// Puts the entity on layer "0" with the by-layer colour, the defaults of a new drawing.
        /// </summary>
        public void SetDatabaseDefaults()
        {
            Layer = "0";
            color = Color.ByLayer;
        }
    }
}
