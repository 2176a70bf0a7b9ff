using System;
using System.Collections.Generic;

namespace Selmevex.Core.Framework.Utility
{
    /// <summary>Makes the camera settings objects a renderer fills with its camera.</summary>
    public interface ICameraSettingsFactory
    {
        ICameraSettings CreateCameraSettings();
    }
}
