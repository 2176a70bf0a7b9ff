using System;
using System.Collections.Generic;
using System.Linq;

namespace Selmevex.Core.Framework.Utility
{
    /// <summary>
    /// Maps the command names written in recipes to their command types and to the names shown to
    /// the user.
    /// </summary>
    public static class CadCommandNames
    {
        public const string RestructureProductCmd = "RestructureProductCmd";

        /// <summary>
        /// Recipe command name, its command type and the name shown to the user, one row per
        /// command.
        /// </summary>
        private static readonly Tuple<string, ECadCommandType, string>[] Commands =
        {
            Tuple.Create("ImportCmd", ECadCommandType.Import, "Import"),
            Tuple.Create("AddAttributesCmd", ECadCommandType.AddDataConnectorAttributes, "Add Attributes"),
            Tuple.Create("AddAnnotationsCmd", ECadCommandType.AddAnnotations, "Add Annotation"),
            Tuple.Create("SetInitialPositionCmd", ECadCommandType.SetInitialPosition, "Set Initial Position"),
            Tuple.Create("InspectionPlanningCmd", ECadCommandType.InspectionPlanning, "Inspection Planning"),
            Tuple.Create(RestructureProductCmd, ECadCommandType.RestructureProduct, "Reorganize"),
            Tuple.Create("DeleteCmd", ECadCommandType.DeleteParts, "Delete"),
            Tuple.Create("CollapseAssemblyCmd", ECadCommandType.CollapseAssembly, "Collapse Assembly"),
            Tuple.Create("AddCharmCmd", ECadCommandType.AddCharm, "Add Callout"),
            Tuple.Create("AddOverlayTextBoxCmd", ECadCommandType.AddOverlayTextBox, "Add Overlay Text Box"),
            Tuple.Create("ProcessPlanningCmd", ECadCommandType.ProcessPlanning, "Process Planning"),
            Tuple.Create("ViewCmd", ECadCommandType.IncrementalRefresh, "View"),
            Tuple.Create("AnimationCmd", ECadCommandType.Animation, "Animation"),
            Tuple.Create("QueryCmd", ECadCommandType.Query, "Query"),
            Tuple.Create("GenerateInspectionCharacteristicCmd", ECadCommandType.Inspection, "Generate Inspection Characteristic"),
            Tuple.Create("ChangeAttributesCmd", ECadCommandType.ChangeAttributes, "Attributes"),
            Tuple.Create("TessellateCmd", ECadCommandType.Tessellate, "Tessellate"),
            Tuple.Create("ExecutePlugInsCmd", ECadCommandType.ExecutePlugIns, "Plug-in"),
            Tuple.Create("ExportCmd", ECadCommandType.Export, "Export"),
            Tuple.Create("AddWatermarkCmd", ECadCommandType.AddWatermark, "Add Watermark"),
            Tuple.Create("DeleteWatermarkCmd", ECadCommandType.DeleteWatermark, "Delete Watermark"),
            Tuple.Create("AddOrUpdateDocumentPropertiesCmd", ECadCommandType.AddOrUpdateDocumentProperties, "Add or Update Document Properties"),
            Tuple.Create("GetDocumentPropertiesCmd", ECadCommandType.GetDocumentProperties, "Get Document Properties")
        };

        /// <summary>
        /// Returns Invalid for a name that is not a recipe command.
        /// </summary>
        public static ECadCommandType GetCommandEnumFromStringName(string commandName)
        {
            var row = Commands.FirstOrDefault(c => c.Item1 == commandName);
            return row != null ? row.Item2 : ECadCommandType.Invalid;
        }

        /// <summary>
        /// Returns null for a type that has no recipe command, so a lookup by that name finds
        /// nothing.
        /// </summary>
        public static string GetCommandNameFromEnum(ECadCommandType commandType)
        {
            return Commands.FirstOrDefault(c => c.Item2 == commandType)?.Item1;
        }

        /// <summary>
        /// An unknown name is shown without its "Cmd" suffix.
        /// </summary>
        public static string GetUserFriendlyActionNameFromCommandName(string commandName)
        {
            var row = Commands.FirstOrDefault(c => c.Item1 == commandName);
            if (row != null)
            {
                return row.Item3;
            }

            if (commandName != null && commandName.EndsWith("Cmd", StringComparison.Ordinal))
            {
                return commandName.Substring(0, commandName.Length - 3);
            }

            return commandName;
        }
    }
}
