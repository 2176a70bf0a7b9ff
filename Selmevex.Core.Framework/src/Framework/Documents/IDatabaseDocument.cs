using System;

namespace Selmevex.Core.Framework.Documents
{
    /// <summary>
    /// A document kept as a row of a database table, identified by its primary key.
    /// </summary>
    public interface IDatabaseDocument : IDocument
    {
        Guid Id { get; set; }
    }
}
