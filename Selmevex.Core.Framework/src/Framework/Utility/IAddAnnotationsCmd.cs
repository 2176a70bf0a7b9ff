using System;
using System.Collections.Generic;
using Selmevex.Core.Framework.Documents;

namespace Selmevex.Core.Framework.Utility
{
    /// <summary>
    /// The command that adds 3D annotations to the model.
    /// </summary>
    public interface IAddAnnotationsCmd : ICadFingerprintBasedCmd
    {
        /// <summary>
        /// Finds the tolerance annotation occurrences that were made from the given annotation.
        /// </summary>
        IEnumerable<ICadGdtOccurrence> FindGdtOccurrencesFromAnnotation(IAnnotation3d annot);
    }
}
