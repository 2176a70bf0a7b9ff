using System;
using System.Collections.Generic;

namespace Selmevex.Core.Framework.DynamicObjectModel
{
    /// <summary>
    /// How a query token compares an attribute value with its search text. Equal and Column are
    /// other names, used by generated queries, for Equals and InColumn.
    /// </summary>
    public enum QueryOperator
    {
        BeginsWith,
        Contains,
        EndsWith,
        Equals,
        Equal = Equals,
        GreaterThan,
        HasColumnWithValue,
        InColumn,
        Column = InColumn,
        IsEmpty,
        IsNull,
        LessThan,
        RegularExpression
    }
}
