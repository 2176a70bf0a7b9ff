using System.Collections.Generic;

namespace Selmevex.Core.Framework.Utility
{
    /// <summary>
    /// The envelopes of one annotation that are combined before its graphics are split.
    /// </summary>
    public class GdtSplitEnvelopes : List<GdtSplitEnvelope>
    {
    }
}
