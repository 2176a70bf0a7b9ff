/*
 * Face of a visualisation-only mesh, identified by the tri-strip face pid within its part mesh.
 * Its XML form carries only the pid and the geometric signature, and its fingerprint is built from
 * the face and its owning part without any B-rep id.
 */
using System;
using System.Globalization;
using System.Xml;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Fingerprints;
using Selmevex.Core.Framework.Utility.Math;

namespace Selmevex.Core.Framework.Documents
{
    [Serializable]
    public class CadDocVizFace : CadDocFace, ICadVizFace
    {
        public CadDocVizFace(ICadPart ownerPart, ICadSharableMeshData inOwnerMesh, int inFacePid)
            : base(ownerPart, inFacePid, Color4f.DefaultColor)
        {
        }

        public CadDocVizFace(ICadPart ownerPart, ICadSharableMeshData inOwnerMesh)
            : base(ownerPart)
        {
            FacePid = -1;
        }

        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "Mesh Face {0}", FacePid);
        }

        #region ICadFace Implementation

        public override void ReadXml(XmlReader inXmlReader)
        {
            if (inXmlReader.MoveToAttribute("pid"))
            {
                // Setting FacePid also drops the cached fingerprint, so it is rebuilt for the
                // loaded pid.
                FacePid = inXmlReader.ReadContentAsInt();
            }
            if (inXmlReader.MoveToAttribute("signature"))
            {
                signature.FromString(inXmlReader.ReadContentAsString());
            }
        }

        /// <summary>
        /// Color and HasColorAttribute are not written, so ReadXml does not restore them.
        /// </summary>
        public override void WriteXml(XmlWriter inXmlWriter)
        {
            inXmlWriter.WriteStartAttribute("pid");
            inXmlWriter.WriteValue(FacePid);
            inXmlWriter.WriteEndAttribute();
            inXmlWriter.WriteAttributeString("signature", signature.ToString());
        }

        protected override void CreateFingerprint()
        {
            fingerprint = new VizFaceFingerprint(this, ownerPart);
        }

        #endregion
    }
}
