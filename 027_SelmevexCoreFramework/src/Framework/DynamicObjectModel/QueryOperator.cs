using System;
using System.Collections.Generic;

namespace Selmevex.Core.Framework.DynamicObjectModel
{
    public enum QueryOperator
    {
        BeginsWith,
        Column,
        Contains,
        EndsWith,
        Equal,
        Equals,
        GreaterThan,
        HasColumnWithValue,
        InColumn,
        IsEmpty,
        IsNull,
        LessThan,
        RegularExpression
    }
}
