/*
 * Start page. Its two buttons set the shared controller's CurrentPage to the database
 * configuration page or the database setup page, and the window's Next button then runs the
 * matching action.
 */
using ACSConfig.Pages;
using Selmevex.Core.Framework.Utility;
using System.Web;
using System.Windows;
using System.Windows.Controls;

namespace ACSConfig.Pages
{
    public partial class Initial : BasePage
    {
        public Initial()
        {
            InitializeComponent();
        }

        private void ConfigButton_OnClick(object sender, RoutedEventArgs e)
        {
            ACSConfigController.CurrentPage = PageEnum.SetDatabaseConfig;
        }

        private void SetupButton_OnClick(object sender, RoutedEventArgs e)
        {
            ACSConfigController.CurrentPage = PageEnum.SetupDatabase;
        }
    }
}
