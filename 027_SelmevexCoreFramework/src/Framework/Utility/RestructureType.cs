using System;
using System.Collections.Generic;

namespace Selmevex.Core.Framework.Utility
{
    public enum RestructureType
    {
        Copy,
        DeepCopy,
        Edit,
        Instance,
        Link,
        Move,
        None,
        NotSpecified,
        SourceTargetBlind,
        SourceTargetMove,
        SourceTargetNormal,
        SourceTargetWithCopy,
        Structured
    }
}
