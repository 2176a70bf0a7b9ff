namespace Selmevex.Core.Framework.Preferences
{
    /// <summary>
    /// Whether settings are written to the user's settings store when saved. The web services turn
    /// it off: a request's settings belong to that request, not to the account the server runs as.
    /// </summary>
    public sealed class CoreApplicationSettingsPersistenceSettingSingleton
    {
        private CoreApplicationSettingsPersistenceSettingSingleton()
        {
        }

        public static CoreApplicationSettingsPersistenceSettingSingleton Instance { get; } = new CoreApplicationSettingsPersistenceSettingSingleton();

        /// <summary>
        /// True until turned off; <see cref="CoreApplicationSettings.Save"/> writes nothing while false.
        /// </summary>
        public bool IsPersistenceEnabled { get; set; } = true;
    }
}
