namespace Selmevex.Core.License
{
    /// <summary>
    /// A program part that runs only under a licence bit.
    /// </summary>
    public interface ILicensedComponent
    {
        /// <summary>
        /// The licence bits the component needs.
        /// </summary>
        int Bit { get; }

        /// <summary>
        /// Whether those bits are licensed.
        /// </summary>
        bool IsLicensed();
    }
}
