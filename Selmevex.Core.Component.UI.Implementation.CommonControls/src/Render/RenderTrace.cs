/*
 * Writes trace lines to the console only when tracing is switched on by an environment variable.
 */
using System;

namespace Selmevex.Core.Component.UI.Implementation.CommonControls.Render
{
    public static class RenderTrace
    {
        /// <summary>
        /// Read once, when the class is first used. Only the exact value "1" turns tracing on, and
        /// later changes to the variable are ignored.
        /// </summary>
        private static bool enableTrace = ("1" == Environment.GetEnvironmentVariable("SELMEVEX_RENDER_TRACE"));
        public static void Write(string msg)
        {
            if (enableTrace)
            {
                Console.WriteLine(msg);
            }
        }

        public static void Write(string format, params object[] args)
        {
            if (enableTrace)
            {
                Console.WriteLine(string.Format(format, args));
            }
        }
    }
}
