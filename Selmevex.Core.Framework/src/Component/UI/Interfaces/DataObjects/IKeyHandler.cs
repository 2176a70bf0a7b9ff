using System.Windows.Forms;

namespace Selmevex.Core.Component.UI.Interfaces.DataObjects
{
    /// <summary>Runs the command bound to a key combination; true when one ran.</summary>
    public interface IKeyHandler
    {
        bool HandleKeys(Keys keys);

        /// <summary>
        /// Runs the command bound to the pressed keys in the given view (or program-wide) and
        /// marks the key handled when one ran.
        /// </summary>
        void HandleKeys(SelmevexViewId viewId, KeyEventArgs e);
    }
}
