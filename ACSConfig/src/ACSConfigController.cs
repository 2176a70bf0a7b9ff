using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Security;
using ACSConfig.Pages;
using Selmevex.Core.Component.Automation.Implementation.Documents;

namespace ACSConfig
{
    /// <summary>
    /// The wizard's state, bound by the window and every page: the page shown, the action running and
    /// its message, and the inputs of the pages. The last one created is Current.
    /// </summary>
    public class ACSConfigController : INotifyPropertyChanged
    {
        PageEnum currentPage = PageEnum.Initial;
        PageEnum currentAction = PageEnum.Initial;
        string currentMessage;
        string statusMessage;
        string setupWarning;
        bool successPageShowSetupWarning;
        string selmevexDbServer;
        string selmevexDbName;
        string selmevexDbAppUser;
        SecureString selmevexDbAppPassword;
        bool useWindowsAuthentication;
        string selmevexDbAdminUser;
        SecureString selmevexDbAdminPassword;
        string testDomainUserInput;
        SecureString testDomainPasswordInput;
        string testDomainUser;
        SecureString testDomainPassword;

        public static ACSConfigController Current { get; private set; }

        /// <summary>
        /// Starts on the first page with the inputs filled from the configuration as it is.
        /// </summary>
        public ACSConfigController()
        {
            Current = this;
            try
            {
                DatabaseConnectionString configured = AcsConfigTools.ReadDatabaseConfiguration(null);
                selmevexDbServer = configured.Server;
                selmevexDbName = configured.Database;
                selmevexDbAppUser = configured.User;
                useWindowsAuthentication = configured.UseWindowsAuthentication;
            }
            catch (Exception)
            {
                // Nothing configured yet: the inputs start empty.
            }
            UpdateStatusMessage();
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public PageEnum CurrentPage { get => currentPage; set => Set(ref currentPage, value); }

        public PageEnum CurrentAction
        {
            get => currentAction;
            set
            {
                Set(ref currentAction, value);
                OnPropertyChanged(nameof(CurrentActionString));
            }
        }

        /// <summary>
        /// The running or last action as the messages name it.
        /// </summary>
        public string CurrentActionString
        {
            get
            {
                switch (CurrentAction)
                {
                    case PageEnum.TestDomainUser: return "Test domain user";
                    case PageEnum.SetDatabaseConfig: return "Database configuration";
                    case PageEnum.SetupDatabase: return "Database setup";
                    default: return CurrentAction.ToString();
                }
            }
        }

        public string CurrentMessage { get => currentMessage; set => Set(ref currentMessage, value); }

        /// <summary>
        /// The configuration as the files hold it, shown on the first page.
        /// </summary>
        public string StatusMessage { get => statusMessage; set => Set(ref statusMessage, value); }

        /// <summary>
        /// Why the database still needs setting up, shown on the success page with SuccessPageShowSetupWarning.
        /// </summary>
        public string SetupWarning { get => setupWarning; set => Set(ref setupWarning, value); }

        public bool SuccessPageShowSetupWarning { get => successPageShowSetupWarning; set => Set(ref successPageShowSetupWarning, value); }

        public string SelmevexDbServer { get => selmevexDbServer; set => Set(ref selmevexDbServer, value); }

        public string SelmevexDbName { get => selmevexDbName; set => Set(ref selmevexDbName, value); }

        public string SelmevexDbAppUser { get => selmevexDbAppUser; set => Set(ref selmevexDbAppUser, value); }

        public SecureString SelmevexDbAppPassword { get => selmevexDbAppPassword; set => Set(ref selmevexDbAppPassword, value); }

        public bool UseWindowsAuthentication { get => useWindowsAuthentication; set => Set(ref useWindowsAuthentication, value); }

        public string SelmevexDbAdminUser { get => selmevexDbAdminUser; set => Set(ref selmevexDbAdminUser, value); }

        public SecureString SelmevexDbAdminPassword { get => selmevexDbAdminPassword; set => Set(ref selmevexDbAdminPassword, value); }

        public string TestDomainUserInput { get => testDomainUserInput; set => Set(ref testDomainUserInput, value); }

        public SecureString TestDomainPasswordInput { get => testDomainPasswordInput; set => Set(ref testDomainPasswordInput, value); }

        /// <summary>
        /// The accepted domain user ("DOMAIN\user") that a Windows Authentication connection is tested as.
        /// </summary>
        public string TestDomainUser { get => testDomainUser; set => Set(ref testDomainUser, value); }

        public SecureString TestDomainPassword { get => testDomainPassword; set => Set(ref testDomainPassword, value); }

        /// <summary>
        /// Reads the configuration back into StatusMessage. After a database configuration it also tests
        /// the database: when that fails, the success page warns that the database needs setting up.
        /// </summary>
        public void UpdateStatusMessage()
        {
            string status;
            try
            {
                status = AcsConfigTools.ListDatabaseConfiguration(null);
            }
            catch (Exception ex)
            {
                status = ex.Message;
            }
            if (!string.IsNullOrEmpty(TestDomainUser))
            {
                status += Environment.NewLine + "Test domain user:  " + TestDomainUser;
            }
            StatusMessage = status;

            if (CurrentAction == PageEnum.SetDatabaseConfig)
            {
                var tools = new AcsConfigTools(new CoreDatabaseConnector(), () => new AcsConfigServerManager());
                string message;
                bool reachable;
                try
                {
                    reachable = tools.TestDatabase(out message, null);
                }
                catch (Exception ex)
                {
                    reachable = false;
                    message = ex.Message;
                }
                SuccessPageShowSetupWarning = !reachable;
                SetupWarning = reachable ? null : message + " Set up the database next.";
            }
        }

        void Set<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            field = value;
            OnPropertyChanged(propertyName);
        }

        void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
