// Stand-in for the CAD system's database API: a surface swept from a thickened curve.
namespace Autodesk.AutoCAD.DatabaseServices
{
    /// <summary>
    /// The surface a thickened circle or arc sweeps along Z.
    /// </summary>
    public class Surface : Entity
    {
        internal Surface(Entity profile)
        {
            Profile = profile;
        }

        internal Entity Profile { get; }

        /// <summary>
        /// The surface that a circle or arc with a thickness sweeps.
        /// </summary>
        public static Surface CreateFrom(Entity fromEntity)
        {
            double thickness = fromEntity is Circle circle ? circle.Thickness
                : fromEntity is Arc arc ? arc.Thickness : 0.0;
            if (thickness == 0.0)
            {
                throw new Runtime.Exception("eInvalidInput");
            }
            var surface = new Surface(fromEntity);
            surface.Layer = fromEntity.Layer;
            surface.Color = fromEntity.Color;
            return surface;
        }
    }
}
