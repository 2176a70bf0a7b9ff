using System;
using System.Collections.Generic;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Utility;

namespace Selmevex.Core.Framework.CommandSets
{
    /// <summary>
    /// An action of a command that works on a CAD model.
    /// </summary>
    public interface ICadCommandArgs : ICommandArgs
    {
        ECadCommandType CadCommandType { get; }

        /// <summary>The action's id together with its command type.</summary>
        ActionInfo ActionInfo { get; }

        /// <summary>
        /// Whether the action is applied or reverted when its command runs.
        /// </summary>
        EExecuteType ExecuteMode { get; set; }

        /// <summary>
        /// Gives what is needed to run this action on every entity a query found: the entities
        /// it targets, how to bind a copy of the action to one entity, and how to create the
        /// command that runs the copies.
        /// </summary>
        void PrepareForQuery(ICadProduct product, ICadEntity[] resultSet,
                             out IEnumerable<ICadEntity> targetedEntities,
                             out Action<ICommandArgs, ICadEntity> setupArgsAction,
                             out Func<ICadCommand> createCommandFunc);
    }
}
