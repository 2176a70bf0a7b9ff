using System;
using Selmevex.LicenseServer;

namespace Selmevex.Core.Framework.Licensing
{
    /// <summary>
    /// Answers whether licence bits are held. A check asks the licence server for exactly the
    /// bits it needs and passes only when the server grants all of them; an empty set of bits is
    /// never held. Answers are not cached, so a licence the server withdraws is gone at the next
    /// check.
    /// </summary>
    public static class CoreLicenseManager
    {
        /// <summary>
        /// The product name the licence server knows the suite by.
        /// </summary>
        public const string ProductName = "SelmevexCore";

        /// <summary>
        /// Licence bits of the product's components.
        /// </summary>
        [Flags]
        public enum LicensingBits
        {
            WorkstationLicense = 0x4,
            EnterpriseLicense = 0x80,
            SolidworksAddin = 0x100
        }

        /// <summary>
        /// The reason the last check that failed gave; empty before any failed.
        /// </summary>
        public static string LastRefusal { get; private set; } = string.Empty;

        /// <summary>
        /// Whether every one of the bits is licensed.
        /// </summary>
        public static bool AreBitsEnabled(int bits)
        {
            if (bits == 0)
            {
                return false;
            }

            var server = new LicenseServerClient(ProductName);
            if (!server.TryGetEnabledBits(bits, out long enabledBits, out string message))
            {
                LastRefusal = message;
                return false;
            }
            return (enabledBits & bits) == bits;
        }

        public static bool AreBitsEnabled(LicensingBits bits)
        {
            return AreBitsEnabled((int)bits);
        }

        /// <summary>
        /// Whether the CAD add-in may be used.
        /// </summary>
        public static bool IsSolidworkAddinEnabled()
        {
            return AreBitsEnabled(LicensingBits.SolidworksAddin);
        }
    }
}
