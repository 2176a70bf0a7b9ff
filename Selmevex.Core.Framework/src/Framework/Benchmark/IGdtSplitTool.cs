using System;
using System.Collections.Generic;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Utility;

namespace Selmevex.Core.Framework.Benchmark
{
    /// <summary>
    /// Splits the graphics of a tolerance annotation along envelopes: graphics inside an envelope
    /// can be kept or removed.
    /// </summary>
    public interface IGdtSplitTool
    {
        /// <summary>
        /// Gets one envelope that encloses all the given envelopes, in the plane of the first.
        /// </summary>
        GdtSplitEnvelope GetCombinedEnvelope(IList<GdtSplitEnvelope> envelopes);

        /// <summary>
        /// Removes the graphics of the annotation that lie inside the envelope.
        /// </summary>
        void RemoveVisDataInEnvelope(ICadGdtAnnotation gdt, GdtSplitEnvelope envelope);

        /// <summary>
        /// Keeps only the graphics of the annotation that lie inside the envelope.
        /// </summary>
        void KeepVisDataInEnvelope(ICadGdtAnnotation gdt, GdtSplitEnvelope envelope);
    }
}
