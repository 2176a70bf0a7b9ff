using Selmevex.Core.Framework.Documents;

namespace Selmevex.Core.Framework.Utility
{
    /// <summary>
    /// Base of the documents that formats read and write as a whole file.
    /// </summary>
    public abstract class CoreDocument : IDocument
    {
    }
}
