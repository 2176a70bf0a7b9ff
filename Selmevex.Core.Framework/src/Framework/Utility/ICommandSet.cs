using System;
using Selmevex.Core.Framework.CommandSets;

namespace Selmevex.Core.Framework.Utility
{
    /// <summary>
    /// Creates recipe commands from their names.
    /// </summary>
    public interface ICommandSet
    {
        /// <summary>
        /// A new command instance on every call.
        /// </summary>
        ICommand GetNewCommandInstance(string commandName);
    }
}
