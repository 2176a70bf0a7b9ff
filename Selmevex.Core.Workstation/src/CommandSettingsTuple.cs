/*
 * Holds a reorganize command together with its settings object. The constructor stores both
 * references without checks, and the getters return exactly what was passed in, null included.
 */
using Selmevex.Core.Framework.CommandSets;
using Selmevex.Core.Framework.Utility;

namespace Selmevex.Core.Workstation
{
    /// <summary>
    /// A registered reorganize command together with the settings object it reads.
    /// </summary>
    public class CommandSettingsTuple
    {
        private readonly IReorganizeSettings settings;
        private readonly ICommand command;

        public CommandSettingsTuple(IReorganizeSettings settings, ICommand command)
        {
            this.settings = settings;
            this.command = command;
        }

        public ICommand GetCommand()
        {
            return command;
        }

        public IReorganizeSettings GetSettings()
        {
            return settings;
        }
    }
}
