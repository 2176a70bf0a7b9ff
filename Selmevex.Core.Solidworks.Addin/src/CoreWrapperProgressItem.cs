/*
 * Reports the progress of an external process through IProgressItem. Progress is all or nothing: 0
 * while the wrapped process is still running and 100 once it has exited. The status text is always
 * the string passed to the constructor.
 */
using System.Diagnostics;

namespace Selmevex.Core.Solidworks.Addin
{
    public class CoreWrapperProgressItem : IProgressItem
    {
        private readonly Process process;

        private readonly string status;

        public CoreWrapperProgressItem(Process process, string status)
        {
            this.process = process;
            this.status = status;
        }

        #region Implementation of IProgressItem

        /// <summary>
        /// Gets the percent complete.
        /// </summary>
        public ushort PercentComplete
        {
            get
            {
                if (process.HasExited)
                {
                    return 100;
                }
                return 0;
            }
        }

        /// <summary>
        /// Gets the status.
        /// </summary>
        public string Status
        {
            get
            {
                return status;
            }
        }

        #endregion
    }
}
