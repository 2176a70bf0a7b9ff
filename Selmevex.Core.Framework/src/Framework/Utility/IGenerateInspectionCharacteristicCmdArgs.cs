using System;
using System.Collections.Generic;
using Selmevex.Core.Framework.CommandSets;

namespace Selmevex.Core.Framework.Utility
{
    /// <summary>
    /// Arguments of a step that turns a tolerance annotation into an inspection characteristic.
    /// </summary>
    public interface IGenerateInspectionCharacteristicCmdArgs : IFingerprintBasedArgs
    {
        string InspectionClass { get; set; }

        bool SplitIntoChildCharacteristics { get; set; }

        bool IsKeyCharacteristic { get; set; }

        bool IsRequirementTextEnabled { get; set; }

        string RequirementText { get; set; }
    }
}
