// Stand-in for the CAD system's database API: the base of everything a drawing database holds.
using System;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    /// <summary>
    /// An object that is new (no id yet) or resident in one database. A new object is open for
    /// write; a resident one is open as its last GetObject asked.
    /// </summary>
    public abstract class DBObject : IDisposable
    {
        public ObjectId ObjectId { get; private set; }

        public Database Database => ObjectId.Database;

        public bool IsWriteEnabled { get; private set; } = true;

        internal bool IsDisposed { get; private set; }

        public RXClass GetRXClass()
        {
            return new RXClass(GetType());
        }

        /// <summary>
        /// Turns a read-open object into a write-open one.
        /// </summary>
        public void UpgradeOpen()
        {
            IsWriteEnabled = true;
        }

        /// <summary>
        /// Closes the object; a resident object stays in its database.
        /// </summary>
        public void Dispose()
        {
            IsDisposed = true;
        }

        internal void SetOpenMode(OpenMode mode)
        {
            IsWriteEnabled = mode == OpenMode.ForWrite;
        }

        internal void CheckWriteEnabled()
        {
            if (!IsWriteEnabled)
            {
                throw new Runtime.Exception("eNotOpenForWrite");
            }
        }

        internal void CheckResident()
        {
            if (ObjectId.IsNull)
            {
                throw new Runtime.Exception("eNoDatabase");
            }
        }

        internal void AssignId(ObjectId id)
        {
            if (!ObjectId.IsNull)
            {
                throw new Runtime.Exception(ObjectId.Database == id.Database ? "eAlreadyInDb" : "eWrongDatabase");
            }
            ObjectId = id;
        }
    }
}
