using System;
using Selmevex.LicenseServer;

namespace Selmevex.Core.Framework.Licensing
{
    /// <summary>
    /// Holds an application's seat from the licence server and tells the application's handler
    /// what becomes of it.
    /// </summary>
    public sealed class LicenseWatcher
    {
        private readonly ILicenseEventHandler handler;
        private readonly LicenseServerClient server = new LicenseServerClient(CoreLicenseManager.ProductName);
        private string seatId;
        private bool failed;

        public LicenseWatcher(ILicenseEventHandler handler)
        {
            this.handler = handler ?? throw new ArgumentNullException(nameof(handler));
        }

        /// <summary>
        /// Whether a seat is held.
        /// </summary>
        public bool HasSeat => seatId != null;

        /// <summary>
        /// Checks out a seat for the application unless one is held. A refusal is reported to the
        /// handler; a seat obtained after a refusal is reported as rectified.
        /// </summary>
        /// <param name="forceNewCheckout">Gives back a held seat and asks for a new one.</param>
        public bool TryCheckoutAppLicense(bool forceNewCheckout)
        {
            if (seatId != null && !forceNewCheckout)
            {
                return true;
            }
            ShutDown();

            if (!server.TryCheckoutSeat(AppDomain.CurrentDomain.FriendlyName, out string newSeat, out string message))
            {
                failed = true;
                handler.onLicenseError(message);
                return false;
            }

            seatId = newSeat;
            if (failed)
            {
                failed = false;
                handler.onLicenseRectified();
            }
            return true;
        }

        /// <summary>
        /// Gives a held seat back.
        /// </summary>
        public void ShutDown()
        {
            if (seatId != null)
            {
                server.CheckinSeat(seatId);
                seatId = null;
            }
        }
    }
}
