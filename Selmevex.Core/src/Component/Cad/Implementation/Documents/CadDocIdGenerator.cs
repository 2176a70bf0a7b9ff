#region

using System;
using System.Globalization;
using Selmevex.Core.Framework.Implementation.Utility;

#endregion

namespace Selmevex.Core.Component.Cad.Implementation.Documents
{
    /// <summary>
    /// Hands out increasing integer ids within a document. The first id issued is 100, because
    /// allocation increments before returning.
    /// </summary>
    [Serializable]
    public class CadDocIdGenerator
    {
        private const int StartingId = 99;
        private int highestAllocatedId = StartingId;
        private readonly object sync = new object();

        /// <summary>
        /// Explicitly sets the highest allocated ID.  Used by the OccurrenceTree loader
        /// to guarantee all new IDs will be above that of the file.
        /// </summary>
        /// <param name="id">New highest allocated ID</param>
        public void SetHighestAllocatedId(int id)
        {
            // Checked before and again inside the lock: the first check fails fast without
            // locking, the second guards against another thread raising the value in between.
            // Setting an equal value is allowed.
            if (id < highestAllocatedId)
            {
                throw new CoreException(string.Format(CultureInfo.CurrentCulture,
                    "ID is less than than the highest allocated ID value! ID = {0}, Highest allocated ID = {1}", id,
                    highestAllocatedId));
            }

            lock (sync)
            {
                if (id < highestAllocatedId)
                {
                    throw new CoreException(string.Format(CultureInfo.CurrentCulture,
                        "ID is less than than the highest allocated ID value! ID = {0}, Highest allocated ID = {1}", id,
                        highestAllocatedId));
                }
                highestAllocatedId = id;
            }
        }

        public void VerifyIdIsInValidRange(int id)
        {
            // A verify should not be an updating operation. Not sure if locking
            // should be a part of verification, but the lock is used since
            // a snapshot is being looked at, not the value itself.
            lock (sync)
            {
                // Ids up to and including the highest allocated value pass; there is no lower
                // bound check.
                if (id > highestAllocatedId)
                {
                    throw new CoreException(string.Format(CultureInfo.CurrentCulture,
                        "ID is greater than the highest allocated ID value! ID = {0}, Highest allocated ID = {1}", id,
                        highestAllocatedId));
                }
            }
        }

        private int Increment()
        {
            int id;

            lock (sync)
            {
                highestAllocatedId += 1;
                id = highestAllocatedId;
            }

            return id;
        }

        public int HighestKnownIdSnapshot
        {
            // Read without the lock, so the value may already be out of date when the caller uses
            // it.
            get { return highestAllocatedId; }
        }

        public int MakeNewId()
        {
            return Increment();
        }
    }
}
