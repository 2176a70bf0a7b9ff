namespace Selmevex.Core.Framework.Documents
{
    /// <summary>
    /// A file that an action brought into the CAD document without reading its content.
    /// </summary>
    public interface ICadDocFile
    {
        int ActionId { get; }
    }
}
