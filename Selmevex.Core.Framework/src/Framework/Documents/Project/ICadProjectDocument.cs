using System.Xml.Serialization;
using Selmevex.Core.Framework.Documents.Script;

namespace Selmevex.Core.Framework.Documents.Project
{
    /// <summary>
    /// A legacy project file, read as XML and then linked to the CAD document and recipe that
    /// were loaded with it.
    /// </summary>
    public interface ICadProjectDocument : IDocument, IXmlSerializable
    {
        void PostSerialize(ICadDocument cadDocument, ICadScriptDocument scriptDocument);
    }
}
