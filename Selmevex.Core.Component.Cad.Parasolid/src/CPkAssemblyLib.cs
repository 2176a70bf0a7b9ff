using System;
using Selmevex.Core.Component.Cad.Framework;
using Selmevex.Core.Framework.Utility.Math;
using Selmevex.Core.Framework.Utility;
using Selmevex.Core.Framework;

namespace Selmevex.Core.Component.Cad.Parasolid
{
    /// <summary>
    /// Static helpers for assembly-level kernel calls; the class holds no state, so the
    /// Serializable attribute only marks the type.
    /// </summary>
    [Serializable]
    public partial class CPkAssemblyLib
    {
        #region CPkAssemblyLib Members

        // Save the Parasolid model to a x_t file
        // Writes the contents of the current Parasolid state back into a transmit file.
        // Parameters:
        //   inPartId:
        //     The partId of the part.
        //
        //   inFilename:
        //     The output filename
        //
        //   pkVersionNumber:
        //     The transmit file version to write.

        public static IOutputArgs WriteToFile(int inPartId, String inFilename, int pkVersionNumber)
        {
            // Identical to CPkPartLib.WriteToFile; both forward the same part id, filename and
            // version to PkUtil.SaveToFile.
            return PkUtil.SaveToFile(inPartId, inFilename, pkVersionNumber);
        }


        #endregion
    }
}
