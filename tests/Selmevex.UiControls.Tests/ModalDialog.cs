using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace Selmevex.UiControls.Tests
{
    /// <summary>
    /// Plays the user at a modal Windows Forms dialog: a timer on the test's thread waits for the
    /// dialog to show, photographs the screen into $UI_SHOTS (when set), then drives the dialog.
    /// A dialog that does not close within five seconds of being driven is closed and fails the test.
    /// </summary>
    internal static class ModalDialog
    {
        public static TResult Drive<TForm, TResult>(string shot, Action<TForm> drive, Func<TResult> open) where TForm : Form
        {
            Exception error = null;
            TForm driven = null;
            int ticksSinceDriven = 0;
            var timer = new Timer { Interval = 100 };
            timer.Tick += (sender, e) =>
            {
                if (driven != null)
                {
                    if (driven.Visible && ++ticksSinceDriven == 50)
                    {
                        error = error ?? new InvalidOperationException(typeof(TForm).Name + " stayed open.");
                        driven.Close();
                    }
                    return;
                }
                driven = Application.OpenForms.OfType<TForm>().FirstOrDefault(f => f.Visible);
                if (driven == null)
                {
                    return;
                }
                try
                {
                    driven.Refresh();
                    Application.DoEvents();
                    TakeScreenshot(shot);
                    drive(driven);
                }
                catch (Exception ex)
                {
                    error = ex;
                    driven.Close();
                }
            };
            timer.Start();
            try
            {
                TResult result = open();
                Assert.True(driven != null, typeof(TForm).Name + " was not shown.");
                if (error != null)
                {
                    throw new InvalidOperationException("Driving " + typeof(TForm).Name + " failed.", error);
                }
                return result;
            }
            finally
            {
                timer.Dispose();
            }
        }

        /// <summary>
        /// The first control of type T under parent (at any depth) that matches.
        /// </summary>
        public static T Find<T>(Control parent, Func<T, bool> match = null) where T : Control
        {
            foreach (Control child in parent.Controls)
            {
                if (child is T found && (match == null || match(found)))
                {
                    return found;
                }
                var nested = Find(child, match);
                if (nested != null)
                {
                    return nested;
                }
            }
            return null;
        }

        public static void Click(Control parent, string buttonText)
        {
            Find<Button>(parent, b => b.Text == buttonText).PerformClick();
        }

        private static void TakeScreenshot(string name)
        {
            string folder = Environment.GetEnvironmentVariable("UI_SHOTS");
            if (string.IsNullOrEmpty(folder))
            {
                return;
            }
            Directory.CreateDirectory(folder);
            using (var import = Process.Start(new ProcessStartInfo("import", "-window root " + Path.Combine(folder, name + ".png")) { UseShellExecute = false }))
            {
                import.WaitForExit();
            }
        }
    }
}
