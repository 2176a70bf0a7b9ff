using System;
using Selmevex.Core.Framework.Utility;

namespace Selmevex.Core.Component.UI.Interfaces.DataObjects
{
    /// <summary>
    /// Maps recipe command types to the action kinds of the query lists and to the sticker image
    /// of each kind (the sticker image list holds one image per ActionFlags bit, in bit order).
    /// </summary>
    public static class StickerHelpers
    {
        public static ActionFlags GetActionFlagFromCommandType(ECadCommandType commandType)
        {
            switch (commandType)
            {
                case ECadCommandType.RestructureProduct:
                    return ActionFlags.Reorganize;
                case ECadCommandType.DeleteParts:
                    return ActionFlags.Delete;
                case ECadCommandType.CollapseAssembly:
                    return ActionFlags.Collapse;
                case ECadCommandType.ChangeAttributes:
                    return ActionFlags.ChangeAttributes;
                case ECadCommandType.Tessellate:
                case ECadCommandType.cctTessellate:
                case ECadCommandType.cctSimplify:
                case ECadCommandType.cctDefeaturePart:
                    return ActionFlags.Simplify;
                case ECadCommandType.InspectionPlanning:
                case ECadCommandType.InspectionAutomation:
                    return ActionFlags.InspectionCharacteristic;
                case ECadCommandType.ProcessPlanning:
                    return ActionFlags.ProcessPlanning;
                case ECadCommandType.Animation:
                    return ActionFlags.Animation;
                default:
                    return ActionFlags.None;
            }
        }

        /// <summary>The sticker image of the command's action kind; 0 when it has none.</summary>
        public static int GetStickerImageIndexFromCommandType(ECadCommandType commandType)
        {
            int flags = (int)GetActionFlagFromCommandType(commandType);
            int index = 0;
            while (flags > 1)
            {
                flags >>= 1;
                index++;
            }

            return index;
        }
    }
}
