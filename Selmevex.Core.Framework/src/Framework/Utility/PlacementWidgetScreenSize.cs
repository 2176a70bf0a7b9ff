/*
 * Lists named size steps. Declaration order sets the underlying values, so Size_100 is 0, Size_150
 * is 5 and Size_50 is 6.
 */
using System;
using System.Collections.Generic;

namespace Selmevex.Core.Framework.Utility
{
    public enum PlacementWidgetScreenSize
    {
        Size_100,
        Size_110,
        Size_120,
        Size_130,
        Size_140,
        Size_150,
        Size_50,
        Size_60,
        Size_70,
        Size_80,
        Size_90
    }
}
