using System.Xml;
using Selmevex.Core.Framework.Documents;

namespace Selmevex.Core.Framework.Utility.Math
{
    /// <summary>
    /// A face of a part's display mesh, filled from the mesh's tri-strip face of the same pid;
    /// unlike a plain face, its signature and colour can be set.
    /// </summary>
    public interface ICadVizFace : ICadFace
    {
        CadGeometricSignature GeometricSignature { get; set; }

        Color4f Color { get; set; }

        bool HasColorAttribute { get; set; }

        void ReadXml(XmlReader xmlReader);
    }
}
