using SolidWorks.Interop.sldworks;

namespace Selmevex.Core.Component.Cad.Implementation.Formats
{
    public partial class SWTranslator
    {
        /// <summary>
        /// Connects to the CAD application that opens the input file: a new session of the
        /// application, started in the background unless a user's session takes it over (Main sets
        /// UserControl afterwards). Throws when the application cannot be started, which Main
        /// reports as a translation error.
        /// </summary>
        private static void ConnectToSolidWorks(bool startInBackground)
        {
            SolidWorksApp = new SldWorksClass();
            SolidWorksApp.UserControlBackground = startInBackground;
        }
    }
}
