using System.Collections.Generic;
using Microsoft.Extensions.Logging;
using Selmevex.Core.Framework.Utility.Math;

namespace Selmevex.Core.Component.Cad.Implementation.Formats
{
    public partial class ViewInfo
    {
        /// <summary>
        /// Places the entity (by fingerprint string) in the view of this component that lists the
        /// part transform id, with the transform recorded for that id (identity when none is). When
        /// no view lists the id yet, the entity is queued in incompletePlacements and placed by
        /// AddViewGdtId once a view receives the id.
        /// </summary>
        public unsafe void AddViewTransform(JtkUnitHierarchy* jtComponent, int partTransformId, string fingerprintString)
        {
            JtViewKey viewKey = FindViewKeyWithPartTransformId(jtComponent, partTransformId);
            if (viewKey == null)
            {
                if (!incompletePlacements.TryGetValue(partTransformId, out List<string> worklist))
                {
                    worklist = new List<string>();
                    incompletePlacements.Add(partTransformId, worklist);
                }
                if (!worklist.Contains(fingerprintString))
                {
                    worklist.Add(fingerprintString);
                }
                return;
            }
            if (!pmiIdToTransformMap.TryGetValue(partTransformId, out Matrix4x4 transform))
            {
                transform = new Matrix4x4();
            }
            var placement = new ViewEntityPlacement(fingerprintString, new Matrix4x4(transform));
            viewDictionary[viewKey].placements.Add(placement);
            JtOpen.logger.Log(LogLevel.Debug, "Adding " + placement + " to " + viewKey);
        }
    }
}
