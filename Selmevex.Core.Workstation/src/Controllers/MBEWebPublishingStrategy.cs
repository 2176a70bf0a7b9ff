/*
 * Opens a web publishing export entry in the browser and manages that entry. The server base URL
 * and content id come from the entry's export options, and together they form a /view/{id}/
 * address. Open launches that address and ErrorText reports whether it can be built. Remove asks
 * the user before dropping the export command. Refresh runs a refresh command with the entry's
 * action id held in a shared container variable. Each option lookup tries a short key first and
 * falls back to a long format-qualified key.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using Selmevex.Core.Component.UI.Interfaces.DataObjects;
using Selmevex.Core.Framework.CommandSets;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Documents.Script;
using Selmevex.Core.Framework.Formats;
using Selmevex.Core.Workstation.Interfaces;

namespace Selmevex.Core.Workstation.Controllers
{
    public class MBEWebPublishingStrategy : FileStrategy
    {
        /// <summary>
        /// The direction is fixed to Export for the base class; the other arguments pass through
        /// unchanged.
        /// </summary>
        public MBEWebPublishingStrategy(ICadBaseController appController, WorkspaceItem item, ICadScriptDocument recipe, IScriptDocument commandContainer, IUserInputService userInputService, IEnumerable<IFormat> allFormats)
            : base(appController, FileDirection.Export, item, recipe, commandContainer, userInputService, allFormats)
        {
            
        }

        public override void Open()
        {
            // Any failure is shown to the user instead of being thrown, whether it is a missing
            // option, a malformed URL or a failed launch.
            try
            {
                var webUri    = InternalBuildUri();
                    
                Process.Start(webUri.ToString());
            }
            catch (Exception e)
            {
                UserInputService.ShowErrorMessage(e.Message );
            }
        }

        public override String ErrorText
        {
            get
            {
                try
                {
                    // The URI is built only to see whether it throws; an empty string means the
                    // location is usable.
                    var webUri = InternalBuildUri();
                }
                catch(Exception e)
                {
                    return "Invalid content location (URL). " + e.Message;
                }

                return "";
            }
        }

        Uri InternalBuildUri()
        {
            var exportCmdArgs = (IImportExportCmdArgs)Item.CommandArgs;
            // If neither key is set, documentId is null and String.Format writes it as empty,
            // giving /view//; an id of 42 gives /view/42/.
            var documentId    = (String) exportCmdArgs.GetOption("ContentId") ?? (String) exportCmdArgs.GetOption( "Selmevex.Core.Component.Cad.Implementation.Formats.MBEWebFormat.DocumentId");
            var serverUrl     = (String) exportCmdArgs.GetOption("ServerBaseUrl");
            // A server URL that is still null here makes the Uri constructor throw, which Open and
            // ErrorText then report.
            if(serverUrl == null )
                serverUrl    = (String) exportCmdArgs.GetOption( "Selmevex.Core.Component.Cad.Implementation.Formats.MBEWebFormat.ServerBaseUrl");
            var path          = String.Format( CultureInfo.InvariantCulture, "/view/{0}/", documentId );
            // Because the path is rooted, it replaces any path on the base, so a base ending in
            // /app/ with id 42 resolves to /view/42/ on the same host.
            var webUri        = new Uri( new Uri( serverUrl ), path );
            return webUri;
        }

        public override void Remove()
        {
            var exportCmdArgs = (IImportExportCmdArgs) Item.CommandArgs;
            // The export command is removed only when the user answers yes.
            if(UserInputService.AskYesNoQuestion("Are you sure you want to remove the Selmevex Collaborate publishing action?", "Remove Selmevex Collaborate Publishing Action?", false))
                AppController.RemoveExportCmd(exportCmdArgs);
        }

        public override void Refresh()
        {
            // The action id is passed to the refresh command through a container variable. The
            // finally block resets it to -1 even if the command throws, so the variable never
            // keeps this entry's id after the call.
            CommandContainer.SetVariable("SelectedExportActionId",     Item.CommandArgs.ActionId );
            try
            {
                CommandContainer.ExecuteCommand("Trans_RefreshExport", null);
            }
            finally
            {
                CommandContainer.SetVariable("SelectedExportActionId", -1);
            }
        }

        public override String PrimaryPath
        {
            get
            {
                // The primary path is stored as the template file option, so the getter and setter
                // read and write that option directly.
                return (String) ( (IImportExportCmdArgs) Item.CommandArgs ).GetOption( "Selmevex.Core.Component.Cad.Implementation.Formats.MBEWebFormat.TemplateFile" );
            }
            set
            {
                ( (IImportExportCmdArgs) Item.CommandArgs ).SetOption( "Selmevex.Core.Component.Cad.Implementation.Formats.MBEWebFormat.TemplateFile", value );
            }
        }

        public String BuildDescription()
        {
            var exportCmdArgs = (IImportExportCmdArgs)Item.CommandArgs;
            // If neither name option is set, contentName is null and the result is "Collaborate
            // ()".
            var contentName   = (String) exportCmdArgs.GetOption( "ContentName" ) ?? (String) exportCmdArgs.GetOption( "Selmevex.Core.Component.Cad.Implementation.Formats.MBEWebFormat.DocumentName");
            return "Collaborate (" + contentName + ")";
        }
    }
}
