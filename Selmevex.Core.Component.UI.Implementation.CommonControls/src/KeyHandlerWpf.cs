using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Windows.Threading;
using Selmevex.Core.Component.UI.Interfaces.DataObjects;
using Selmevex.Core.Framework.CommandSets;
using Selmevex.Core.Framework.Documents;

namespace Selmevex.Core.Component.UI.Implementation.CommonControls
{
    /// <summary>
    /// The program's keyboard shortcuts: key combinations written as shown in the menus ("Ctrl+O",
    /// "Ctrl+D or Esc") bound to commands, run through the recipe on the window's dispatcher.
    /// </summary>
    public class KeyHandlerWpf : IKeyHandler
    {
        private readonly IScriptDocument commandContainer;
        private readonly Dispatcher dispatcher;
        private readonly Dictionary<Keys, ICommand> shortcuts = new Dictionary<Keys, ICommand>();
        private readonly Dictionary<Keys, Action> actions = new Dictionary<Keys, Action>();

        public KeyHandlerWpf(IScriptDocument commandContainer, Dispatcher dispatcher)
        {
            this.commandContainer = commandContainer;
            this.dispatcher = dispatcher;
        }

        /// <summary>
        /// Binds every combination of the text to the command; a later binding of the same keys
        /// replaces the earlier one. Text that names no key throws.
        /// </summary>
        public void AddKeyShortcut(string shortcutKeyDisplayString, ICommand command)
        {
            foreach (var alternative in shortcutKeyDisplayString.Split(new[] { " or " }, StringSplitOptions.RemoveEmptyEntries))
            {
                shortcuts[ParseKeys(alternative)] = command;
            }
        }

        /// <summary>
        /// Binds every combination of the text to a window action (not a recipe command).
        /// </summary>
        public void AddKeyShortcut(string shortcutKeyDisplayString, Action action)
        {
            foreach (var alternative in shortcutKeyDisplayString.Split(new[] { " or " }, StringSplitOptions.RemoveEmptyEntries))
            {
                actions[ParseKeys(alternative)] = action;
            }
        }

        /// <summary>Whether the keys are bound to a command or an action.</summary>
        public bool IsKeyHandled(Keys keys)
        {
            return shortcuts.ContainsKey(keys) || actions.ContainsKey(keys);
        }

        /// <summary>
        /// Runs the command bound to the keys if it can run now, or the action bound to them;
        /// true when the keys are bound.
        /// </summary>
        public bool HandleKeys(Keys keys)
        {
            Action action;
            if (actions.TryGetValue(keys, out action))
            {
                action();
                return true;
            }

            ICommand command;
            if (!shortcuts.TryGetValue(keys, out command))
            {
                return false;
            }
            if (command.CanExecute)
            {
                Action run = () => commandContainer.ExecuteCommand(command, null);
                if (dispatcher != null && !dispatcher.CheckAccess())
                {
                    dispatcher.BeginInvoke(run);
                }
                else
                {
                    run();
                }
            }
            return true;
        }

        /// <summary>
        /// The shortcuts are program-wide, so every view's keys go to the same table.
        /// </summary>
        public void HandleKeys(SelmevexViewId viewId, KeyEventArgs e)
        {
            if (HandleKeys(e.KeyData))
            {
                e.Handled = true;
            }
        }

        /// <summary>
        /// "Ctrl+Shift+S" gives Control | Shift | S; "Esc" and "Del" are the menus' short names.
        /// </summary>
        private static Keys ParseKeys(string text)
        {
            Keys keys = Keys.None;
            foreach (var part in text.Split('+'))
            {
                var name = part.Trim();
                switch (name.ToUpperInvariant())
                {
                    case "CTRL":
                        keys |= Keys.Control;
                        break;
                    case "SHIFT":
                        keys |= Keys.Shift;
                        break;
                    case "ALT":
                        keys |= Keys.Alt;
                        break;
                    case "ESC":
                        keys |= Keys.Escape;
                        break;
                    case "DEL":
                        keys |= Keys.Delete;
                        break;
                    default:
                        keys |= (Keys)Enum.Parse(typeof(Keys), name, true);
                        break;
                }
            }
            return keys;
        }
    }
}
