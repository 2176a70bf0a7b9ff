// Stand-in for the licence server client: asks for licence bits and for an application seat.
// The stand-in server holds no licences, so every request is refused with a reason; there is
// no key, setting or date that changes that.
using System;

namespace Selmevex.LicenseServer
{
    /// <summary>
    /// A connection to the licence server of this machine.
    /// </summary>
    public sealed class LicenseServerClient
    {
        public const string RefusalMessage = "The licence server holds no licence for this request.";

        public LicenseServerClient(string product)
        {
            Product = product ?? throw new ArgumentNullException(nameof(product));
        }

        public string Product { get; }

        /// <summary>
        /// Asks which of the requested licence bits the product holds. Refused: no bits.
        /// </summary>
        public bool TryGetEnabledBits(long requestedBits, out long enabledBits, out string message)
        {
            enabledBits = 0;
            message = RefusalMessage;
            return false;
        }

        /// <summary>
        /// Asks for a seat of the application. Refused: no seat.
        /// </summary>
        public bool TryCheckoutSeat(string application, out string seatId, out string message)
        {
            seatId = null;
            message = RefusalMessage;
            return false;
        }

        /// <summary>
        /// Gives a seat back; the stand-in never hands one out, so there is nothing to give back.
        /// </summary>
        public void CheckinSeat(string seatId)
        {
        }
    }
}
