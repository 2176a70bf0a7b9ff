// Stand-in for the CAD system's database API: a table of named records (blocks, layers).
using System;
using System.Collections;
using System.Collections.Generic;

namespace Autodesk.AutoCAD.DatabaseServices
{
    /// <summary>
    /// Named records in the order added; names compare without regard to case. Enumerating gives
    /// the records' ids.
    /// </summary>
    public abstract class SymbolTable : DBObject, IEnumerable
    {
        private readonly List<ObjectId> recordIds = new List<ObjectId>();

        public bool Has(string name)
        {
            return Find(name) != null;
        }

        public ObjectId this[string name]
        {
            get
            {
                SymbolTableRecord record = Find(name);
                if (record == null)
                {
                    throw new Runtime.Exception("eKeyNotFound");
                }
                return record.ObjectId;
            }
        }

        public IEnumerator GetEnumerator()
        {
            return recordIds.GetEnumerator();
        }

        internal IEnumerable<SymbolTableRecord> Records
        {
            get
            {
                foreach (ObjectId id in recordIds)
                {
                    yield return (SymbolTableRecord)Database.ObjectOf(id);
                }
            }
        }

        /// <summary>
        /// Adds a named record to the table (open for write) and to the database.
        /// </summary>
        protected ObjectId AddRecord(SymbolTableRecord record)
        {
            CheckResident();
            CheckWriteEnabled();
            if (string.IsNullOrEmpty(record.Name))
            {
                throw new Runtime.Exception("eInvalidInput");
            }
            if (Has(record.Name))
            {
                throw new Runtime.Exception("eDuplicateRecordName");
            }
            ObjectId id = Database.AddObject(record);
            recordIds.Add(id);
            return id;
        }

        private SymbolTableRecord Find(string name)
        {
            foreach (SymbolTableRecord record in Records)
            {
                if (string.Equals(record.Name, name, StringComparison.OrdinalIgnoreCase))
                {
                    return record;
                }
            }
            return null;
        }
    }
}
