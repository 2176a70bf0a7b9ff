namespace Selmevex.Core.Component.Cad.Implementation.CadFile.Parts
{
    /// <summary>
    /// Marks the 3D XML export format, so that callers can recognise it among the installed formats.
    /// </summary>
    public interface IDs3dXmlFileFormat
    {
    }
}
