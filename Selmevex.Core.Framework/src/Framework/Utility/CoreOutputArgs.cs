using System;

namespace Selmevex.Core.Framework.Utility
{
    /// <summary>
    /// Plain operation result. A new instance reports failure until Success is set.
    /// </summary>
    public class CoreOutputArgs : IOutputArgs
    {
        public bool Success { get; set; }

        public string ErrorMessage { get; set; } = string.Empty;

        public static IOutputArgs Succeed()
        {
            return new CoreOutputArgs { Success = true };
        }

        public static IOutputArgs Fail(string errorMessage)
        {
            return new CoreOutputArgs { Success = false, ErrorMessage = errorMessage };
        }
    }
}
