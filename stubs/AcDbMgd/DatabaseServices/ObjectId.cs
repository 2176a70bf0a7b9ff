// Stand-in for the CAD system's database API: the id of an object in a drawing database.
namespace Autodesk.AutoCAD.DatabaseServices
{
    /// <summary>
    /// Names an object of one database by its handle; the default value names nothing.
    /// </summary>
    public struct ObjectId
    {
        internal ObjectId(Database database, long handle)
        {
            Database = database;
            Handle = handle;
        }

        public static ObjectId Null => default(ObjectId);

        public Database Database { get; }

        public bool IsNull => Database == null;

        internal long Handle { get; }

        /// <summary>
        /// Opens the object this id names.
        /// </summary>
        public DBObject GetObject(OpenMode mode)
        {
            if (IsNull)
            {
                throw new Runtime.Exception("eNullObjectId");
            }
            return Database.Open(this, mode);
        }

        public override bool Equals(object obj)
        {
            return obj is ObjectId other && other.Database == Database && other.Handle == Handle;
        }

        public override int GetHashCode()
        {
            return Handle.GetHashCode();
        }

        public override string ToString()
        {
            return "(" + Handle + ")";
        }
    }
}
