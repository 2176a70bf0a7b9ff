using System.Windows.Forms;

namespace Selmevex.Core.Component.UI.Interfaces.DataObjects
{
    /// <summary>Runs the command bound to a key combination; true when one ran.</summary>
    public interface IKeyHandler
    {
        bool HandleKeys(Keys keys);
    }
}
