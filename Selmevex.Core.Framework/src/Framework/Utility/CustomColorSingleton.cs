using System.Drawing;

namespace Selmevex.Core.Framework.Utility
{
    /// <summary>
    /// The custom colours the user picked in any colour editor of the program, shared by all of
    /// them for the life of the process.
    /// </summary>
    public static class CustomColorSingleton
    {
        private static Color[] customColors = new Color[0];

        /// <summary>
        /// Never null: setting null stores an empty palette.
        /// </summary>
        public static Color[] CustomColors
        {
            get { return customColors; }
            set { customColors = value ?? new Color[0]; }
        }
    }
}
