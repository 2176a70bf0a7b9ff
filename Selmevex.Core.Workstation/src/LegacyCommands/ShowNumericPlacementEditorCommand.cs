/*
 * Opens a modeless numeric placement editor bound to the main window view model and owned by the
 * application's main window handle. The command is always enabled. It keeps one editor instance
 * while that stays loaded and builds a fresh one otherwise. Script execution and argument creation
 * are rejected with NotSupportedException.
 */
using Selmevex.Core.Component.UI.Interfaces.DataObjects;
using Selmevex.Core.Framework.CommandSets;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Factory;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows;
using System.Windows.Interop;
using Selmevex.Core.Component.UI.Implementation.CommonControls;

namespace Selmevex.Core.Workstation.LegacyCommands
{
    /// <summary>
    /// Shows the precise placement editor window.
    /// </summary>
    public class ShowNumericPlacementEditorCommand : CoreCommand
    {
        private readonly MainWindowViewModel m_ViewModel;
        private NumericPlacementEditor m_Window;

        public ShowNumericPlacementEditorCommand(MainWindowViewModel viewModel) : base("Precise Placement Editor", "Edit placement data from within the selected view")
        {
            m_ViewModel = viewModel;
            // No selection or parameter is needed, so the command is enabled from construction.
            CanExecute = true;
        }

        public override ICommandOutputArgs ExecuteCommand(IScriptDocument recipe, IEnumerable<ICommandArgs> argsList, ProgressTracker progressTracker, bool refreshErrorChecking = true)
        {
            throw new NotSupportedException();
        }

        public override ICommandArgs CreateCommandArgs()
        {
            throw new NotSupportedException();
        }

        private NumericPlacementEditor InitializeDialog()
        {
            var window = new NumericPlacementEditor {ViewModel = m_ViewModel};

            // Ties the WPF window to the native main window handle so that the main window owns
            // it.
            var wnd = new WindowInteropHelper(window) {Owner = Process.GetCurrentProcess().MainWindowHandle};

            return window;
        }

        protected override void OnExecute(ProgressTracker progressTracker, object commandParameter)
        {
            // A closed window is no longer loaded, so it is rebuilt here instead of being shown
            // again.
            if (m_Window == null || !m_Window.IsLoaded)
            {
                m_Window = InitializeDialog();
            }

            m_Window.Show();
        }

        public override string CommandName => "ShowNumericPlacementEditor";

    }
}
