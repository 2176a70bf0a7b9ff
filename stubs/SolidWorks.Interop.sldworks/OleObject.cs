// Stand-in for the CAD system's OLE objects placed in a document (ISwOLEObject): the object's
// class, its file (when linked), its stored data and where it lies. Activating one gives the data
// object of its server; the stand-in has no OLE servers, so activation gives none.
using System;

namespace SolidWorks.Interop.sldworks
{
    /// <summary>An OLE object in a document.</summary>
    public interface ISwOLEObject
    {
        bool IsLinked { get; }
        string FileName { get; }
        int Aspect { get; }
        object Boundaries { get; set; }
        string Clsid { get; }
        object Buffer { get; }
        object SetActive(bool active);
        bool Select(bool append);
    }

    /// <summary>An OLE object of the stand-in.</summary>
    public class SwOLEObject : ISwOLEObject
    {
        private readonly SwDocument document;

        public SwOLEObject(SwDocument document)
        {
            this.document = document;
        }

        public bool IsLinked { get; set; }
        public string FileName { get; set; }
        public int Aspect { get; set; }

        /// <summary>Min and max corners, 6 values.</summary>
        public object Boundaries { get; set; }

        public string Clsid { get; set; } = string.Empty;

        /// <summary>The object's stored data (its presentation streams).</summary>
        public object Buffer { get; set; } = new byte[0];

        public bool Active { get; private set; }

        /// <summary>Activates the object; no OLE server runs in the stand-in, so there is no data object (null).</summary>
        public object SetActive(bool active)
        {
            Active = active;
            return null;
        }

        public bool Select(bool append) => ((SwSelectionManager)document.SelectionManager).Select(this, append, 0);
    }
}
