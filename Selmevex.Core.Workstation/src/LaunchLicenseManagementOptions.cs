namespace Selmevex.Core.Workstation
{
    /// <summary>
    /// How the licence management program is started from the workstation.
    /// </summary>
    public enum LaunchLicenseManagementOptions
    {
        /// <summary>The program's main page.</summary>
        None,

        /// <summary>The program's about page (/about).</summary>
        About,

        /// <summary>The program quits on its own once done (/autoquit).</summary>
        AutoQuit
    }
}
