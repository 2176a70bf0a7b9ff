/*
 * Kinds of special editor; members take the implicit values 0 to 8 in declared order, so
 * reordering changes their numbers.
 */
using System;
using System.Collections.Generic;

namespace Selmevex.Core.Framework.Utility
{
    public enum SelmevexSpecialEditorType
    {
        BoolList,
        Color,
        Custom,
        DateTime,
        Double,
        General,
        Integer,
        List,
        StrictList
    }
}
