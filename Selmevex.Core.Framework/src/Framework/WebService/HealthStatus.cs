namespace Selmevex.Core.Framework.WebService
{
    /// <summary>
    /// What a server's health check found reachable.
    /// </summary>
    public class HealthStatus
    {
        public bool CoreDaemonAvailable { get; set; }

        public bool DatabaseAvailable { get; set; }
    }
}
