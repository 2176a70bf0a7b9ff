using System;
using System.IO;
using System.Text;
using System.Xml;
using Selmevex.Core.Framework.Documents;

namespace Selmevex.Core.Framework.Utility
{
    /// <summary>
    /// XML text writer that carries a progress tracker, so a document writing itself through it
    /// can report how far it has got.
    /// </summary>
    public class XmlTextWriterWithProgress : XmlTextWriter
    {
        public XmlTextWriterWithProgress(Stream stream, Encoding encoding, ProgressTracker progressTracker)
            : base(stream, encoding)
        {
            ProgressTracker = progressTracker ?? new ProgressTracker();
        }

        public ProgressTracker ProgressTracker { get; }
    }
}
