/*
 * Base for faces of a CAD part: keeps the face's pid, its colors and a geometric signature, and
 * lazily builds a fingerprint through the subclass's CreateFingerprint. Changing the pid or the
 * signature drops the cached fingerprint, so the next Fingerprint read rebuilds it from current
 * values. The displayed color resolves in three steps: the view override, then the face's own
 * color when it has one, then the owning part's default. The owning part and the fingerprint are
 * not serialised, so after deserialisation OwnerPart must be set again before color fallback,
 * adjacency or fingerprinting can use it.
 */
using System;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Fingerprints;
using Selmevex.Core.Framework.Primitives.Mesh;
using Selmevex.Core.Framework.Utility;
using Selmevex.Core.Framework.Utility.Math;
using System.Xml;
using System.Globalization;

namespace Selmevex.Core.Framework.Documents
{
    [Serializable]
    public abstract class CadDocFace : ICadFace, IFingerprintable
    {
        private Color4f color;
        private Color4f viewOverrideColor;

        [NonSerialized] 
        protected FaceFingerprint fingerprint;

        /// <summary>
        /// -1 marks a face with no pid yet.
        /// </summary>
        private int facePid = -1;
        private bool hasColorAttribute;
        [NonSerialized] 
        protected ICadPart ownerPart;

        protected CadDocFace(ICadPart ownerPart, int inFacePid, Color4f color)
        {
            this.color = color;
            this.ownerPart = ownerPart;
            facePid = inFacePid;
        }

        protected CadDocFace(ICadPart ownerPart)
        {
            color = Color4f.DefaultColor;
            this.ownerPart = ownerPart;
            facePid = -1;
        }

        public ICadPart OwnerPart
        {
            get { return ownerPart; }
            set { ownerPart = value; }
        }

        public int FacePid
        {
            get { return facePid; }
            set
            {
                facePid = value;
                // Release the fingerprint so that it will be regenerated on next use.
                fingerprint = null;
            }
        }

        public int OwnerPartId
        {
            // -1 when the face has no owning part, e.g. after deserialisation.
            get { return ownerPart != null ? ownerPart.Id : -1; }
        }

        public bool HasColorAttribute
        {
            get { return hasColorAttribute; }
            set { hasColorAttribute = value; }
        }

        public Color4f Color
        {
            get { return color; }
            set { color = value; }
        }
        
        /// <summary>
        /// Readonly instance: the GeometricSignature setter and ReadXml change its contents in
        /// place rather than replacing it.
        /// </summary>
        protected readonly CadGeometricSignature signature = new CadGeometricSignature();

        public abstract void ReadXml(XmlReader xmlReader);

        public abstract void WriteXml(XmlWriter xmlWriter);

        public CadGeometricSignature GeometricSignature
        {
            get { return signature; }
            set
            {
                signature.Set(value);
                fingerprint = null;
            }
        }

        public Color4f RealColor
        {
            get
            {
                if (hasColorAttribute)
                {
                    return color;
                }
                // Reached when no explicit color was loaded; needs ownerPart to be set.
                return ownerPart.DefaultColor;
            }
        }

        /// <summary>
        /// Returns the face override color if set, otherwise the real color
        /// </summary>
        public Color4f ShownColor
        {
            get
            {
                if (ViewOverrideColor != null)
                {
                    return ViewOverrideColor;
                }
                return RealColor;
            }
        }

        public Color4f ViewOverrideColor
        {
            get { return viewOverrideColor; }

            set { viewOverrideColor = value; }
        }

        public bool IsAdjacentTo(ICadFace face)
        {
            // Faces of different parts are never adjacent; this check also keeps the other face's
            // pid from being looked up in the wrong part's mesh.
            if (OwnerPartId != face.OwnerPartId)
            {
                return false;
            }
            // Both faces are located by pid in the same part mesh, and the mesh decides adjacency.
            PartMesh mesh = ownerPart.GetMesh();
            TriStripFace meshFace = mesh.FindFace(FacePid);
            TriStripFace otherMeshFace = mesh.FindFace(face.FacePid);
            return meshFace.IsAdjacentTo(otherMeshFace, mesh);
        }

        public int PrimaryId { get { return FacePid; } }

        public ICoreFingerprint Fingerprint
        {
            get
            {
                // Built on first read and cached until FacePid or GeometricSignature changes.
                if (fingerprint == null)
                {
                    CreateFingerprint();
                }

                return fingerprint;
            }
        }

        protected abstract void CreateFingerprint();

        /// <summary>
        /// Faces carry no PLM id: reads give null and writes are ignored.
        /// </summary>
        public int? PLMId { get { return null; } set { } }

        public override string ToString()
        {
            // Invariant culture keeps the text the same on every locale.
            return string.Format(CultureInfo.InvariantCulture, "Face {0}", FacePid);
        }
    }
}
