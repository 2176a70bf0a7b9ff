/*
 * Holds one step's resolved scene. The constructor turns each null collection argument into an
 * empty array, so readers such as ProcessPlanningInfo can enumerate all three collections without
 * null checks. The camera settings are kept as given, null included.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Utility.Math;

namespace Selmevex.Core.Framework.Utility
{
    /// <summary>
    /// The scene a process step shows, resolved against the current product: the camera, the
    /// child occurrences made visible, the occurrence placements and the part colours.
    /// </summary>
    [Serializable]
    public class ProcessStepEvaluatedAdditionalSceneInfo
    {
        public ProcessStepEvaluatedAdditionalSceneInfo(
            ICameraSettings cameraSettings,
            ICadChildOccurrence[] visibleChildOccurrences,
            IEnumerable<KeyValuePair<ICadComponentOccurrence, PlacementInfo>> placementInfo,
            KeyValuePair<ICadPartOccurrence, Color4f>[] colorInfo)
        {
            CameraSettings = cameraSettings;
            // Arrays passed in are stored by reference, not copied, so later changes to the
            // caller's array show here.
            VisibleChildOccurrences = visibleChildOccurrences ?? new ICadChildOccurrence[0];
            // ToArray runs the sequence once here, so a lazy Where passed by a caller is evaluated
            // at construction, not on every read.
            PlacementInfo = (placementInfo ?? Enumerable.Empty<KeyValuePair<ICadComponentOccurrence, PlacementInfo>>()).ToArray();
            ColorInfo = colorInfo ?? new KeyValuePair<ICadPartOccurrence, Color4f>[0];
        }

        public ICameraSettings CameraSettings { get; }

        public ICadChildOccurrence[] VisibleChildOccurrences { get; }

        public KeyValuePair<ICadComponentOccurrence, PlacementInfo>[] PlacementInfo { get; }

        public KeyValuePair<ICadPartOccurrence, Color4f>[] ColorInfo { get; }
    }
}
