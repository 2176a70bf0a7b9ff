using System;
using System.Collections.Generic;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Utility;

namespace Selmevex.Core.Framework.CommandSets
{
    /// <summary>
    /// Arguments of a named query and the actions applied to the entities it finds.
    /// </summary>
    public interface IQueryCmdArgs : ICadCommandArgs
    {
        string Name { get; set; }

        QueryExpression Query { get; set; }

        QueryCategory Category { get; set; }

        /// <summary>
        /// Gets or sets whether the number of results is written to the log.
        /// </summary>
        bool LogNumberOfResults { get; set; }

        /// <summary>
        /// Gets the actions applied to the query results.
        /// </summary>
        IEnumerable<ICadCommandArgs> Actions { get; }

        void AddAction(ICadCommandArgs args);

        /// <summary>
        /// Removes the actions of one command type; returns whether any was removed.
        /// </summary>
        bool RemoveActions(ECadCommandType commandType);

        bool HasAction(ECadCommandType commandType);

        IEnumerable<ICadCommandArgs> GetActions(ECadCommandType commandType);
    }
}
