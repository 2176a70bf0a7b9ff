using System;

namespace Selmevex.Core.Framework.Utility
{
    /// <summary>
    /// Identifies one recipe action: its action id and its command type.
    /// </summary>
    public class ActionInfo
    {
        public ActionInfo(int actionId, ECadCommandType commandType)
        {
            ActionId = actionId;
            CommandType = commandType;
        }

        public int ActionId { get; }

        public ECadCommandType CommandType { get; }
    }
}
