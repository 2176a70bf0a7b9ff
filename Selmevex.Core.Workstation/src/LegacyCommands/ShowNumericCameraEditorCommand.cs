/*
 * Opens a modeless numeric camera editor bound to a views view model, owned by the application's
 * main window and reused while it stays loaded. Its enabled state tracks the injected view
 * selection: setting that parameter subscribes to the selection's property changes. Each such
 * change, and setting the context view, re-evaluates CanExecute. The command cannot run as a
 * script step or build command arguments.
 */
using System.ComponentModel;
using Selmevex.Core.Component.UI.Interfaces.DataObjects;
using Selmevex.Core.Framework.CommandSets;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Factory;
using Selmevex.Core.Framework.Utility;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows;
using System.Windows.Interop;
using Selmevex.Core.Component.UI.Implementation.CommonControls;

namespace Selmevex.Core.Workstation.LegacyCommands
{
    /// <summary>
    /// Shows the precise camera editor window.
    /// </summary>
    public class ShowNumericCameraEditorCommand : CoreCommand
    {
        private ViewId m_contextView;
        private ViewSelection m_viewSelection;
        private readonly ViewsViewModel m_ViewModel;
        private NumericCameraEditor m_Window;

        public ShowNumericCameraEditorCommand(ViewsViewModel viewModel) : base("Place Precisely", "Precisely edit the placement of selected components")
        {
            m_ViewModel = viewModel;
        }

        [CoreCommandParameter("ViewSelection", "ViewSelection")]
        public ViewSelection ViewSelectionParameter
        {
            set
            {
                m_viewSelection = value;
                // Each assignment adds a handler to the new selection, so its later property
                // changes keep CanExecute current.
                m_viewSelection.PropertyChanged += ViewSelectionOnPropertyChanged;
                InitializeCommand();
            }
        }

        [CoreCommandParameter("ContextView", "ContextView")]
        public ViewId ContextViewParameter
        {
            set
            {
                m_contextView = value;
                InitializeCommand();
            }
        }

        /// <summary>
        /// Yields null instead of throwing when GetCadDocument returns null.
        /// </summary>
        private ICadProduct CadProduct => CoreToolkitFactory.Instance.GetCadDocument()?.GetProduct();

        public override ICommandOutputArgs ExecuteCommand(IScriptDocument recipe, IEnumerable<ICommandArgs> argsList, ProgressTracker progressTracker, bool refreshErrorChecking = true)
        {
            throw new NotSupportedException();
        }

        private NumericCameraEditor InitializeDialog()
        {
            var window = new NumericCameraEditor { ViewModel = m_ViewModel };

            // Setting the interop owner to the process's main window handle makes the editor an
            // owned window of the main window without needing a WPF owner reference.
            var wnd = new WindowInteropHelper(window) { Owner = Process.GetCurrentProcess().MainWindowHandle };

            return window;
        }

        private void InitializeCommand()
        {
            // Enabled whenever a view selection has been injected; the selection's contents are
            // not checked.
            CanExecute = m_viewSelection != null;
        }

        protected override void OnExecute(ProgressTracker progressTracker, object commandParameter)
        {
            // A closed WPF window is no longer loaded and cannot be shown again, so a new editor
            // is built; otherwise the existing one is shown again.
            if (m_Window == null || !m_Window.IsLoaded)
            {
                m_Window = InitializeDialog();
            }

            // Show returns at once because the editor is modeless.
            m_Window.Show();

            var currentView = CadProduct?.GetViewById(m_contextView);
        }

        public override ICommandArgs CreateCommandArgs()
        {
            throw new NotSupportedException();
        }

        public override string CommandName => "ShowNumericCameraEditor";

        private void ViewSelectionOnPropertyChanged(object sender, PropertyChangedEventArgs propertyChangedEventArgs)
        {
            InitializeCommand();
        }
    }
}
