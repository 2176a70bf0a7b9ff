/*
 * Reacts to selection changes by rebuilding the selection once and passing it to the title,
 * inspector and annotation updates, and builds the product-structure panel title from the
 * selection count and the tree's visibility filter. The selection itself is kept as the command
 * container variable "CoreSelectionList" instead of in a field. It also handles the licensing
 * check, the software-update page link, fatal unhandled exceptions, which always end the process
 * with exit code 1, and progress display.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Selmevex.Core.Component.UI.Implementation.CommonControls;
using Selmevex.Core.Component.UI.Interfaces;
using Selmevex.Core.Component.UI.Interfaces.DataObjects;
using Selmevex.Core.Framework.DynamicObjectModel;
using Selmevex.Core.Framework.Licensing;
using Selmevex.Core.Framework.Logging;
using Selmevex.Core.Framework.Logging.Documents;
using Selmevex.Core.Framework.Preferences;
using Selmevex.Core.Framework.Utility;
using Selmevex.Core.License;
using Selmevex.Core.Workstation.Controllers;
using CefSharp;
using DevExpress.Xpf.Bars;
using DevExpress.Xpf.Docking;
using DevExpress.Xpf.Editors;

namespace Selmevex.Core.Workstation
{
    public partial class MainWindow : Window, ICoreWindowManager, ILicensedComponent, Framework.Licensing.ILicenseEventHandler, IKeyboardHandler
    {
        public IBasicSelection Selection
        {
            // The cast throws InvalidCastException if something other than an IBasicSelection is
            // stored under this variable name.
            get => (IBasicSelection) CommandContainer.GetVariable("CoreSelectionList");
            private set => CommandContainer.SetVariable("CoreSelectionList", value);
        }

        public FindViewModel FindViewModel => FindView.ViewModel;

        public QueryViewModel QueryViewModel => QueryListView.ViewModel;

        public WorkspaceViewModel WorkspaceViewModel => WorkspaceView.ViewModel;

        public RenderController RenderController => _renderController;

        public TransformationInspectorView InspectorView => TransformationInspector;

        public WorkspaceController WorkspaceController => _workspaceController;

        private IGeneralApplicationPreferences Preferences => _preferences;

        /// <summary>
        /// IsLicensed passes this value to CoreLicenseManager.AreBitsEnabled.
        /// </summary>
        public int Bit => 4;

        private TransformationInspectorController Inspector => _transformPropertiesController;

        public MainWindowViewModel ViewModel => _mainWindowModel;

        private void openSoftwareUpdatesPage()
        {
            Process.Start(getCoreHostUrl("SelmevexCoreUpdates"));
        }

        /// <summary>
        /// The query carries the application version and the machine's activation code, formatted
        /// with the invariant culture so the text does not depend on the user's locale.
        /// </summary>
        private static string getCoreHostUrl(string pageName)
        {
            return new UriBuilder
            {
                Scheme = "https",
                Host = "licensing.vendor.example",
                Path = "SoftwareUpdate/" + pageName + ".cshtml",
                Query = string.Format(System.Globalization.CultureInfo.InvariantCulture,
                    "version={0}&code={1}", ApplicationInfo.AppVersionText,
                    MachineLicenseInfo.Instance.ActivationCode)
            }.Uri.ToString();
        }

        private void onSelectionChanged(object sender, EventArgs e)
        {
            var selection = ConstructSelection();

            // The count comes from the stored Selection variable, not from the selection built on
            // the line above.
            updateProductStructureTitle(Selection.Count);

            Inspector.Update(selection);

            // The second argument is true when the "AnnotationSettings" window is not hidden.
            _annotationController.Update(
                selection,
                !IsWindowHidden("AnnotationSettings"));
        }

        private void onUpdateSelection(object sender, EventArgs e)
        {
            updateProductStructureTitle(Selection.Count);
        }

        private void updateProductStructureTitle(int selcount)
        {
            // The selection is rebuilt here, so a query counts as selected even when this method
            // is called through onUpdateSelection. Example: 3 selected items including a query are
            // shown as "2 selected".
            if (ConstructSelection().IsAnyQuerySelected)
            {
                selcount -= 1; // don't include queries in the count
            }

            string hidden;
            // Delegate equality compares target and method, so a new delegate over the same static
            // filter method matches the one the tree holds.
            if (AssemblyTreeControl.TreeVisibilityFilter == new Func<ITreeObject, bool>(SimpleTreeFilters.ExcludeDeleted))
            {
                hidden = "deleted entities not shown";
            }
            else if (AssemblyTreeControl.TreeVisibilityFilter == new Func<ITreeObject, bool>(SimpleTreeFilters.ExcludeHidden))
            {
                hidden = "hidden entities not shown";
            }
            else if (AssemblyTreeControl.TreeVisibilityFilter != null)
            {
                hidden = "custom filter";
            }
            else
            {
                hidden = "";
            }

            // A count of zero produces no text, so the title omits the selection part.
            string selected = selcount == 0 ? "" : selcount + " selected";

            string title;
            // Example: 2 selected with ExcludeHidden active gives "Product Structure (2 selected;
            // hidden entities not shown)".
            if (selected == "" && hidden == "")
            {
                title = "Product Structure";
            }
            else if (selected != "" && hidden != "")
            {
                title = "Product Structure (" + selected + "; " + hidden + ")";
            }
            else
            {
                // Only one of the two parts is non-empty here, so joining them gives just that
                // part.
                title = "Product Structure (" + selected + hidden + ")";
            }

            _mainWindowModel.ProductStructureTitle = title;
        }

        public bool IsLicensed()
        {
            return CoreLicenseManager.AreBitsEnabled(Bit);
        }

        private void onCoreException(object sender, UnhandledExceptionEventArgs e)
        {
            try
            {
                // If the exception object is not an Exception, this cast throws, and the finally
                // block still exits the process.
                var exception = (Exception)e.ExceptionObject;
                LoggingDocument.Instance.Log(LoggingLevel.fatal, "fatal",
                    string.Format(System.Globalization.CultureInfo.InvariantCulture,
                        "Shutting down Core Workstation due to exception '{0}'",
                        exception));

                string msg = "An unrecoverable error has occurred in Core Workstation. The details are shown below and in the Windows Application Event Log. Please send this information to support@vendor.example. Core Workstation will now shut down.\r\n\r\n" + exception.Message + "\r\n\r\n" + exception.StackTrace;
                MessageBox.Show(msg,
                    "Core Workstation", MessageBoxButton.OK,
                    MessageBoxImage.Error);
                InternalShutDown();
            }
            finally
            {
                // Runs even if logging, the message box or InternalShutDown throws, so the process
                // always terminates with exit code 1.
                Environment.Exit(1);
            }
        }

        private object GetAttributeValue(IDynamicObject obj, DynamicAttributeId attr)
        {
            return workspace.GetOfflineValue(obj, attr);
        }

        private void setTreeData(BindingList<ITreeObject> data)
        {
            AssemblyTreeControl.DataSource = data;
        }

        /// <summary>
        /// Takes and ignores a parameter and raises the selection handler with null event
        /// arguments.
        /// </summary>
        private void notifyUpdateSelection(object parameter)
        {
            onSelectionChanged(this, null);
        }

        /// <summary>
        /// Refreshes only the title and leaves the inspector and annotations untouched.
        /// </summary>
        private void notifyUpdateProductStructureTitle(object parameter)
        {
            onUpdateSelection(this, null);
        }

        private void createProgressWindow(Func<Tuple<string, double>> getProgress)
        {
            // In batch mode, or before the window has loaded, no dialog is shown. The calling
            // thread polls every 10 ms until the progress value in Item2 reaches 100.
            if (_IsBatchMode || !IsLoaded)
            {
                while (getProgress().Item2 < 100)
                {
                    System.Threading.Thread.Sleep(10);
                }

                return;
            }

            Window dlg = new ProgressWindow(getProgress);
            dlg.Owner = this;
            // ShowDialog blocks until the progress window closes, and the owner keeps the dialog
            // in front of this window.
            dlg.ShowDialog();
        }
    }
}
