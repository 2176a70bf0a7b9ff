namespace Selmevex.Core.Workstation
{
    /// <summary>
    /// The programs of the suite that hold a licence of their own.
    /// </summary>
    public enum DevType
    {
        /// <summary>The workstation.</summary>
        WS
    }
}
