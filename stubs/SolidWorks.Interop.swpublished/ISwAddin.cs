// Stand-in for the CAD system's published add-in contract (ISwAddin): the application calls
// ConnectToSW with itself and the add-in's cookie when it loads an add-in, DisconnectFromSW when it
// unloads it.
namespace SolidWorks.Interop.swpublished
{
    /// <summary>What an add-in offers the application.</summary>
    public interface ISwAddin
    {
        /// <summary>Called once the add-in is loaded; the application passes itself and the add-in's cookie.</summary>
        bool ConnectToSW(object ThisSW, int Cookie);

        /// <summary>Called before the add-in is unloaded.</summary>
        bool DisconnectFromSW();
    }
}
