using System.Windows.Forms;

namespace Selmevex.Core.Component.UI.Implementation.CommonControls
{
    /// <summary>
    /// A menu item that takes Windows Forms data bindings (Enabled, Visible, Text...), so it can
    /// follow a command.
    /// </summary>
    public class BindableToolstripMenuItem : ToolStripMenuItem, IBindableComponent
    {
        private ControlBindingsCollection dataBindings;
        private BindingContext bindingContext;

        public ControlBindingsCollection DataBindings
        {
            get
            {
                if (dataBindings == null)
                {
                    dataBindings = new ControlBindingsCollection(this);
                }
                return dataBindings;
            }
        }

        /// <summary>
        /// The item's own context: a menu item has no parent control to take one from.
        /// </summary>
        public BindingContext BindingContext
        {
            get
            {
                if (bindingContext == null)
                {
                    bindingContext = new BindingContext();
                }
                return bindingContext;
            }
            set { bindingContext = value; }
        }
    }
}
