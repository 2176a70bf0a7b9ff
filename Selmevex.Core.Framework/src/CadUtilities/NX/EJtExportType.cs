namespace Selmevex.Core.CadUtilities.NX
{
    /// <summary>
    /// How a JT export lays out its files: one monolithic file, or a hierarchy of files.
    /// </summary>
    public enum EJtExportType
    {
        Monolithic,
        PerPart,
        FullShatter
    }
}
