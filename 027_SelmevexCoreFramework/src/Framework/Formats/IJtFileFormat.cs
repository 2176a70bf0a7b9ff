namespace Selmevex.Core.Framework.Formats
{
    /// <summary>
    /// The JT format, as other formats that read JT files reach it through the factory.
    /// </summary>
    public interface IJtFileFormat : ICadFileFormat
    {
        JtImportOptions GetJtImportOptions();
    }
}
