using System;
using Selmevex.Core.Component.Cad.Framework;
using Selmevex.Core.Framework.Utility;
using Selmevex.Core.Framework.Utility.Math;
using Selmevex.Core.Framework.Metadata;

namespace Selmevex.Core.Component.Cad.Parasolid
{
    /// <summary>
    /// Edge-level helpers; colour is supported, material ids are not.
    /// </summary>
    [Serializable]
    public class CPkEdgeLib
    {
        #region CPkEdgeLib Members

        //
        // Function:
        //     Sets the color of an edge.
        // Returns:
        //     None
        //
        //
        public static void SetColor(int inFaceId, float inR, float inG, float inB)
        {
            // The parameter is named inFaceId, but an edge id is expected here.
            PkUtil.SetEntityColor(inFaceId, inR, inG, inB);
        }

        /// <summary>
        /// Does nothing; the id is thrown away.
        /// </summary>
        public static void SetMaterialId(int inFaceId, int inMaterialId)
        {
            // we do not support material ids for edges
            return;

        }

        /// <summary>
        /// Always 0.
        /// </summary>
        public static int GetMaterialId(int inFaceId)
        {
            // we do not support material ids for edges
            return 0;
        }

       
       
        #endregion
    }
}
