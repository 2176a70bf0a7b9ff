namespace Selmevex.Core.Framework.Factory
{
    /// <summary>
    /// Formats the core asks the factory for by role rather than by format id.
    /// </summary>
    public enum EFactoryTypes
    {
        /// <summary>The cached geometry format (.cgx).</summary>
        CGX_FORMAT,

        /// <summary>The recipe file format (.cax).</summary>
        CaxFormat,

        /// <summary>The cached geometry format (.cgx).</summary>
        CgxFileFormat,

        /// <summary>The STEP exchange format.</summary>
        EftFileFormat,

        /// <summary>The recipe file format (.cax), used to save recipes.</summary>
        ICadScriptFormat,

        JtFileFormat,

        Pdf,

        /// <summary>The Parasolid transmit format.</summary>
        XT_FORMAT,

        /// <summary>The project file format (.cpx).</summary>
        XpertCpxFile
    }
}
