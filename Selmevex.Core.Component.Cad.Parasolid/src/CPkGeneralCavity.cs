/*
 * Supplies the per-body step for feature removal: deleting small convex inner loops on one regular
 * part.
 */
using Selmevex.Core.Component.Cad.Framework;

namespace Selmevex.Core.Component.Cad.Parasolid
{
    public class CPkGeneralCavity : CPkGeneralFeature
    {
        public override int RemoveRegularFeature(int inPartId, double inSizeThreshold)
        {
            return CPkPartLib.DeleteConvexInnerLoopsOnRegularPart(inPartId, inSizeThreshold);
        }

    }
}
