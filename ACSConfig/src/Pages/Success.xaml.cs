/*
 * Shows the finished result and offers a follow-up step chosen from the controller's current
 * action. After the connection settings it offers database setup, and after database setup it
 * offers the connection settings.
 */
using System.Windows;
using System.Windows.Controls;

namespace ACSConfig.Pages
{
    /// <summary>
    /// Interaction logic for Success.xaml
    /// </summary>
    public partial class Success : BasePage
    {
        public Success()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Label for the follow-up button; any action other than the two database steps gives an
        /// empty string.
        /// </summary>
        public string NextActionString
        {
            get
            {
                if (ACSConfigController.Current.CurrentAction==PageEnum.SetDatabaseConfig)
                {
                    return "Install/Update Database";
                }
                else if (ACSConfigController.Current.CurrentAction == PageEnum.SetupDatabase)
                {
                    return "Configure Database Connection";
                }
                else
                {
                    return "";
                }
            }
        }
        /// <summary>
        /// Visible when the controller flags the setup warning or the finished action was
        /// connection configuration.
        /// </summary>
        public bool ShowNextActionButton {
            get {
                return ACSConfigController.Current.SuccessPageShowSetupWarning || ACSConfigController.Current.CurrentAction == PageEnum.SetDatabaseConfig;
            }
        }

        /// <summary>
        /// Navigates by setting the controller's static CurrentPage; for any other action the click
        /// does nothing.
        /// </summary>
        private void NextActionButton_OnClick(object sender, RoutedEventArgs e)
        {
            if(ACSConfigController.Current.CurrentAction == PageEnum.SetDatabaseConfig)
            {
                ACSConfigController.CurrentPage = PageEnum.SetupDatabase;
            }
            else if(ACSConfigController.Current.CurrentAction == PageEnum.SetupDatabase)
            {
                ACSConfigController.CurrentPage = PageEnum.SetDatabaseConfig;
            }
        }

    }
}
