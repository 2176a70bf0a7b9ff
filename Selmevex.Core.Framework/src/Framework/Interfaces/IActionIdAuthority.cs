using System;

namespace Selmevex.Core.Framework.Interfaces
{
    /// <summary>
    /// Marks command arguments whose action id identifies them by itself: two such arguments
    /// match exactly when their action ids are equal.
    /// </summary>
    public interface IActionIdAuthority
    {
    }
}
