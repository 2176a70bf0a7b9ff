using System;
using System.Collections.Generic;
using Selmevex.Core.Framework.CommandSets;

namespace Selmevex.Core.Framework.Utility
{
    /// <summary>
    /// One entry of a script's command list: the command and the bindings of its inputs to
    /// script variables.
    /// </summary>
    public class ScriptCommandContainer
    {
        public ScriptCommandContainer(ICommand command, IDictionary<string, string> bindings)
        {
            Command = command ?? throw new ArgumentNullException(nameof(command));
            Bindings = bindings != null
                ? new Dictionary<string, string>(bindings)
                : new Dictionary<string, string>();
        }

        public ICommand Command { get; }

        /// <summary>
        /// Command input name to variable name.
        /// </summary>
        public IDictionary<string, string> Bindings { get; }
    }
}
