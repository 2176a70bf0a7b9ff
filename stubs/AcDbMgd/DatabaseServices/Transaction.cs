// Stand-in for the CAD system's database API: a unit of work on a drawing database.
using System;

namespace Autodesk.AutoCAD.DatabaseServices
{
    /// <summary>
    /// A unit of work. Changes are made in the database as they happen; ending without Commit
    /// only closes the transaction.
    /// </summary>
    public class Transaction : IDisposable
    {
        private readonly TransactionManager manager;
        private bool ended;

        internal Transaction(TransactionManager manager)
        {
            this.manager = manager;
        }

        public DBObject GetObject(ObjectId id, OpenMode mode)
        {
            return manager.GetObject(id, mode);
        }

        public void AddNewlyCreatedDBObject(DBObject obj, bool add)
        {
            manager.AddNewlyCreatedDBObject(obj, add);
        }

        public void Commit()
        {
            End();
        }

        public void Dispose()
        {
            End();
        }

        private void End()
        {
            if (!ended)
            {
                ended = true;
                manager.EndTransaction();
            }
        }
    }
}
