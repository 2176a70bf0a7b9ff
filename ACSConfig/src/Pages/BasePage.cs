/*
 * Base for the wizard pages: it sets a 325 by 325 design size, binds each page to itself, and
 * exposes the shared controller so page bindings can reach it.
 */
using ACSConfig.Pages;
using Selmevex.Core.Framework.Utility;
using System.Web;
using System.Windows.Controls;

namespace ACSConfig.Pages
{
    public class BasePage : Page
    {

        public int DesignHeight { get; set; }
        public int DesignWidth { get; set; }
        public PageEnum PageEnum { get; set; }

        public ACSConfigController ACSConfigController
        {
            get { return ACSConfigController.Current; }
        }

        public BasePage()
        {
            DesignHeight = 325;
            DesignWidth = 325;

            DataContext = this;
        }
    }
}
