// Stand-in for the CAD system's database API: the services a program hosting the database gives.
namespace Autodesk.AutoCAD.DatabaseServices
{
    /// <summary>
    /// What the hosting program provides: finding support files. One host is current between
    /// RuntimeSystem.Initialize and Terminate.
    /// </summary>
    public abstract class HostApplicationServices
    {
        public static HostApplicationServices Current { get; internal set; }

        /// <summary>
        /// The database that new objects and settings resolve against.
        /// </summary>
        public static Database WorkingDatabase { get; set; }

        /// <summary>
        /// The full path of a support file, or "" when it cannot be found.
        /// </summary>
        public abstract string FindFile(string fileName, Database database, FindFileHint hint);
    }
}
