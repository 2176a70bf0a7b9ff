/*
 * Face of a B-rep part that records the Id of the sharable B-rep data it belongs to, and writes
 * its pid, geometric signature and optional color as XML attributes. The base class builds its
 * fingerprint lazily from this face, its part and that B-rep Id.
 */
using System;
using System.Xml;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Fingerprints;
using Selmevex.Core.Framework.Utility.Math;

namespace Selmevex.Core.Framework.Documents
{
    [Serializable]
    public class CadDocBrepFace : CadDocFace, ICadBrepFace
    {
        /// <summary>
        /// Set once by either constructor from the owning B-rep's Id.
        /// </summary>
        public int OwnerSharableBrepId { get; } = -1;
        
        public CadDocBrepFace(ICadPart ownerPart, ICadSharableBrepData inOwnerBrep)
            : base(ownerPart)
        {
            FacePid = -1;
            OwnerSharableBrepId = inOwnerBrep.Id;
        }

        public CadDocBrepFace(ICadPart ownerPart, ICadSharableBrepData inOwnerBrep, int inFacePid, Color4f color)
            : base(ownerPart, inFacePid, color)
        {
            OwnerSharableBrepId = inOwnerBrep.Id;
        }

        protected override void CreateFingerprint()
        {
            fingerprint = new BrepFaceFingerprint(this, ownerPart, OwnerSharableBrepId);
        }

        public override void ReadXml(XmlReader inXmlReader)
        {
            if (inXmlReader.MoveToAttribute("pid"))
            {
                FacePid = inXmlReader.ReadContentAsInt();
            }
            if (inXmlReader.MoveToAttribute("signature"))
            {
                signature.FromString(inXmlReader.ReadContentAsString());
            }
            HasColorAttribute = false;
            if (inXmlReader.MoveToAttribute("color"))
            {
                // The color is kept only when exactly three floats are read; otherwise
                // HasColorAttribute stays false and RealColor falls back to the part's default
                // color.
                float[] c = (float[])inXmlReader.ReadContentAs(typeof(float[]), null);
                if (c.Length == 3)
                {
                    Color = new Color4f(c[0], c[1], c[2]);
                    HasColorAttribute = true;
                }
            }
        }

        public override void WriteXml(XmlWriter inXmlWriter)
        {
            inXmlWriter.WriteStartAttribute("pid");
            inXmlWriter.WriteValue(FacePid);
            inXmlWriter.WriteEndAttribute();
            inXmlWriter.WriteAttributeString("signature", signature.ToString());
            // Color is written only when the flag is set, which lets ReadXml restore the same flag
            // on reload.
            if (HasColorAttribute)
            {
                inXmlWriter.WriteAttributeString("color", Color.ToString());
            }
        }
    }
}
