// Stand-in for the CAD system's database API: starts and stops the database runtime.
namespace Autodesk.AutoCAD.DatabaseServices
{
    /// <summary>
    /// Starts the runtime with the host program's services; databases can be made only while it
    /// runs.
    /// </summary>
    public static class RuntimeSystem
    {
        public static bool IsInitialized => HostApplicationServices.Current != null;

        public static void Initialize(HostApplicationServices host, int lcid)
        {
            HostApplicationServices.Current = host ?? throw new Runtime.Exception("eInvalidInput");
        }

        public static void Terminate()
        {
            HostApplicationServices.Current = null;
            HostApplicationServices.WorkingDatabase = null;
        }
    }
}
