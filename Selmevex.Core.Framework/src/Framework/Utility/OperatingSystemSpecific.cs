using System;

namespace Selmevex.Core.Framework.Utility
{
    /// <summary>
    /// Facts about the operating system the program runs on.
    /// </summary>
    public static class OperatingSystemSpecific
    {
        /// <summary>
        /// Whether the operating system is 64-bit (window handles are passed at that width).
        /// </summary>
        public static bool Is64BitOperatingSystem => Environment.Is64BitOperatingSystem;
    }
}
