/*
 * Removes a feature from a part. Parts that IsGeneral reports as not general go straight to the
 * subclass's RemoveRegularFeature. General parts get persistent id attributes first, are split
 * into manifold bodies, have each body processed, and are then recombined into one part.
 */
using System;
using System.Collections.Generic;
using Selmevex.Core.Component.Cad.Framework;

namespace Selmevex.Core.Component.Cad.Parasolid
{
    [Serializable]
    public abstract class CPkGeneralFeature
    {
        /// <summary>
        /// Returns the resulting body id; RemoveGeneralFeature reads a 0 result as no change.
        /// </summary>
        public abstract int RemoveRegularFeature(int inPartId, double inSizeThreshold);

        public int RemoveFeature(int inPartId, double inSizeThreshold)
        {
            if (!CPkPartLib.IsGeneral(inPartId))
            {
                return RemoveRegularFeature(inPartId, inSizeThreshold);
            }
            return RemoveGeneralFeature(inPartId, inSizeThreshold);
        }

        public int RemoveGeneralFeature(int inPartId, double inSizeThreshold)
        {
            CPkPartLib.AttachSelmevexPersistentIdAttributes(inPartId);
            List<int> bodies = CPkPartLib.ManifoldBodies(inPartId);
            List<int> resultBodies = new List<int>();
            for(int i = 0; i < bodies.Count; i++)
            {
                int resultBodyId = RemoveRegularFeature(bodies[i], inSizeThreshold);
                // A 0 result keeps the original body, so the recombined part still holds every
                // manifold piece.
                if (resultBodyId != 0)
                {
                    resultBodies.Add(resultBodyId);
                }
                else
                {
                    resultBodies.Add(bodies[i]);
                }
            }
            return CPkPartLib.CombineDisjointBodiesInSamePart(resultBodies, false);
        }

    }
}
