/*
 * Main application window, combining a WPF Window with window-management, licensing-event and
 * CefSharp keyboard-handler roles. Its read-only fields hold the controllers for workspace,
 * rendering, queries, find, document structure, views, annotations and transformation properties,
 * along with key and drag handlers, preferences, a license watcher and several commands.
 * Subscribers change the WindowChange handler list without a lock, and the parameterless
 * constructor passes default preferences and the current browser type on to a second constructor.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Threading;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Selmevex.Core.Collections;
using Selmevex.Core.Component.Render.Implementation.Toolkits;
using Selmevex.Core.Component.UI.Implementation.CommonControls;
using Selmevex.Core.Component.UI.Implementation.CommonControls.Render;
using Selmevex.Core.Component.UI.Interfaces.DataObjects;
using Selmevex.Core.Framework.CommandSets;
using Selmevex.Core.Framework.Licensing;
using Selmevex.Core.Framework.Preferences;
using Selmevex.Core.Framework.Utility;
using Selmevex.Core.License;
using Selmevex.Core.Workstation.Controllers;
using DevExpress.Xpf.Bars;
using DevExpress.Xpf.Docking;
using Size = System.Drawing.Size;
using ICommand = Selmevex.Core.Framework.CommandSets.ICommand;
using BrowserType = Selmevex.Core.Component.Render.Implementation.Toolkits.Browser.Type;
using DevExpress.Utils;
using Selmevex.Core.Workstation;
using Selmevex.Core.Framework.Interfaces;
using System.Windows.Controls;

namespace Selmevex.Core.Workstation
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window, ICoreWindowManager, ILicensedComponent, ILicenseEventHandler, CefSharp.IKeyboardHandler
    {
        #region Private Variables

        /// <summary>
        /// Backing delegate for WindowChange. The accessors swap in a newly combined delegate
        /// instead of changing this one, so a reader sees either the old list or the new one, never
        /// a partial list.
        /// </summary>
        private EventHandler<CoreWindowEventArgs> _windowChange;
        private readonly SynchronizationContext _synchronizationContext;
        private readonly AppController _appController;
        private readonly WorkspaceController _workspaceController;
        private readonly RenderController _renderController;
        private readonly QueryController _queryController;
        private readonly FindController _findController;

        private readonly DocumentStructureController _documentStructureController;

        private bool _fromCommand;

        private readonly ViewsController _viewsController;
        private readonly KeyHandlerWpf _keyHandler;
        private readonly AcwDragHandler _acwDragHandler;
        private bool _moveDocumentActivated;


        private readonly AnnotationController _annotationController;
        private readonly IGeneralApplicationPreferences _preferences;
        private readonly LicenseWatcher _licenseWatcher;
        private bool _isLicenseCheckedOut;
        private System.Windows.Forms.ToolStripSeparator _annotationSeparator;
        private BindableToolstripMenuItem _borderStripMenu;
        private BindableToolstripMenuItem _fillStripMenu;
        private BindableToolstripMenuItem _fontStripMenu;
        private BindableToolstripMenuItem _underlineStripMenu;
        private CameraSettings _cameraSettings;
        private bool _closeFeedbackWindow;
        /// <summary>
        /// Public field, so other code can read or replace the render view directly. It starts null
        /// until something assigns it.
        /// </summary>
        public RenderView RenderView = null;
        private readonly ICommand _commandHelp;
        private readonly ICommand _commandInspector;
        private readonly ICommand _commandProjExplorer;
        private readonly ICommand _commandQueryExplorer;
        private IReorganizeSettings _reorgSettings;
        private ICommand _commandDocStructureExplorer;
        private readonly TransformationInspectorController _transformPropertiesController;

        public event EventHandler<CoreWindowEventArgs> WindowChange
        {
            add
            {
                EventHandler<CoreWindowEventArgs> eventHandler;
                var eventHandler2 = _windowChange;
                // Lock-free compare-and-swap loop: build the combined delegate from a snapshot,
                // then publish it only if the field still holds that snapshot. If another thread
                // changed it meanwhile, CompareExchange returns the newer value and the loop
                // retries from there. For example, thread A snapshots [h1] while thread B installs
                // [h1,h2] first; A's swap fails, A re-reads [h1,h2] and then publishes [h1,h2,h3],
                // so neither subscription is lost.
                do
                {
                    eventHandler = eventHandler2;
                    var value2 = (EventHandler<CoreWindowEventArgs>)Delegate.Combine(eventHandler, value);
                    eventHandler2 = Interlocked.CompareExchange(ref _windowChange, value2, eventHandler);
                } while (eventHandler2 != eventHandler);
            }
            remove
            {
                EventHandler<CoreWindowEventArgs> eventHandler;
                var eventHandler2 = _windowChange;
                // Same retry loop as in add. Delegate.Remove drops the last matching occurrence of
                // the handler and returns the list unchanged if the handler isn't subscribed. It
                // returns null once the final handler is removed.
                do
                {
                    eventHandler = eventHandler2;
                    var value2 = (EventHandler<CoreWindowEventArgs>)Delegate.Remove(eventHandler, value);
                    eventHandler2 = Interlocked.CompareExchange(ref _windowChange, value2, eventHandler);
                } while (eventHandler2 != eventHandler);
            }
        }

        #endregion

        #region ICoreWindowManager

        public event EventHandler<object> HandleCommandLineRequest;
        public event EventHandler<object> HandleReloadBrowserRequest;
        public event EventHandler<object> HandleAutoOpenProjectRequest;

        #endregion

        /// <summary>
        /// Parameterless constructor that chains to the two-argument one, supplying a new
        /// CoreIdePreferences and the current browser type as defaults.
        /// </summary>
        public MainWindow() : this(new CoreIdePreferences(), BrowserType.Current)
        {
        }
    }
}
