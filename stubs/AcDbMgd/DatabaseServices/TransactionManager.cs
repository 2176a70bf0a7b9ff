// Stand-in for the CAD system's database API: starts transactions on one database and opens its
// objects.
namespace Autodesk.AutoCAD.DatabaseServices
{
    /// <summary>
    /// Starts transactions on one database and opens its objects.
    /// </summary>
    public class TransactionManager
    {
        private readonly Database database;
        private int activeTransactions;

        internal TransactionManager(Database database)
        {
            this.database = database;
        }

        public Transaction StartTransaction()
        {
            activeTransactions++;
            return new Transaction(this);
        }

        public DBObject GetObject(ObjectId id, OpenMode mode)
        {
            if (id.Database != database)
            {
                throw new Runtime.Exception(id.IsNull ? "eNullObjectId" : "eWrongDatabase");
            }
            return id.GetObject(mode);
        }

        public DBObject GetObject(ObjectId id, OpenMode mode, bool openErased)
        {
            return GetObject(id, mode);
        }

        public DBObject GetObject(ObjectId id, OpenMode mode, bool openErased, bool forceOpenOnLockedLayer)
        {
            return GetObject(id, mode);
        }

        /// <summary>
        /// Hands a new object, already added to this database, to the running transaction.
        /// </summary>
        public void AddNewlyCreatedDBObject(DBObject obj, bool add)
        {
            if (activeTransactions == 0)
            {
                throw new Runtime.Exception("eNoActiveTransactions");
            }
            if (obj.Database != database)
            {
                throw new Runtime.Exception(obj.ObjectId.IsNull ? "eNoDatabase" : "eWrongDatabase");
            }
        }

        internal void EndTransaction()
        {
            activeTransactions--;
        }
    }
}
