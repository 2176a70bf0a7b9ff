namespace Selmevex.Core.Framework.Licensing
{
    /// <summary>
    /// Told by a <see cref="LicenseWatcher"/> when the application's licence changes.
    /// </summary>
    public interface ILicenseEventHandler
    {
        /// <summary>The licence was replaced or its bits changed; check it out again.</summary>
        void onLicenseChanged();

        /// <summary>The licence was withdrawn.</summary>
        void onLicenseDeactivated();

        /// <summary>The licence could not be obtained; the text says why.</summary>
        void onLicenseError(string licenseError);

        /// <summary>A licence that had failed is held again.</summary>
        void onLicenseRectified();
    }
}
