using System;
using System.Xml;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Utility.Math;

namespace Selmevex.Core.Framework.Utility
{
    /// <summary>
    /// A face of a part, known by its face id (pid) inside the part.
    /// </summary>
    public interface ICadFace : IFingerprintable
    {
        int FacePid { get; }

        ICadPart OwnerPart { get; set; }

        int OwnerPartId { get; }

        CadGeometricSignature GeometricSignature { get; }

        bool HasColorAttribute { get; }

        Color4f Color { get; }

        void WriteXml(XmlWriter xmlWriter);

        /// <summary>
        /// True when both faces belong to the same part and share an edge in its mesh.
        /// </summary>
        bool IsAdjacentTo(ICadFace face);
    }
}
