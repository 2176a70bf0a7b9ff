using ACSConfig.Pages;
using System.Security;
using System.Web;
using System.Windows;
using System.Windows.Controls;

namespace ACSConfig.Pages
{
    public partial class SetDatabaseConfig : BasePage
    {
        public SetDatabaseConfig()
        {
            InitializeComponent();
            // The input fields start with the last accepted test user and password, so reopening
            // the page keeps what was entered earlier.
            ACSConfigController.Current.TestDomainUserInput = ACSConfigController.Current.TestDomainUser;
            ACSConfigController.Current.TestDomainPasswordInput = ACSConfigController.Current.TestDomainPassword;
        }

        /// <summary>
        /// The radio buttons only set this flag; validation against it happens in MainWindow when
        /// Next is pressed.
        /// </summary>
        private void UseWindowsAuthentication_OnClick(object sender, RoutedEventArgs e)
        {
            ACSConfigController.UseWindowsAuthentication = true;
        }

        private void UseSqlAuthentication_OnClick(object sender, RoutedEventArgs e)
        {
            ACSConfigController.UseWindowsAuthentication = false;
        }
    }
}
