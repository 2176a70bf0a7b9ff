using System;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Utility;
using Selmevex.Core.Framework.Utility.Math;

namespace Selmevex.Core.Framework.Utility
{
    /// <summary>
    /// A text annotation kept by a named view.
    /// </summary>
    public interface ICadAnnotation
    {
        int Id { get; }

        ICadAnnotation DeepCopy();

        Vector3d TargetOccurrenceCentroid { get; set; }

        ICoreFingerprint TargetOccurrenceFingerprint { get; set; }

        ITextNote TextNote { get; set; }
    }
}
