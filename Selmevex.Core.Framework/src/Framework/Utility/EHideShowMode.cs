/*
 * Lists the modes for hiding and showing entities; no values are given, so each member's value is
 * its position from zero.
 */
using System;
using System.Collections.Generic;

namespace Selmevex.Core.Framework.Utility
{
    public enum EHideShowMode
    {
        EOnlyShowMyFlags,
        EntityAndChildren,
        EntityOnly,
        HIDE,
        Immediate,
        IncludeConstructionGeometryNextLevel,
        Progressive,
        Show,
        ShowAssociatedPartOccurences
    }
}
