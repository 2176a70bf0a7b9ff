/*
 * Names the camera manipulation modes; ICoreRenderer.DefaultCameraMode holds one of them.
 */
using System;
using System.Collections.Generic;

namespace Selmevex.Core.Component.UI.Interfaces.DataObjects
{
    public enum ERenderManipulatorMode
    {
        Fly,
        Marquee,
        Navigation,
        Orbit,
        Pan,
        Rotate
    }
}
