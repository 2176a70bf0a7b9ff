/*
 * Hosts the configuration wizard, whose pages are driven by the shared controller's CurrentPage
 * value. The Next button copies the form values on the UI thread, then validates them and runs the
 * chosen action on a thread-pool thread. Meanwhile the page moves to InProgress and then to
 * Success or Failure, with the outcome text placed in CurrentMessage. The isBusy flag is set for
 * the whole run, so the window refuses to close until the worker clears it. Back returns to the
 * page that failed, or otherwise to the start page.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Threading;
using System.Runtime.InteropServices;
using ACSConfig.Pages;
using Selmevex.Core.Framework.Utility;
using System.ServiceProcess;
using System.Security;
using Microsoft.Web.Administration;
using Selmevex.Core.Component.Automation.Implementation.Documents;
using Selmevex.Core.Framework.Connectors;
using System.Management;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;

namespace ACSConfig
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Set on the UI thread when work starts, cleared by the worker on every exit path, and
        /// read by OnClosing.
        /// </summary>
        bool isBusy = false;

        [DllImport("kernel32.dll")]
        static extern IntPtr GetConsoleWindow();

        [DllImport("user32.dll")]
        static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        const int SW_HIDE = 0;

        public static string titleString = "Selmevex Core Server Configuration";

        public MainWindow()
        {
            Title = titleString;

            DataContext = new ACSConfigController();    //sets the datasource for binding
            Loaded += HandleLoaded;

            InitializeComponent();
        }

        private void HandleLoaded(object sender, RoutedEventArgs e)
        {
            // Hides any console window attached to this process once the window has loaded;
            // SW_HIDE is the ShowWindow command value for hiding.
            ShowWindow(GetConsoleWindow(), SW_HIDE);
        }

        /// <summary>
        /// All inputs are read here on the UI thread, before the work is queued, so the worker uses
        /// this snapshot. The ?. operators leave a password null when the field was never set; the
        /// test domain password stays a SecureString.
        /// </summary>
        private void NextButton_OnClick(object sender, RoutedEventArgs e)
        {
            isBusy = true;

            ACSConfigController.Current.SuccessPageShowSetupWarning = false;
            string dbServer = ACSConfigController.Current.SelmevexDbServer;
            string dbName = ACSConfigController.Current.SelmevexDbName;
            string dbAppUser = ACSConfigController.Current.SelmevexDbAppUser;
            string dbAppPassword = ACSConfigController.Current.SelmevexDbAppPassword?.ConvertToUnsecureString();
            bool useWindowsAuthentication = ACSConfigController.Current.UseWindowsAuthentication;
            string dbAdminUser = ACSConfigController.Current.SelmevexDbAdminUser;
            string dbAdminPassword = ACSConfigController.Current.SelmevexDbAdminPassword?.ConvertToUnsecureString(); ;
            string testDomainUser = ACSConfigController.Current.TestDomainUserInput;
            SecureString testDomainPassword = ACSConfigController.Current.TestDomainPasswordInput;
            // The window always uses the real connector; the fake one is only reachable through
            // -fakedb in console mode.
            AcsConfigTools configTools = new AcsConfigTools(new CoreDatabaseConnector(), () => new AcsConfigServerManager());

            ThreadPool.QueueUserWorkItem(x =>
            {
                try
                {
                    // Records which page started the run, so Back after a failure can return
                    // there; for example, from the setup page the message reads "SetupDatabase is
                    // in progress."
                    ACSConfigController.Current.CurrentAction = ACSConfigController.Current.CurrentPage;
                    ACSConfigController.Current.CurrentMessage = ACSConfigController.Current.CurrentAction.ToString() + " is in progress.";
                    ACSConfigController.Current.CurrentPage = Pages.PageEnum.InProgress;

                    if (ACSConfigController.Current.CurrentAction == Pages.PageEnum.TestDomainUser)
                    {
                        if (string.IsNullOrEmpty(testDomainUser) || !testDomainUser.Contains("\\"))
                        {
                            throw new Exception("Please specify a valid domain user name.");
                        }

                        ACSConfigController.Current.TestDomainUser = testDomainUser;
                        ACSConfigController.Current.TestDomainPassword = testDomainPassword;

                        ACSConfigController.Current.UpdateStatusMessage();

                        // Goes straight back to the start page without a Success page, and clears
                        // isBusy itself because the return skips the reset at the end.
                        ACSConfigController.Current.CurrentPage = Pages.PageEnum.Initial;
                        isBusy = false;
                        return;
                    }
                    else if (ACSConfigController.Current.CurrentAction == Pages.PageEnum.SetDatabaseConfig)
                    {
                        if (string.IsNullOrEmpty(dbServer))
                        {
                            throw new Exception("Please specify the database server.");
                        }

                        if (string.IsNullOrEmpty(dbName))
                        {
                            throw new Exception("Please specify the database name.");
                        }

                        if (!useWindowsAuthentication && string.IsNullOrEmpty(dbAppUser))
                        {
                            throw new Exception("Please specify the database login you wish to run the application.");
                        }

                        if (useWindowsAuthentication)
                        {
                            ACSConfigController.Current.TestDomainUser = testDomainUser;
                            ACSConfigController.Current.TestDomainPassword = testDomainPassword;
                            if (string.IsNullOrEmpty(ACSConfigController.Current.TestDomainUser) || !ACSConfigController.Current.TestDomainUser.Contains("\\"))
                            {
                                throw new Exception("Please specify a valid domain user name to test the database connection.");
                            }
                        }

                        // A false result is turned into an exception so its message appears on the
                        // Failure page; null means no forced install path.
                        if (!configTools.SetDatabaseConfiguration(dbServer, dbName, dbAppUser, dbAppPassword, useWindowsAuthentication, out string message, null))
                        {
                            throw new Exception(message);
                        }
                    }
                    else if (ACSConfigController.Current.CurrentAction == Pages.PageEnum.SetupDatabase)
                    {
                        if (string.IsNullOrEmpty(dbAdminUser))
                        {
                            throw new Exception("Please specify the database login you wish to create or update the database.");
                        }

                        // The returned message is not shown; only an exception sends this action
                        // to the Failure page.
                        configTools.UpdateDatabase(dbAdminUser, dbAdminPassword, out string message, null);
                    }

                    ACSConfigController.Current.UpdateStatusMessage();
                    ACSConfigController.Current.CurrentMessage = ACSConfigController.Current.CurrentActionString + " has completed successfully.";
                    ACSConfigController.Current.CurrentPage = Pages.PageEnum.Success;
                }
                catch (Exception ex)
                {
                    // Validation messages and tool errors both end here and are shown on the
                    // Failure page.
                    ACSConfigController.Current.CurrentMessage = ex.Message;
                    ACSConfigController.Current.CurrentPage = Pages.PageEnum.Failure;
                }

                isBusy = false;
            });
        }

        private void BackButton_OnClick(object sender, RoutedEventArgs e)
        {
            // From Failure, Back reopens the page whose action failed so the input can be
            // corrected; from any other page it goes to the start page.
            ACSConfigController.Current.CurrentPage = ACSConfigController.Current.CurrentPage == Pages.PageEnum.Failure ? ACSConfigController.Current.CurrentAction : Pages.PageEnum.Initial;
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            // Closing is cancelled while a worker is running.
            if (isBusy)
            {
                e.Cancel = true;
                MessageBox.Show("Can't close window");
            }
            else
            {
                base.OnClosing(e);
            }
        }
    }
}
