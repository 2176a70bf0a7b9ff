using Selmevex.Core.Framework.Licensing;
using Selmevex.Core.Framework.Logging;
using Selmevex.Core.Framework.Logging.Documents;
using Selmevex.Core.License;

namespace Selmevex.Core.Workstation
{
    /// <summary>
    /// The licence members of the main window: the check made at start-up and the licence
    /// watcher's notifications.
    /// </summary>
    public partial class MainWindow
    {
        /// <summary>
        /// True when the workstation's licence bit is enabled; otherwise the refusal is logged
        /// and shown, and false is returned.
        /// </summary>
        private bool CheckLicense()
        {
            if (IsLicensed())
            {
                return true;
            }

            string message = "Core Workstation is not licensed. " + CoreLicenseManager.LastRefusal;
            LoggingDocument.Instance.Log(LoggingLevel.Error, "error", message);
            UserInputService.ShowErrorMessage(message, "License");
            return false;
        }

        /// <summary>
        /// Gives the licence of the given program back to the licence server.
        /// </summary>
        private void CloseLicense(DevType devType)
        {
            _isLicenseCheckedOut = false;
            _licenseWatcher.ShutDown();
        }

        public void onLicenseChanged()
        {
            _isLicenseCheckedOut = _licenseWatcher.TryCheckoutAppLicense(false);
        }

        public void onLicenseDeactivated()
        {
            if (_isLicenseCheckedOut)
            {
                _isLicenseCheckedOut = false;
                LoggingDocument.Instance.Log(LoggingLevel.Error, "error", "The Core Workstation license was deactivated.");
            }
        }

        public void onLicenseError(string licenseError)
        {
            _isLicenseCheckedOut = false;
            LoggingDocument.Instance.Log(LoggingLevel.Error, "error", "Core Workstation license error: " + licenseError);
        }

        public void onLicenseRectified()
        {
            if (!_isLicenseCheckedOut)
            {
                _isLicenseCheckedOut = true;
                LoggingDocument.Instance.Log(LoggingLevel.Info, "info", "The Core Workstation license was obtained again.");
            }
        }
    }
}
