using System;
using System.Collections.Generic;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.DynamicObjectModel;

namespace Selmevex.Core.Framework.CommandSets
{
    /// <summary>
    /// Arguments of a step that holds one animation sequence.
    /// </summary>
    public interface IAnimationCmdArgs : IFingerprintBasedArgs
    {
        /// <summary>
        /// Gets or sets the animation sequence.
        /// </summary>
        IAnimationSequence Sequence { get; set; }

        /// <summary>
        /// Gets the work instruction table id read from recipes of older versions.
        /// </summary>
        DynamicAttributeId LegacyWorkInstructionTableId { get; }
    }
}
