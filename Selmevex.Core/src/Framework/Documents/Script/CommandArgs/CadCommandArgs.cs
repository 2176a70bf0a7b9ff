/*
 * Base for command arguments tied to a CAD command type, which the constructor looks up from the
 * command name. It adds an execute mode that defaults to Create, and a query hook that subclasses
 * must override before they can be queried.
 */
using System;
using System.Collections.Generic;
using Selmevex.Core.Framework.CommandSets;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Utility;

namespace Selmevex.Core.Framework.Documents.Script.CommandArgs
{
    public abstract class CadCommandArgs : CoreCommandArgs, ICadCommandArgs
    {
        protected CadCommandArgs(string commandName) : base(commandName)
        {
            CadCommandType = CadCommandNames.GetCommandEnumFromStringName(commandName);
        }

        public CommandSets.EExecuteType ExecuteMode { get; set; } = CommandSets.EExecuteType.Create;

        public ECadCommandType CadCommandType { get; protected set; }

        /// <summary>
        /// A new ActionInfo is built on each access from the current ActionId and command type.
        /// </summary>
        public ActionInfo ActionInfo => new ActionInfo(this.ActionId, this.CadCommandType);

        public virtual void PrepareForQuery(ICadProduct product, ICadEntity[] resultSet, 
                                            out IEnumerable<ICadEntity> targetedEntities,
                                            out Action<ICommandArgs, ICadEntity> setupArgsAction,
                                            out Func<ICadCommand> createCommandFunc)
        {
            // Arguments that do not override this cannot be used in queries.
            throw new NotImplementedException("Action type not supported on queries.");
        }

        protected virtual void DeepCopy(ICadCommandArgs inSource) { }
    }
}
