using System;
using Selmevex.Core.Component.Cad.Framework;
using Selmevex.Core.Framework.Utility;
using Selmevex.Core.Framework.Utility.Math;
using Selmevex.Core.Framework.Metadata;

namespace Selmevex.Core.Component.Cad.Parasolid
{
    /// <summary>
    /// Face-level helpers; colour is supported, material ids are not.
    /// </summary>
    [Serializable]
    public partial class CPkFaceLib
    {
        #region CPkFaceLib Members

        //
        // Function:
        //     Sets the color of a face.
        // Returns:
        //     None
        //
        //
        public static void SetColor(int inFaceId, float inR, float inG, float inB)
        {
            PkUtil.SetEntityColor(inFaceId, inR, inG, inB);
        }

        /// <summary>
        /// Does nothing; the id is thrown away.
        /// </summary>
        public static void SetMaterialId(int inFaceId, int inMaterialId)
        {
            // we do not support material ids for faces
            return;

        }

        /// <summary>
        /// Always 0, matching the part-level GetMaterialIdOnFace.
        /// </summary>
        public static int GetMaterialId(int inFaceId)
        {
            // we do not support material ids for faces
            return 0;
        }
        #endregion
    }
}
