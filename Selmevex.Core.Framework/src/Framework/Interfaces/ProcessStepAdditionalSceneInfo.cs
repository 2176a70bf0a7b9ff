using System;
using System.Collections.Generic;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Utility;
using Selmevex.Core.Framework.Utility.Math;

namespace Selmevex.Core.Framework.Interfaces
{
    /// <summary>
    /// The scene a process step shows, as the recipe stores it: the camera, and fingerprints of
    /// the child occurrences made visible, of the placed occurrences and of the coloured parts.
    /// </summary>
    [Serializable]
    public class ProcessStepAdditionalSceneInfo
    {
        public ProcessStepAdditionalSceneInfo(
            ICameraSettings cameraSettings,
            ICoreFingerprint[] visibleChildOccurrences,
            KeyValuePair<ICoreFingerprint, PlacementInfo>[] placementInfo,
            KeyValuePair<ICoreFingerprint, Color4f>[] colorInfo)
        {
            CameraSettings = cameraSettings;
            VisibleChildOccurrences = visibleChildOccurrences ?? new ICoreFingerprint[0];
            PlacementInfo = placementInfo ?? new KeyValuePair<ICoreFingerprint, PlacementInfo>[0];
            ColorInfo = colorInfo ?? new KeyValuePair<ICoreFingerprint, Color4f>[0];
        }

        public ICameraSettings CameraSettings { get; }

        public ICoreFingerprint[] VisibleChildOccurrences { get; }

        public KeyValuePair<ICoreFingerprint, PlacementInfo>[] PlacementInfo { get; }

        public KeyValuePair<ICoreFingerprint, Color4f>[] ColorInfo { get; }
    }
}
