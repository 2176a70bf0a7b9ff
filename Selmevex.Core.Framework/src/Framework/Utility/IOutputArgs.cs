using System;

namespace Selmevex.Core.Framework.Utility
{
    /// <summary>
    /// Result of an operation: whether it succeeded and, if not, why.
    /// </summary>
    public interface IOutputArgs
    {
        bool Success { get; set; }

        string ErrorMessage { get; set; }
    }
}
