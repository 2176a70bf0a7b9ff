/*
 * Face objects that belong to a CAD part. An abstract CadDocFace holds the shared identity, color
 * and fingerprint logic, and two kinds build on it: visual faces from a mesh and brep faces from
 * boundary data. A face's fingerprint is built lazily by the subclass and dropped whenever the pid
 * or the geometric signature changes, so it reflects the current values of both. The displayed
 * color is resolved in order: the view override, then the face's own color when the color
 * attribute is set, else the owning part's default. Each subclass reads and writes its pid and
 * signature as XML attributes, and brep faces also carry an optional three-value color.
 */
using System;
using System.Globalization;

using Selmevex.Core.Component.Cad.Interfaces.Documents;
using Selmevex.Core.Component.Cad.Interfaces.Documents.Primitives;
using Selmevex.Core.Component.Cad.Interfaces.Fingerprints;
using Selmevex.Core.Framework.Interfaces.Utility.Math;
using Selmevex.Core.Framework.Interfaces.Utility;

namespace Selmevex.Core.Component.Cad.Implementation.Documents
{
    [Serializable]
    public abstract class CadDocFace: ICadFace
    {
        #region Constructor
        protected CadDocFace(ICadPart ownerPart, int inFacePid, Color4f color) {
            this.color = color;
            this.ownerPart = ownerPart;
            facePid = inFacePid;
        }

        /// <summary>
        /// Builds a face with no pid (-1) and the default color, for faces that are filled in
        /// later.
        /// </summary>
        protected CadDocFace(ICadPart ownerPart) {
            this.color = Color4f.DefaultColor;
            this.ownerPart = ownerPart;
            facePid = -1;
        }
        #endregion

        #region ICadFace Members

        public ICadPart OwnerPart
        {
            get { return ownerPart; }
            set { ownerPart = value; }
        }

        public int FacePid
        {
            get { return facePid; }
            set {
                facePid = value;
                // The cached fingerprint depends on the pid, so it is dropped here and rebuilt on
                // the next read.
                fingerprint = null;
            }
        }

        public int OwnerPartId
        {
            get { 
                // Returns -1 when the face has no owner, for example after deserialization, since
                // ownerPart is not serialized.
                if (ownerPart != null)
                {
                    return ownerPart.Id;
                }
                return -1; }
        }

        public bool HasColorAttribute { get { return hasColorAttribute; } set { hasColorAttribute = value; } }

        public Color4f Color { 
            get {
                return color; 
            } 
            set {
                color = value; }
        }

        public CadGeometricSignature GeometricSignature {
            get { return signature; }
            // Copies the value into the existing readonly signature object instead of replacing
            // it, then drops the fingerprint.
            set { signature.Set(value); fingerprint = null; }
        }

        public Color4f ActualColor
        {
            get
            {
                // An override color wins over everything else. A face without a color attribute
                // falls back to the owner part's default.
                if (ViewOverrideColor != null) return ViewOverrideColor;
                return hasColorAttribute ? color : ownerPart.DefaultColor;
            }
        }

        public Color4f ViewOverrideColor
        {
            get { return viewOverrideColor; }
            set
            {
                viewOverrideColor = value;
            }
        }

        public bool IsAdjacentTo(ICadFace face)
        {
            // Faces of different parts are not adjacent. Otherwise both faces are looked up by pid
            // in this part's mesh, and the mesh decides.
            if (OwnerPartId != face.OwnerPartId) return false;

            var mesh = ownerPart.GetMesh();

            var face1 = mesh.FindFace(FacePid);
            var face2 = mesh.FindFace(face.FacePid);

            return face1.IsAdjacentTo(face2, mesh);
        }

        public int PrimaryId
        {
            get { return FacePid; }
        }

        public ICoreFingerprint Fingerprint
        {
            get
            {
                // Built on first use, and again after any change to the pid or signature.
                if (fingerprint == null)
                {
                    CreateFingerprint();
                }
                return fingerprint;
            }
        }

        protected readonly CadGeometricSignature signature = new CadGeometricSignature();
        private int facePid = -1;
   
        /// <summary>
        /// Not serialized; recreated on demand after loading.
        /// </summary>
        [NonSerialized] protected FaceFingerprint fingerprint;

        #endregion

        #region Data
        private Color4f color;
        private Color4f viewOverrideColor;
        private bool hasColorAttribute = false;
        /// <summary>
        /// Not serialized, so it is null after deserialization until set again through OwnerPart.
        /// </summary>
        [NonSerialized] protected ICadPart ownerPart;        
        #endregion

        public abstract void ReadXml(System.Xml.XmlReader xmlReader);

        public abstract void WriteXml(System.Xml.XmlWriter xmlWriter);

        /// <summary>
        /// The IPlmIntegratedObject ID for this face as specified
        /// by an external document.
        /// </summary>
        public int? PLMId
        {
            // Always returns null, and any value assigned is discarded.
            get { return null; }
            set { }
        }

        protected abstract void CreateFingerprint();

        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "Face {0}", FacePid);
        }
    }

    [Serializable]
    public class CadDocVizFace : CadDocFace, ICadVizFace
    {
        #region Constructor(s)
        public CadDocVizFace(ICadPart ownerPart, ICadSharableMeshData inOwnerMesh, int inFacePid)
            : base(ownerPart, inFacePid, Color4f.DefaultColor)
        {
        }

        public CadDocVizFace(ICadPart ownerPart, ICadSharableMeshData inOwnerMesh)
            : base(ownerPart)
        {
            FacePid = -1;
        }
        #endregion

        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "Mesh Face {0}", FacePid);
        }

        public override void ReadXml(System.Xml.XmlReader inXmlReader)
        {
            // Both attributes are optional; a missing pid or signature leaves the current value in
            // place.
            if (inXmlReader.MoveToAttribute("pid"))
            {
                FacePid = inXmlReader.ReadContentAsInt();
            }

            if (inXmlReader.MoveToAttribute("signature"))
            {
                signature.FromString(inXmlReader.ReadContentAsString());
            }
        }

        public override void WriteXml(System.Xml.XmlWriter inXmlWriter)
        {
            // The pid goes through WriteValue, so it is formatted as an XML integer. Visual faces
            // do not write a color.
            inXmlWriter.WriteStartAttribute("pid");
            inXmlWriter.WriteValue(FacePid);
            inXmlWriter.WriteEndAttribute();
            inXmlWriter.WriteAttributeString("signature", signature.ToString());
        }

        protected override void CreateFingerprint()
        {
            fingerprint = new VizFaceFingerprint(this, ownerPart);
        }
    }

    [Serializable]
    public class CadDocBrepFace: CadDocFace, ICadBrepFace
    {
        #region Constructor(s)
        public CadDocBrepFace(ICadPart ownerPart, ICadSharableBrepData inOwnerBrep) 
            :base(ownerPart)
        {
            FacePid = -1;
            // Keeps only the brep's id, which is later passed to BrepFaceFingerprint.
            ownerSharableBrepId = inOwnerBrep.Id;
        }

        public CadDocBrepFace(ICadPart ownerPart, ICadSharableBrepData inOwnerBrep, int inFacePid, Color4f color)
            : base(ownerPart, inFacePid, color)
        {
            ownerSharableBrepId = inOwnerBrep.Id;
        }
        #endregion

        #region ICadBrepFace Members
        public int OwnerSharableBrepId
        {
            get { return ownerSharableBrepId; }
        }
        #endregion

        #region Data
        private readonly int ownerSharableBrepId = -1;
        #endregion

        protected override void CreateFingerprint()
        {
            fingerprint = new BrepFaceFingerprint(this, ownerPart, ownerSharableBrepId);
        }

        public override void ReadXml(System.Xml.XmlReader inXmlReader)
        {
            if (inXmlReader.MoveToAttribute("pid"))
            {
                FacePid = inXmlReader.ReadContentAsInt();
            }

            if (inXmlReader.MoveToAttribute("signature"))
            {
                signature.FromString(inXmlReader.ReadContentAsString());
            }
            // Reset first, so a face read without a valid color uses the part's default color.
            HasColorAttribute = false;
            if (inXmlReader.MoveToAttribute("color"))
            {
                var colorArray = inXmlReader.ReadContentAs(typeof(float[]), null) as float[];
                // Only a list of exactly three components counts; anything else leaves the color
                // flag false.
                if (colorArray != null && (colorArray.Length == 3))
                {
                    Color = new Color4f(colorArray[0], colorArray[1], colorArray[2]);
                    HasColorAttribute = true;
                }
            }
        }

        public override void WriteXml(System.Xml.XmlWriter inXmlWriter)
        {
            inXmlWriter.WriteStartAttribute("pid");
            inXmlWriter.WriteValue(FacePid);
            inXmlWriter.WriteEndAttribute();
            inXmlWriter.WriteAttributeString("signature", signature.ToString());
            // The color is written only when it was set explicitly, which matches ReadXml's
            // fallback to the part default.
            if (HasColorAttribute)
            {
                inXmlWriter.WriteAttributeString("color", Color.ToString());
            }
        }
    }
}
