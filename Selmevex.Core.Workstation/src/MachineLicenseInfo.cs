using Microsoft.Win32;

namespace Selmevex.Core.Workstation
{
    /// <summary>
    /// This machine's licence activation, as the licence management program stores it
    /// (HKEY_CURRENT_USER\Software\Selmevex, value ActivationCode).
    /// </summary>
    public sealed class MachineLicenseInfo
    {
        public static MachineLicenseInfo Instance { get; } = new MachineLicenseInfo();

        private MachineLicenseInfo()
        {
        }

        /// <summary>The stored activation code, or an empty text when the machine was never activated.</summary>
        public string ActivationCode => (Registry.GetValue(@"HKEY_CURRENT_USER\Software\Selmevex", "ActivationCode", null) as string) ?? string.Empty;
    }
}
