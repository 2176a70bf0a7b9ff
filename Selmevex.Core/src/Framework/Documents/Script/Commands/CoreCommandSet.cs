/*
 * Turns a command name from a recipe script into a fresh ICommand object. GetNewCommandInstance
 * builds a new instance on every call, so callers never share command state through this class.
 * Most names map to a command type in this namespace. ExecutePlugInsCmd is loaded at run time from
 * a separate assembly, four names yield null, and any other name is logged and raised as an
 * exception.
 */
using Selmevex.Core.Framework.CommandSets;
using Selmevex.Core.Framework.Documents.Script.Commands;
using Selmevex.Core.Framework.Factory;
using Selmevex.Core.Framework.Logging.Documents;
using Selmevex.Core.Framework.Utility;
using System;
using System.IO;
using System.Reflection;

namespace Selmevex.Core.Framework.Documents.Script.Commands
{
    public class CoreCommandSet : ICommandSet
    {
        public ICommand GetNewCommandInstance(string commandName)
        {
            // Names are matched exactly and case-sensitively, so a name such as "deletecmd" falls
            // to the default branch and throws.
            switch (commandName)
            {
                case "AddCharmCmd":
                    return new AddCharmCmd();
                case "AddOverlayTextBoxCmd":
                    return new AddOverlayTextBoxCmd();
                case "ImportCmd":
                    return new ImportCmd();
                case "ExportCmd":
                    return new ExportCmd();
                case "DeleteCmd":
                    return new DeleteCmd();
                case "SetInitialPositionCmd":
                    return new SetInitialPositionCmd();
                case "AddAttributesCmd":
                    return new AddAttributesCmd();
                case "AddAnnotationsCmd":
                    return new AddAnnotationsCmd();
                case "ViewCmd":
                    return new ViewCmd();
                case "AnimationCmd":
                    return new AnimationCmd();
                case "ChangeAttributesCmd":
                    return new ChangeAttributesCmd();
                case "TessellateCmd":
                    return new TessellateCmd();
                case "RestructureProductCmd":
                    return new RestructureProductCmd();
                case "QueryCmd":
                    return new QueryCmd();
                case "ProcessPlanningCmd":
                    return new ProcessPlanningCmd();
                case "InspectionPlanningCmd":
                    return new InspectionPlanningCmd();
                case "GenerateInspectionCharacteristicCmd":
                    return new GenerateInspectionCharacteristicCmd();
                case "AddOrUpdateDocumentPropertiesCmd":
                    return new AddOrUpdateDocumentPropertiesCmd();
                case "GetDocumentPropertiesCmd":
                    return new GetDocumentPropertiesCmd();
                case "AddWatermarkCmd":
                    return new AddWatermarkCmd();
                case "DeleteWatermarkCmd":
                    return new DeleteWatermarkCmd();
                case "ExecutePlugInsCmd":
                    // root is read outside the try because the catch block uses it in its message;
                    // an exception raised inside GetRootPath itself is not caught here.
                    string root = CoreFileUtility.GetRootPath();
                    // Assembly.CreateInstance returns null when the named type is not in the
                    // assembly, so that case returns null rather than reaching the catch; only
                    // load or construction exceptions are logged and rethrown.
                    try
                    {
                        // Load the CoreSdkApi assembly and create an instance of the recipe command object.
                        return (ICommand)Assembly.LoadFile(Path.Combine(root, "CoreSdkApi.dll")).CreateInstance("Selmevex.CoreSdkApi.ExecutePlugInsCmd");
                    }
                    catch (Exception ex)
                    {
                        // Problem loading CoreSdkApi.  Log comment and throw new exception.
                        var message = "Unable to load CoreSdkApi.dll and/or ExecutePlugInsCmd from " + root + ". " + ex.Message;
                        LoggingDocument.LogError(message);
                        // The new exception carries only the combined text; the original exception
                        // object is not attached as an inner exception.
                        throw new Exception(message);
                    }
                case "CollapseAssemblyCmd":
                    return new CollapseAssemblyCmd();
                // These four names are recognised but have no command object, so the caller
                // receives null instead of the exception an unknown name raises.
                case "RemoveFilletsCmd":
                case "FillHolesCmd":
                case "SuppressViewCmd":
                case "RemoveFacesCmd":
                    return null;
                default:
                    var errorMessage = "Command '" + commandName + "' is unknown.";
                    LoggingDocument.LogError(errorMessage);
                    throw new Exception(errorMessage);
            }
        }
    }
}
