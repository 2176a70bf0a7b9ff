// Stand-in for the CAD system's database API: the error it raises, whose message is the name of
// the error status (for example "eFileNotFound" or "eInvalidInput").
namespace Autodesk.AutoCAD.Runtime
{
    /// <summary>
    /// An error of the drawing database; Message names the failed status.
    /// </summary>
    public class Exception : System.Exception
    {
        public Exception(string errorStatus)
            : base(errorStatus)
        {
        }
    }
}
