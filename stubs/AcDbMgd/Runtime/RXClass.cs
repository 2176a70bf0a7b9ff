// Stand-in for the CAD system's database API: the run-time class description of a database object.
namespace Autodesk.AutoCAD.Runtime
{
    /// <summary>
    /// Describes the class of a database object.
    /// </summary>
    public sealed class RXClass
    {
        private readonly System.Type runtimeType;

        internal RXClass(System.Type runtimeType)
        {
            this.runtimeType = runtimeType;
        }

        /// <summary>
        /// The managed type that wraps objects of this class.
        /// </summary>
        public System.Type GetRuntimeType()
        {
            return runtimeType;
        }
    }
}
