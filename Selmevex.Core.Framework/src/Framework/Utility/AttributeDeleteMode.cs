/*
 * Names the attribute deletion modes only; no behaviour for any mode is defined in this file.
 */
using System;
using System.Collections.Generic;

namespace Selmevex.Core.Framework.Utility
{
    public enum AttributeDeleteMode
    {
        AllAttributes,
        DeleteAllExceptListed,
        DeleteAllExcluding,
        DeleteListed,
        DeleteRemaining,
        DeleteSelected,
        DeleteSpecified,
        DoNotDelete,
        None
    }
}
