using System;
using System.Xml.Serialization;

namespace Selmevex.Core.Framework.Documents
{
    /// <summary>
    /// Base of the documents kept in the automation database (recipes, runs, servers, log entries).
    /// A format inserts a document that is not yet persisted and updates a persisted one only when
    /// it is dirty.
    /// </summary>
    [Serializable]
    public abstract class CoreDatabaseDocument : IDatabaseDocument
    {
        public abstract Guid Id { get; set; }

        /// <summary>
        /// Changed since it was last read or saved.
        /// </summary>
        [XmlIgnore]
        public bool IsDirty { get; set; }

        /// <summary>
        /// A row of the document is in the database.
        /// </summary>
        [XmlIgnore]
        public bool IsPersisted { get; set; }

        protected void SetDirty()
        {
            IsDirty = true;
        }
    }
}
