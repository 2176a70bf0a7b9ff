using System;
using Selmevex.Core.Framework.Documents;

namespace Selmevex.Core.Framework.Utility
{
    /// <summary>
    /// The annotation kinds that can hold several frames in one annotation: feature control
    /// frames and datum feature symbols.
    /// </summary>
    public static class DimensionDatumTargetType
    {
        public static readonly GdtType FeatureControlFrame = GdtType.FeatureControlFrame;

        public static readonly GdtType Datum = GdtType.DatumFeatureSymbol;
    }
}
