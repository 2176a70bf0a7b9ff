using System;
using System.Collections.Generic;
using Selmevex.Core.Framework.CommandSets;

namespace Selmevex.Core.Framework.Utility
{
    /// <summary>
    /// Arguments of a step that adds a 3D annotation.
    /// </summary>
    public interface IAddAnnotationsCmdArgs : IFingerprintBasedArgs
    {
        /// <summary>
        /// Gets or sets the annotation to add.
        /// </summary>
        IAnnotation3d Annotation3D { get; set; }
    }
}
