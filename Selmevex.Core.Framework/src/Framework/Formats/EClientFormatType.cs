namespace Selmevex.Core.Framework.Formats
{
    /// <summary>
    /// The CAD system a read file was written by, where an import treats its files specially.
    /// </summary>
    public enum EClientFormatType
    {
        None,
        NX
    }
}
