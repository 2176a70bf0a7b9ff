/*
 * Publishes the current CAD document to a remote content server. It checks the license, then opens
 * a modal publishing window that keeps testing the server connection while it is open. On Publish
 * it exports the document on a background thread and appends the export arguments to the script
 * document. Settings move from a preferences object into the window's view model when the window
 * opens, and back into a fresh preferences object each time a connection check, schema fetch,
 * template choice or export needs them. The window, uploader, timer and preferences come from
 * factory delegates exposed as virtual properties, and the publishing work runs from OnPreExecute
 * while the script-level entry points throw.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Windows.Interop;
using System.Windows.Media;
using Selmevex.Core.Component.Caching.Implementation.Manager;
using Selmevex.Core.Component.Caching.Interfaces.Manager;
using Selmevex.Core.Component.Cad.Implementation.Formats;
using Selmevex.Core.Component.Cad.Implementation.Formats.MBEWebFormat;
using Selmevex.Core.Component.UI.Implementation.CommonControls;
using Selmevex.Core.Component.UI.Interfaces.DataObjects;
using Selmevex.Core.Framework.CommandSets;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Documents.Script;
using Selmevex.Core.Framework.Documents.Script.CommandArgs;
using Selmevex.Core.Framework.Documents.Script.Commands;
using Selmevex.Core.Framework.Factory;
using Selmevex.Core.Framework.Formats;
using Selmevex.Core.Framework.Licensing;
using Selmevex.Core.Framework.Logging;
using Selmevex.Core.Framework.Logging.Documents;
using Selmevex.Core.Framework.Utility;

namespace Selmevex.Core.Workstation.LegacyCommands
{
    public class PublishToMBEWebCommand : CoreCommand
    {
        /// <summary>
        /// Script document that this command watches. Its DocumentModified event recomputes
        /// CanExecute, and a successful publish appends the export arguments to it.
        /// </summary>
        private ICadScriptDocument _cadScriptDocument;
        /// <summary>
        /// Renderer supplied through the RenderView parameter. It must be set before a publish
        /// runs, because the background export action suppresses and resumes its repaint.
        /// </summary>
        private ICoreRenderer _coreRenderer;

        /// <summary>
        /// Each factory field is filled once per instance from the matching static default. The
        /// virtual properties below return these fields, so a subclass can hand out different
        /// factories.
        /// </summary>
        private readonly Func<IMBEWebServices> _CreateUploader = DefaultCreateUploaderFunc();
        private readonly Func<IDispatcherTimer> _CreateTimer = DefaultCreateTimerFunc();
        private readonly Func<IMBEWebPublishingWindow> _CreateWindow = DefaultCreateWindowFunc();
        private readonly Func<IMBEWebExportPreferences> _CreateMBEWebExportPreferences = DefaultCreateMBEWebExportPreferencesFunc();

        public PublishToMBEWebCommand() : base("Publish to Selmevex Collaborate...", "Publishes to your Selmevex Collaborate server.")
        {
        }

        public override string CommandName
        {
            get { return "ExportToMBEWeb"; }
        }

        public override ExecutionType PreferredExecutionMode
        {
            get { return ExecutionType.BackgroundWorkerThread; }
        }

        /// <summary>
        /// Cleared after a publish succeeds, because the script document has then gained a new
        /// command argument.
        /// </summary>
        [CoreCommandParameter("IsProjectSaved", "IsProjectSaved")]
        public bool IsProjectSaved { get; set; }

        [CoreCommandParameter("RenderView", "RenderView")]
        public ICoreRenderer RenderViewParameter
        {
            set { _coreRenderer = value; }
        }

        /// <summary>
        /// Moves the DocumentModified subscription from the old document to the new one, so only
        /// the current document drives CanExecute. Setting null leaves no subscription and makes
        /// CanExecute false.
        /// </summary>
        [CoreCommandParameter("Recipe", "Recipe")]
        public ICadScriptDocument CadScriptDocument
        {
            set
            {
                if (_cadScriptDocument != null)
                    _cadScriptDocument.DocumentModified -= CadScriptDocument_DocumentModified;
                _cadScriptDocument = value;
                if (_cadScriptDocument != null)
                    _cadScriptDocument.DocumentModified += CadScriptDocument_DocumentModified;

                // The handler ignores both arguments, so calling it with nulls makes CanExecute
                // reflect the new document straight away instead of waiting for the first
                // modification.
                CadScriptDocument_DocumentModified(null, null);
            }
        }

        private void CadScriptDocument_DocumentModified(object sender, EventArgs e)
        {
            // True only when a script document is set and the CAD document has a product
            // containing data. The null-conditional guards a missing CAD document, and each CADDoc
            // access asks the factory again.
            CanExecute = _cadScriptDocument != null && CADDoc?.GetProduct() != null && CADDoc.GetProduct().HasAnyData;
        }

        private ICadDocument CADDoc
        {
            // Not cached: every read asks the factory singleton, so callers always see whatever
            // CAD document is current at that moment.
            get { return CoreToolkitFactory.Instance.GetCadDocument(); }
        }

        public override ICommandArgs CreateCommandArgs()
        {
            // This command has no script arguments of its own; it runs only through the
            // interactive OnPreExecute path.
            throw new NotSupportedException();
        }

        public override ICommandOutputArgs ExecuteCommand(IScriptDocument scriptDocument, IEnumerable<ICommandArgs> argsList,
                                                           ProgressTracker progressTracker, bool refreshErrorChecking = true)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Returns true only when the user completed a publish in the window. Returning false
        /// cancels the command, as happens when the license is missing, there is no CAD document,
        /// or the dialog is closed any other way.
        /// </summary>
        protected override bool OnPreExecute(IUserInputService userInputService, object commandParameter = null)
        {
            // The license check comes first, so users without the enterprise bit see the
            // information message and no window is created.
            if (!CoreLicenseManager.AreBitsEnabled(CoreLicenseManager.LicensingBits.EnterpriseLicense)) //not enterprise
            {
                userInputService.ShowInformationMessage(
                                                        "An enterprise license is required for Selmevex Collaborate publishing.\r\n" +
                                                        "Selmevex Collaborate is cloud software that is installed on-premise. Selmevex Collaborate provides ubiquitous access to technical content and collaboration to knowledge workers throughout the enterprise and supply chain.\r\n" +
                                                        "Please contact sales@vendor.example to learn more.");
                return false; //cancel execution
            }

            if (CADDoc == null)
                return false;

            // The first preferences instance seeds the view model. The factory itself is also
            // passed so the window can build fresh preferences from the current view model state
            // whenever it needs them.
            MBEWebPublishingViewModel viewModel = ShowMbeWebPublishingWindow(CADDoc, userInputService, CreateMBEWebExportPreferences(),
                                                                             CreateMBEWebExportPreferences, CreateWindow, CreateUploader, CreateTimer, PublishAction,
                                                                             true, "Publish", out bool? result);
            // Settings are saved only when the user both published and chose to save settings. The
            // view model is written into a newly obtained preferences object, and that object is
            // then saved.
            if (result == true && viewModel.SaveSettings)
            {
                PutViewModelIntoPreferences(viewModel, CreateMBEWebExportPreferences()).Save();
            }
            // A null dialog result, meaning no explicit outcome, counts as not published.
            return result ?? false;
        }

        /// <summary>
        /// Static, so other callers can reuse the window with their own factories, publish action
        /// and button text. It blocks until the modal window closes, reports ShowDialog's value
        /// through result, and returns the view model so the caller can read the final state.
        /// </summary>
        public static MBEWebPublishingViewModel ShowMbeWebPublishingWindow(ICadDocument cadDocument, IUserInputService userInputService, IMBEWebExportPreferences existingPreferences,
            Func<IMBEWebExportPreferences> createNewPreferencesFunc, Func<IMBEWebPublishingWindow> createWindowFunc,
            Func<IMBEWebServices> createUploaderFunc, Func<IDispatcherTimer> createTimerFunc, Action<IUserInputService, MBEWebPublishingViewModel, IMBEWebPublishingWindow> publishAction,
            bool showSaveSettingsOption, string publishButtonText, out bool? result)
        {
            IMBEWebPublishingWindow window = createWindowFunc();
            // The window's DataContext must already be an MBEWebPublishingViewModel; the cast
            // throws otherwise.
            MBEWebPublishingViewModel viewModel = (MBEWebPublishingViewModel) window.DataContext;
            viewModel.ShowSaveSettings = showSaveSettingsOption;
            viewModel.PublishButtonText = publishButtonText;
            // Starting at false lets the first timer tick begin a connection check.
            viewModel.CheckingConnectionStatus = false;

            // Shared through closures by the timer tick and the PropertyChanged handler. It is
            // non-null only while a connection check is running.
            CancellationTokenSource testCancellationTokenSource = null;
            // Set when the server URL, login or password changes, so a check that finishes after
            // such an edit throws away its now-stale result.
            bool serverSettingsChanged = false;

            // The view model is loaded before the PropertyChanged handler is attached further
            // down. That way, filling in the URL, login and password here does not count as a user
            // edit.
            SetViewModelProperties(viewModel, existingPreferences);
            viewModel.Has3DData = cadDocument.Has3DData;
            viewModel.HasNon3DData = cadDocument.HasNon3DData;

            // Publish is enabled only after a successful connection check and while no schema load
            // is in progress.
            viewModel.PublishCommand = new SmartCommand<MBEWebPublishingViewModel>(viewModel,
                                                                                   (_) => viewModel.ConnectionGood && !viewModel.IsLoadingSchema,
                                                                                   (_) => publishAction(userInputService, viewModel, window));

            // Closes without setting DialogResult to true, so the caller does not treat the
            // outcome as a publish.
            viewModel.CancelCommand = new DumbCommand(() => { window.Close(); });

            // The template chooser receives preferences built from the current, possibly unsaved,
            // view model, so it uses whatever server settings are on screen. Its return value
            // replaces TemplateId.
            viewModel.SelectTemplateCommand = new DumbCommand(() =>
                                           {
                                               IMBEWebExportPreferences preferences = PutViewModelIntoPreferences(viewModel, createNewPreferencesFunc());
                                               MBEWebTemplateChooser chooser = new MBEWebTemplateChooser();
                                               viewModel.TemplateId = chooser.ChooseTemplate(preferences, viewModel.TemplateId);
                                           });

            viewModel.ChooseAttachmentsCommand = new DumbCommand(() =>
                                              {
                                                  // The current attachments are wrapped for the
                                                  // editor. The set it returns replaces both the view
                                                  // model's list and its summary text.
                                                  FileAttachments attachments = new FileAttachments(viewModel.Attachments, true);
                                                  AttachmentsEditor editor = new AttachmentsEditor();
                                                  attachments = editor.ChooseAttachments(attachments);

                                                  UpdateAttachments(viewModel, attachments);
                                              });

            // Fetching the schema needs a good connection, like Publish. GetSchema then sets
            // IsLoadingSchema, which disables both commands until the fetch finishes.
            viewModel.GetSchemaCommand = new SmartCommand<MBEWebPublishingViewModel>(viewModel,
                                                                                     (_) => viewModel.ConnectionGood && !viewModel.IsLoadingSchema,
                                                                                     async (_) => await GetSchema(viewModel, userInputService, createUploaderFunc, createNewPreferencesFunc));

            viewModel.PropertyChanged += (s, e) =>
                                         {
                                             // Editing the URL, login or password invalidates the
                                             // connection. The connection is marked bad, the
                                             // change is flagged, and any running check is
                                             // cancelled. The next tick then starts a new check
                                             // with the edited settings.
                                             if (e.PropertyName == nameof(MBEWebPublishingViewModel.ServerUrl) ||
                                                 e.PropertyName == nameof(MBEWebPublishingViewModel.UploadLogin) ||
                                                 e.PropertyName == nameof(MBEWebPublishingViewModel.UploadPassword))
                                             {
                                                 serverSettingsChanged = true;
                                                 viewModel.ConnectionGood = false;
                                                 testCancellationTokenSource?.Cancel(true);
                                             }
                                         };

            IDispatcherTimer timer = createTimerFunc();
            // Polls every 500 milliseconds while the dialog is open.
            timer.Interval = new TimeSpan(0, 0, 0, 0, 500);
            timer.Tick += async (s, e) =>
                          {
                              // A check starts only when the connection is not yet good and no
                              // check is running. Once the connection is good, ticks do nothing
                              // until a server setting changes.
                              if (!viewModel.ConnectionGood && !viewModel.CheckingConnectionStatus)
                              {
                                  testCancellationTokenSource = new CancellationTokenSource();
                                  viewModel.CheckingConnectionStatus = true;
                                  try
                                  {
                                      // Cleared before the settings are snapshotted, so any edit
                                      // made during the await below will be detected.
                                      serverSettingsChanged = false;
                                      IMBEWebServices mbeWebServices = createUploaderFunc();
                                      IMBEWebExportPreferences preferences = PutViewModelIntoPreferences(viewModel, createNewPreferencesFunc());
                                      IOutputArgs connectionResult = await mbeWebServices.CheckConnectionAsync(preferences, testCancellationTokenSource.Token);
                                      // If settings changed during the await, the result is
                                      // dropped. ConnectionGood stays false, as the handler set
                                      // it, so a later tick checks again with the new settings.
                                      if (!serverSettingsChanged)
                                      {
                                          viewModel.ConnectionGood = connectionResult.Success;
                                          viewModel.ConnectionStatus = connectionResult.ErrorMessage;
                                      }
                                  }
                                  finally
                                  {
                                      // Runs whether the check succeeded, failed or was cancelled,
                                      // so a later tick can start another check.
                                      viewModel.CheckingConnectionStatus = false;
                                      testCancellationTokenSource.Dispose();
                                      // Nulling the source makes the PropertyChanged handler's
                                      // conditional Cancel do nothing when no check is running.
                                      testCancellationTokenSource = null;
                                  }
                              }
                          };

            timer.Start();

            result = window.ShowDialog();
            // Stopped only after the modal dialog returns, so no connection checks run once the
            // window is closed.
            timer.Stop();

            return viewModel;
        }

        /// <summary>
        /// Replaces the view model's content properties with the schema the server returns.
        /// Failures are shown to the user rather than rethrown, and IsLoadingSchema is reset in
        /// every case.
        /// </summary>
        private static async System.Threading.Tasks.Task GetSchema(MBEWebPublishingViewModel viewModel, IUserInputService userInputService,
                                                                   Func<IMBEWebServices> createUploaderFunc, Func<IMBEWebExportPreferences> createNewPreferencesFunc)
        {
            viewModel.IsLoadingSchema = true;
            try
            {
                IMBEWebServices mbeWebServices = createUploaderFunc();
                IMBEWebExportPreferences preferences = PutViewModelIntoPreferences(viewModel, createNewPreferencesFunc());
                IEnumerable<NameValuePair> contentProperties = await mbeWebServices.GetContentPropertySchemaAsync(preferences);
                // The list is cleared only after the fetch succeeds, so a failed request leaves
                // the existing properties in place.
                viewModel.ContentProperties.Clear();
                viewModel.ContentProperties.AddRange(contentProperties);
            }
            catch (Exception e)
            {
                userInputService.ShowErrorMessage(e.Message, "Unable to retrieve the metadata schema from Selmevex Collaborate.");
            }
            finally
            {
                viewModel.IsLoadingSchema = false;
            }
        }

        protected virtual Func<IMBEWebServices> CreateUploader
        {
            get { return _CreateUploader; }
        }

        public static Func<IMBEWebServices> DefaultCreateUploaderFunc()
        {
            return () => new MBEWebServices();
        }

        protected virtual Func<IDispatcherTimer> CreateTimer
        {
            get { return _CreateTimer; }
        }

        public static Func<IDispatcherTimer> DefaultCreateTimerFunc()
        {
            return () => new DispatcherTimerWrapper();
        }

        protected virtual Func<IMBEWebPublishingWindow> CreateWindow
        {
            get { return _CreateWindow; }
        }

        public static Func<IMBEWebPublishingWindow> DefaultCreateWindowFunc()
        {
            return () =>
                   {
                       MBEWebPublishingWindow window = new MBEWebPublishingWindow();
                       // Uses WindowInteropHelper's Owner to make the process's main window handle
                       // the owner of the new WPF window.
                       WindowInteropHelper interopHelper = new WindowInteropHelper(window) {Owner = Process.GetCurrentProcess().MainWindowHandle};
                       return window;
                   };
        }

        protected virtual Func<IMBEWebExportPreferences> CreateMBEWebExportPreferences
        {
            get { return _CreateMBEWebExportPreferences; }
        }

        public static Func<IMBEWebExportPreferences> DefaultCreateMBEWebExportPreferencesFunc()
        {
            return () =>
                   {
                       // The cast throws if the MBEWeb format's export preferences do not
                       // implement IMBEWebExportPreferences.
                       return (IMBEWebExportPreferences) CoreToolkitFactory.Instance
                                                                            .GetFormat(FormatIds.MBEWebFormat).ExportPreferences;
                   };
        }

        /// <summary>
        /// Instance overload used by the Publish command. It binds this command's preferences
        /// factory.
        /// </summary>
        private void PublishAction(IUserInputService userInputService, MBEWebPublishingViewModel viewModel, IMBEWebPublishingWindow window)
        {
            PublishAction(userInputService, viewModel, window, CreateMBEWebExportPreferences);
        }

        /// <summary>
        /// First checks that every required content property has a value. If so, it exports in the
        /// background and turns the result into a message. The window closes with DialogResult true
        /// only when no message remains, and the arguments are recorded in the script document only
        /// in that case.
        /// </summary>
        private void PublishAction(IUserInputService userInputService, MBEWebPublishingViewModel viewModel, IMBEWebPublishingWindow window,
            Func<IMBEWebExportPreferences> createNewPreferencesFunc)
        {
            (string errorMessage, string caption) = GetErrorMessage(viewModel);
            // Stays null when validation fails. The export is then skipped, and
            // FinishWithoutPublish only shows the error without running the action that would
            // record these arguments.
            ExportCmdArgs args = null;

            if (string.IsNullOrEmpty(errorMessage))
            {
                string outputId = null;
                IOutputArgs result = null;

                // The arguments are built from the view model on the calling thread, before the
                // background action reads them.
                args = CreateExportArgs(viewModel, createNewPreferencesFunc);
                Action<ProgressTracker> myAction = progressTracker =>
                                  {
                                      // Repaint is suppressed for the whole export and resumed in
                                      // the finally block, even when the export throws.
                                      _coreRenderer.SuppressRepaint();
                                      try
                                      {
                                          // When caching is on, cached documents are flushed
                                          // before exporting. A failed flush is only logged and
                                          // the export still goes ahead.
                                          if (CoreCacheManager.Instance.GetCacheMode() != ECacheMode.eCachingOff &&
                                              !CoreCacheManager.Instance.FlushCacheDocuments())
                                          {
                                              LoggingDocument.Instance.Log(LoggingLevel.eError, "error",
                                                                           "Error flushing cache documents in export command");
                                          }
                                          // The output id is captured by the closure and read
                                          // after the background run completes.
                                          result = ImportExportFileHelpers.ExportFile(CADDoc, args, progressTracker, out outputId);
                                      }
                                      finally
                                      {
                                          _coreRenderer.ResumeRepaint();
                                      }
                                  };
                // An exception from the background run becomes a failed result carrying the
                // exception's message.
                Exception exception = ExecuteInBackgroundThread(myAction, userInputService, out _);
                if (exception != null)
                {
                    result = new CoreCommandOutputArgs
                             {
                                     Success = false,
                                     ErrorMessage = exception.Message
                             };
                }

                // Set the contentId in args in case a client needs to retreive it
                if (result?.Success == true)
                {
                    args.SetOption("ContentId", outputId);
                }

                // Even a successful result with a non-empty ErrorMessage is shown, captioned
                // "Publish Warning". In that case FinishWithoutPublish only displays the message,
                // and the window stays open without recording the arguments.
                errorMessage = result.ErrorMessage;
                caption = result.Success ? "Publish Warning" : "Publish Error";
            }

            // With no message, the action appends the export arguments to the script document and
            // marks the project unsaved before the window closes.
            FinishWithoutPublish(userInputService, window, errorMessage, caption, () =>
                                                                                  {
                                                                                      _cadScriptDocument.AddCommandArg(args);
                                                                                      IsProjectSaved = false;
                                                                                  });
        }

        /// <summary>
        /// Public variant that validates only. It closes the window with DialogResult true when all
        /// required content properties are filled, and otherwise shows which are missing.
        /// </summary>
        public static void FinishWithoutPublish(IUserInputService userInputService, MBEWebPublishingViewModel viewModel,
                                                IMBEWebPublishingWindow window)
        {
            (string error, string caption) = GetErrorMessage(viewModel);
            FinishWithoutPublish(userInputService, window, error, caption, () => { });
        }

        /// <summary>
        /// With an error, this shows the message and leaves the window open so the user can correct
        /// it. Otherwise it runs the action first, then sets DialogResult to true and closes.
        /// </summary>
        private static void FinishWithoutPublish(IUserInputService userInputService, IMBEWebPublishingWindow window,
                                                 string error, string caption, Action action)
        {
            if (!string.IsNullOrEmpty(error))
            {
                userInputService.ShowErrorMessage(error, caption);
            }
            else
            {
                action();

                window.DialogResult = true;
                window.Close();
            }
        }

        /// <summary>
        /// Collects the names of required content properties whose value is null or empty. The
        /// message is null when none are missing, though the caption is always returned.
        /// </summary>
        private static (string, string) GetErrorMessage(MBEWebPublishingViewModel viewModel)
        {
            string errorMessage = null;
            string caption = "Missing content property";

            string[] nonNullProperties = (from p in viewModel.ContentProperties
                                          where p.IsRequired && string.IsNullOrEmpty(p.Value)
                                          select p.Name).ToArray();
            if (nonNullProperties.Length == 1)
            {
                errorMessage = "The content property '" + nonNullProperties[0] + "' is required.";
            }
            else if (nonNullProperties.Length > 1)
            {
                // Joins the names with commas, each in quotes. For example, A, B and C build up
                // from the empty seed as 'A', then 'A', 'B', then 'A', 'B', 'C', giving "The
                // content properties 'A', 'B', 'C' are required."
                errorMessage = "The content properties " +
                               nonNullProperties.Aggregate("", (text, p) => text == "" ? "'" + p + "'" : "" + text + ", '" + p + "'") +
                               " are required.";
            }

            return (errorMessage, caption);
        }

        /// <summary>
        /// Replaces the view model's attachment list and refreshes its summary text from
        /// FileAttachments.ToString.
        /// </summary>
        private static void UpdateAttachments(MBEWebPublishingViewModel viewModel, FileAttachments attachments)
        {
            viewModel.Attachments.Clear();
            viewModel.Attachments.AddRange(attachments.Files);
            viewModel.AttachmentsText = attachments.ToString();
        }

        /// <summary>
        /// Copies each stored preference into the view model. PutViewModelIntoPreferences does the
        /// reverse, so a new setting must be added to both methods.
        /// </summary>
        private static void SetViewModelProperties(MBEWebPublishingViewModel viewModel, IMBEWebExportPreferences mbeWebExportPreferences)
        {
            
            try
            {
                // A null or malformed stored URL makes the Uri constructor throw. The catch then
                // substitutes a placeholder URL for the user to replace.
                viewModel.ServerUrl = new Uri(mbeWebExportPreferences.ServerBaseUrl);
            }
            catch
            {
                viewModel.ServerUrl = new Uri("https://YOUR_SERVER_NAME");
            }
            viewModel.UploadLogin = mbeWebExportPreferences.ServerUsername;
            // The view model holds the password as a SecureString, while the preferences hold it
            // as a plain string.
            viewModel.UploadPassword = mbeWebExportPreferences.ServerPassword.ConvertToSecureString();
            viewModel.ServerTimeout = mbeWebExportPreferences.ServerTimeout;
            viewModel.EnableFullCertificateValidation = mbeWebExportPreferences.EnableFullCertificateValidation;
            viewModel.ContentName = mbeWebExportPreferences.DocumentName;
            viewModel.ContentDescription = mbeWebExportPreferences.DocumentDescription;
            viewModel.ContentProperties.AddRange(mbeWebExportPreferences.DocumentProperties);
            viewModel.TemplateId = mbeWebExportPreferences.TemplateId;
            UpdateAttachments(viewModel, mbeWebExportPreferences.Attachments);
            // Converts the System.Drawing color to a WPF color channel by channel, alpha included.
            viewModel.CrossSectionCapColor = System.Windows.Media.Color.FromArgb(mbeWebExportPreferences.CrossSectionCapColor.A, mbeWebExportPreferences.CrossSectionCapColor.R, mbeWebExportPreferences.CrossSectionCapColor.G,
                                                mbeWebExportPreferences.CrossSectionCapColor.B);
            viewModel.MinimumPacketDownloadSizeInKilobytes = mbeWebExportPreferences.MinimumPacketDownloadSizeInKilobytes;
            viewModel.UsePartOccurrenceColor = mbeWebExportPreferences.UsePartOccurrenceColor;
            viewModel.ImageQuality = mbeWebExportPreferences.ImageQuality;
            viewModel.PointFont = mbeWebExportPreferences.PointFont;
            viewModel.AppendWhenRepublishing = mbeWebExportPreferences.AppendWhenRepublishing;
            viewModel.PopupCalloutAttributes = mbeWebExportPreferences.PopupCalloutAttributes;
            viewModel.PopupCalloutAssembly = mbeWebExportPreferences.PopupCalloutAssembly;
            viewModel.XAxisLabel = mbeWebExportPreferences.XAxisLabel;
            viewModel.YAxisLabel = mbeWebExportPreferences.YAxisLabel;
            viewModel.ZAxisLabel = mbeWebExportPreferences.ZAxisLabel;
            viewModel.UnitOfMeasurement = mbeWebExportPreferences.UnitOfMeasurement;
            viewModel.RemoveUndesiredIllustrationLines = mbeWebExportPreferences.RemoveUndesiredIllustrationLines;
        }

        /// <summary>
        /// Writes every view model field into the given preferences object and returns that same
        /// object. Callers in this class pass an instance freshly obtained from their factory.
        /// </summary>
        public static IMBEWebExportPreferences PutViewModelIntoPreferences(MBEWebPublishingViewModel viewModel, IMBEWebExportPreferences preferences)
        {
            
            // A null server URL is stored as null.
            preferences.ServerBaseUrl = viewModel.ServerUrl?.ToString();
            preferences.ServerUsername = viewModel.UploadLogin;
            preferences.ServerPassword = viewModel.UploadPassword.ConvertToUnsecureString();
            preferences.ServerTimeout = (UInt16) viewModel.ServerTimeout;
            preferences.EnableFullCertificateValidation = viewModel.EnableFullCertificateValidation;
            preferences.DocumentName = viewModel.ContentName;
            preferences.DocumentDescription = viewModel.ContentDescription;
            // The list is cleared before refilling, so the stored properties mirror the view model
            // exactly, and removed entries do not linger.
            preferences.DocumentProperties.Clear();
            foreach (NameValuePair documentProperty in viewModel.ContentProperties)
            {
                preferences.DocumentProperties.Add(documentProperty);
            }
            preferences.TemplateId = viewModel.TemplateId;
            preferences.Attachments = new FileAttachments(viewModel.Attachments, true);

            // Converts the WPF color back to a System.Drawing color, the reverse of the conversion
            // in SetViewModelProperties.
            preferences.CrossSectionCapColor = System.Drawing.Color.FromArgb(viewModel.CrossSectionCapColor.A, viewModel.CrossSectionCapColor.R, viewModel.CrossSectionCapColor.G, viewModel.CrossSectionCapColor.B);
            preferences.MinimumPacketDownloadSizeInKilobytes = viewModel.MinimumPacketDownloadSizeInKilobytes;
            preferences.UsePartOccurrenceColor = viewModel.UsePartOccurrenceColor;
            preferences.ImageQuality = viewModel.ImageQuality;
            preferences.PointFont = viewModel.PointFont;
            preferences.AppendWhenRepublishing = viewModel.AppendWhenRepublishing;
            preferences.PopupCalloutAttributes = viewModel.PopupCalloutAttributes;
            preferences.PopupCalloutAssembly = viewModel.PopupCalloutAssembly;
            preferences.XAxisLabel = viewModel.XAxisLabel;
            preferences.YAxisLabel = viewModel.YAxisLabel;
            preferences.ZAxisLabel = viewModel.ZAxisLabel;
            preferences.UnitOfMeasurement = viewModel.UnitOfMeasurement;
            preferences.RemoveUndesiredIllustrationLines = viewModel.RemoveUndesiredIllustrationLines;
            return preferences;
        }

        /// <summary>
        /// Builds export arguments for the MBEWeb format. Preference options are mapped onto the
        /// arguments, and the content properties are attached as a separate, de-duplicated option.
        /// </summary>
        private ExportCmdArgs CreateExportArgs(MBEWebPublishingViewModel viewModel, Func<IMBEWebExportPreferences> createPreferencesFunc)
        {
            ExportCmdArgs args = new ExportCmdArgs("ExportCmd")
                                 {
                                         SpecifiedFormatId = FormatIds.MBEWebFormat,
                                         Filename = "MBEWeb"
                                 };

            IMBEWebExportPreferences mbeWebExportPreferences = PutViewModelIntoPreferences(viewModel, createPreferencesFunc());

            // write prefs to args
            PreferenceOptionMapper.SetOptionsFromPreferences(args, mbeWebExportPreferences);
            NameValuePairs props = new NameValuePairs();
            foreach (NameValuePair nvp in viewModel.ContentProperties)
            {
                // Unnamed properties are skipped. A null value is replaced with an empty string on
                // the pair object itself, so the view model's entry changes too.
                if (!string.IsNullOrEmpty(nvp.Name))
                {
                    if (nvp.Value == null) nvp.Value = "";
                    // The first entry with a given name wins. For example, ("Part", "1") followed
                    // by ("Part", "2") keeps only ("Part", "1").
                    if (props.All(e => e.Name != nvp.Name))
                    {
                        props.Add(nvp);
                    }
                }
            }
            args.SetOption("ContentProperties", props);

            return args;
        }

        /// <summary>
        /// Left empty because the export runs from the publishing window during OnPreExecute.
        /// </summary>
        protected override void OnExecute(ProgressTracker progressTracker, object commandParameter)
        {
        }

        protected override void OnPostExecute(IUserInputService userInputService)
        {
        }
    }
}
