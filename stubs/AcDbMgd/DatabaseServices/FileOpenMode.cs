// Stand-in for the CAD system's database API: how a drawing file is opened for reading.
namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum FileOpenMode
    {
        /// <summary>
        /// Read and write access, shared with no one until the input is closed.
        /// </summary>
        OpenForReadAndWriteNoShare
    }
}
