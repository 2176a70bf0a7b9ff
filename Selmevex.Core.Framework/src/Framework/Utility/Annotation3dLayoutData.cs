using System;
using Selmevex.Core.Framework.Utility.Math;

namespace Selmevex.Core.Framework.Utility
{
    /// <summary>
    /// The layout of a 3D annotation as the viewer reports it after the user moved or resized it:
    /// its plane, text and leader positions and its box size.
    /// </summary>
    [Serializable]
    public class Annotation3dLayoutData
    {
        public int occurrenceId;
        public Vector3d planeNormal = new Vector3d(0, 0, 1);
        public Vector3d upDirection = new Vector3d(0, 1, 0);
        public Vector3d textLocation = new Vector3d();
        public Vector3d leaderLineEndLocation = new Vector3d();
        public Vector2d boxBounds = new Vector2d();
        public float lastManualResizeWidth;
        public bool forceBoxSize;
    }
}
