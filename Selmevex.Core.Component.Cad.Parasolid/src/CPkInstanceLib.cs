/*
 * Repoints an assembly instance at a different referenced part through one kernel call.
 */
using System;
using Selmevex.Core.Component.Cad.Framework;
using Selmevex.Core.Framework.Utility.Math;
using Selmevex.Core.Framework.Utility;

namespace Selmevex.Core.Component.Cad.Parasolid
{
    [Serializable]
    public partial class CPkInstanceLib
    {
        #region CPkInstanceLib Members

        //
        // Function:
        //     Changes the reference part of an instance.
        // Returns:
        //     None
        //
        //
        public static void SetInstancedEntityId(int inInstanceId, int inReferencedPartId)
        {
            // CheckForError throws on status 945 or 901; any other failure is only written to the
            // console.
            PkUtil.CheckForError(NativeMethods.PK_INSTANCE_change_part(inInstanceId, inReferencedPartId));
        }
        #endregion
    }
}
