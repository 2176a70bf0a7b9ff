/*
 * Connects ICommand objects to bindable tool strip menu items. Item properties are data-bound to a
 * ThreadSafeCommandProxy: Enabled or Visible follows CanExecute, Text follows DisplayText and
 * ToolTipText follows DetailedDisplayText. A click executes the command through the script
 * document, and the item's shortcut display string is registered with the key handler. The
 * document, fallback control and key handler are fixed in the constructor.
 */
using System.ComponentModel;
using System.Windows.Forms;
using Selmevex.Core.Component.UI.Implementation.CommonControls.PropertyGrid;
using Selmevex.Core.Component.UI.Interfaces.DataObjects;
using Selmevex.Core.Framework;
using Selmevex.Core.Framework.CommandSets;
using Selmevex.Core.Framework.Documents;
using DevExpress.Skins;

namespace Selmevex.Core.Component.UI.Implementation.CommonControls
{
	public class CommandBinderWpf
	{
		private IScriptDocument commandContainer;
		/// <summary>
		/// Control given to the proxy when the bound component is not itself a Control.
		/// </summary>
		private Control defaultControlProxy;
		/// <summary>
		/// May be null, in which case shortcuts are not registered.
		/// </summary>
		KeyHandlerWpf keyHandler = null;

		public CommandBinderWpf(IScriptDocument commandContainer, Control defaultControlProxy, KeyHandlerWpf keyHandler)
		{
			this.commandContainer = commandContainer;
			this.defaultControlProxy = defaultControlProxy;
			this.keyHandler = keyHandler;
		}

		public void BindCommandToMenuItem(ICommand command, BindableToolstripMenuItem menuItem)
		{
			this.AddStandardBindings(menuItem, command);
			menuItem.Click += (e, i) =>
			{
				this.commandContainer.ExecuteCommand(command);
			};
			AddKeyShortcut(command, menuItem.ShortcutKeyDisplayString);
		}

		public void AddKeyShortcut(ICommand command, string shortcutKeyDisplayString)
		{
			// Skips the call when there is no key handler or when the display string is null,
			// empty or whitespace.
			if (this.keyHandler != null && !string.IsNullOrWhiteSpace(shortcutKeyDisplayString))
			{
				this.keyHandler.AddKeyShortcut(shortcutKeyDisplayString, command);
			}
		}

		private void AddStandardBindings(IBindableComponent component, ICommand command)
		{
			var proxy = this.CreateBindingProxy(component, command);
			component.DataBindings.Add("Enabled", proxy, "CanExecute");
			component.DataBindings.Add("Text", proxy, "DisplayText");
			component.DataBindings.Add("ToolTipText", proxy, "DetailedDisplayText");
		}

		public ThreadSafeCommandProxy CreateBindingProxy(IBindableComponent component, ICommand command)
		{
			// Uses the component itself when it is a Control, and the fallback control otherwise.
			return new ThreadSafeCommandProxy(component as Control ?? this.defaultControlProxy, command);
		}

		/// <summary>
		/// Binds only Enabled, so the item keeps its own text and tooltip.
		/// </summary>
		public void BindCommandToMenuItemWithoutTextBinding(ICommand command, BindableToolstripMenuItem menuItem)
		{
			var proxy = this.CreateBindingProxy(menuItem, command);
			menuItem.DataBindings.Add("Enabled", proxy, "CanExecute");
			menuItem.Click += (e, i) =>
			{
				this.commandContainer.ExecuteCommand(command);
			};
			AddKeyShortcut(command, menuItem.ShortcutKeyDisplayString);
		}

		/// <summary>
		/// Binds Visible rather than Enabled, so the item is hidden while the command cannot
		/// execute. The proxy is returned to the caller.
		/// </summary>
		public ThreadSafeCommandProxy BindCommandToHidableMenuItem(ICommand command, BindableToolstripMenuItem menuItem)
		{
			ThreadSafeCommandProxy proxy = this.CreateBindingProxy(menuItem, command);
			menuItem.DataBindings.Add("Visible", proxy, "CanExecute");
			menuItem.DataBindings.Add("Text", proxy, "DisplayText");
			menuItem.DataBindings.Add("ToolTipText", proxy, "DetailedDisplayText");
			menuItem.Click += (e, i) =>
			{
				this.commandContainer.ExecuteCommand(command);
			};
			AddKeyShortcut(command, menuItem.ShortcutKeyDisplayString);
			return proxy;
		}
	}
}
