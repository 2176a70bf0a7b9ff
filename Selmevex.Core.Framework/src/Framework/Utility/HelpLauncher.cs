using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;

namespace Selmevex.Core.Framework.Utility
{
    /// <summary>
    /// Opens a help document with the program the system associates with it.
    /// </summary>
    public static class HelpLauncher
    {
        /// <summary>
        /// Opens the help file; a missing file or one no program opens is reported to the user.
        /// </summary>
        /// <returns>Whether a program was started on the file.</returns>
        public static bool ShowHelp(string helpFile)
        {
            if (string.IsNullOrEmpty(helpFile) || !File.Exists(helpFile))
            {
                MessageBox.Show("The help file could not be found" + (string.IsNullOrEmpty(helpFile) ? "." : " (" + helpFile + ")."), "Help");
                return false;
            }
            try
            {
                Process.Start(new ProcessStartInfo(helpFile) { UseShellExecute = true });
                return true;
            }
            catch (Exception e) when (e is System.ComponentModel.Win32Exception || e is InvalidOperationException || e is FileNotFoundException)
            {
                MessageBox.Show("The help file (" + helpFile + ") could not be opened: " + e.Message, "Help");
                return false;
            }
        }
    }
}
