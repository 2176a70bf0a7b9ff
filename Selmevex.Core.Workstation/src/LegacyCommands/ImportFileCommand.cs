/*
 * Imports one or more files into the shared CAD document and records the import in the recipe
 * script. ImportCommand first clears a document that holds no data, notes whether a document
 * already existed, and prepares a cache location for a new one. It then runs a new ImportCmd and
 * keeps it in a field for the post-execute step. On success the post-execute step flushes the
 * cache, appends the args to the recipe and regenerates the script, then refreshes the render view
 * and, for a new document, selects the default view. On failure it deletes the cache of a new
 * document and refreshes the view.
 */
using Selmevex.Core.Component.Caching.Implementation;
using Selmevex.Core.Component.Caching.Implementation.Manager;
using Selmevex.Core.Component.Caching.Interfaces.Manager;
using Selmevex.Core.Component.UI.Interfaces.DataObjects; // for ICoreRenderer
using Selmevex.Core.Framework.CommandSets;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Documents.Script;
using Selmevex.Core.Framework.Documents.Script.Commands;
using Selmevex.Core.Framework.Factory;
using Selmevex.Core.Framework.Logging;
using Selmevex.Core.Framework.Logging.Documents;
using Selmevex.Core.Framework.Toolkits;
using Selmevex.Core.Framework.Utility;
using System.Linq;
using System.IO;
using System.Collections.Generic;

namespace Selmevex.Core.Workstation.LegacyCommands
{
    public class ImportFileCommand : FileImporterExporter
    {
        private ICoreRenderer renderControl = null;
        private IRenderToolkit renderToolkit = null;
        /// <summary>
        /// Set in ImportCommand before importing. Post-execute uses it to delete the cache location
        /// on failure and to select the default view on success, each only for a new document.
        /// </summary>
        private bool documentAlreadyExists = false;
        /// <summary>
        /// A new instance is created on each execution. PerformPostExecute reads it after a
        /// successful import.
        /// </summary>
        IImportCmd importCmd = null;
        ViewSelection viewSelectionObject = null;

        #region Constructor

        /// <summary>
        /// The empty EvaluateCanExecute override leaves this value as set here, so recipe changes
        /// do not disable the command.
        /// </summary>
        public ImportFileCommand() : base( "Import File...", "Imports a file and adds the import to the recipe.", new ImportCommandArgsBuilder() )
        {
            // ImportFile is always enabled
            CanExecute = true;
        }

        #endregion Constructor


        #region Core Command

        public override string CommandName => "ImportFile";

        // This is a command parameter as opposed to a property because it cannot be construced from a menu in it's current form
        [CoreCommandParameter( "DefaultImportDirectory", "DefaultImportDirectory" )]
        public string DefaultImportDirectoryParameter
        {
            set
            {
                // The value is kept only when the builder is the concrete
                // ImportExportCommandArgsBuilder. Otherwise it is dropped, and the getter returns
                // an empty string.
                if ( ImportExportCommandArgsBuilder is ImportExportCommandArgsBuilder importExportCommandArgsBuilder )
                {
                    importExportCommandArgsBuilder.DefaultDirectoryLocation = value;
                }
            }

            get
            {
                if(ImportExportCommandArgsBuilder is ImportExportCommandArgsBuilder importExportCommandArgsBuilder)
                {
                    return importExportCommandArgsBuilder.DefaultDirectoryLocation;
                }

                return "";
            }
        }

        [CoreCommandParameter( "RenderToolkit", "RenderToolkit" )]
        public IRenderToolkit RenderToolkit { set { renderToolkit = value; } }

        [CoreCommandParameter( "RenderView", "RenderView" )]
        public ICoreRenderer RenderControlParameter { set { renderControl = value; } }

        [CoreCommandParameter( "ViewSelection", "ViewSelection" )]
        public ViewSelection ViewSelectionParameter { set { viewSelectionObject = value; } }

        protected override void HandleErrors( IUserInputService userInputService, string fileName, ICommandOutputArgs executeStatus )
        {
            // The status may reflect script regeneration rather than the import itself, because
            // PerformPostExecute overwrites it. The status's own message is preferred, with a
            // generic message naming the file as the fallback.
            if ( !executeStatus.Success )
            {
                // Over-ride the execution error message because the default message is terrible
                if (!string.IsNullOrEmpty(executeStatus.ErrorMessage))
                {
                    userInputService.ShowErrorMessage(executeStatus.ErrorMessage, "Import Warning");
                }
                else
                {
                    userInputService.ShowErrorMessage("There was a problem importing file '" + fileName + "'.", "Import Warning");
                }
            }
        }
        protected override void PerformPreExecuteInit()
        {
            // Detaches the document from the render toolkit before importing; UpdateWindow
            // attaches the current document again afterwards.
            renderToolkit?.SetDocument( null );
        }

        protected override void PerformPostExecute( ICommandOutputArgs executeStatus, IImportExportCmdArgs args )
        {
            if(executeStatus.Success)
            {
                // Flushing happens only when caching is on. A flush failure is only logged, and
                // the import still counts as successful.
                if (CoreCacheManager.Instance.GetCacheMode() != ECacheMode.OFF && !CoreCacheManager.Instance.FlushCacheDocuments())
                {
                    LoggingDocument.Instance.Log(LoggingLevel.ERROR, "error", "Error flushing cache documents in import command");
                }
            }
            else
            {
                // Execution failed!
                if (CoreCacheManager.Instance.GetCacheMode() != ECacheMode.OFF && !documentAlreadyExists && !CoreCacheManager.Instance.DeleteCacheLocation(CoreCacheManager.Instance.GetCacheLocation()))
                    {
                    // Only a cache location set up by this import for a new document is deleted;
                    // an existing document keeps its cache.
                    LoggingDocument.Instance.Log(LoggingLevel.ERROR, "error", "Error deleting cache location after Import command error");
                }
                // Update the render view to the previous state
                UpdateWindow();
                // On failure the recipe is left untouched.
                return;
            }

            // Add the command args to the script
            recipe.AddCommandArg( args );

            // import appends to end of script
			List<ICadDagBase> newPartsInstances = importCmd.GetNewlyImportedParts().Cast<ICadDagBase>().ToList();
			newPartsInstances.AddRange(importCmd.GetNewlyImportedInstances());
			newPartsInstances.AddRange(importCmd.GetNewlyImportedAssemblies());
			// Command list order may be wrong (import at the end) so must move commands
			ECadCommandType startAt = recipe.GetNextCommandInOrder(ECadCommandType.IMPORT_COMPONENT);
			// Regenerates the script from the command type that follows IMPORT_COMPONENT through
			// ALIGN_STRUCT, with a fresh tracker. Its result replaces the import status, so a
			// regeneration failure is reported as an import problem.
			var importPostExecuteRegens = recipe.RegenerateScript(startAt, ECadCommandType.ALIGN_STRUCT, new ProgressTracker());
			executeStatus.Success = importPostExecuteRegens.Success;
			executeStatus.ErrorMessage = importPostExecuteRegens.ErrorMessage;

			// The scripts is most likely modified from the command, otherwise we would not be able to perform an import in a saved project.
			// However, if the script is not modified, this does not cause an issue.
			UpdateWindow();

            if (executeStatus.Success)
            {
                // Any successful import marks the project as unsaved.
                IsProjectSaved = false;
                if (!documentAlreadyExists)
                {
                    // Only a document created by this import switches to its default view. If the
                    // product has no default view, the current selection stays.
                    INamedView defaultView = CadDocument.GetProduct().GetDefaultView();
                    if (defaultView != null)
                    {
                        viewSelectionObject.ViewId = defaultView.ViewId;
                    }
                }
            }
        }

        /// <summary>
        /// Shared by the failure and success paths. It attaches the current document, zooms to the
        /// scene extents, shows everything under the root occurrence, and then turns back on the
        /// update notifications that ImportCommand suppressed.
        /// </summary>
        private void UpdateWindow()
        {
            if ( renderToolkit != null )
            {
                if( !renderToolkit.SetDocument( CadDocument ))
                {
                    LoggingDocument.Instance.Log( LoggingLevel.ERROR, "error", "RenderToolkit: SetDocument error" );
                }
                renderControl.ZoomToSceneExtents();
                if (CadProduct?.RootOccurrence != null)
                {
                    renderControl.ShowAll(CadProduct.RootOccurrence.Id);
                }
                renderToolkit.IgnoreDocumentUpdateNotifications = false;
            }
            else
            {
                LoggingDocument.Instance.Log( LoggingLevel.ERROR, "error", "Could not retreive the render toolkit." );
            }
        }

		#endregion // Core Command

		#region Execution

		protected override void EvaluateCanExecute()
		{}

        protected override ICommandOutputArgs DoCommand( IImportExportCmdArgs args, ProgressTracker progressTracker )
        {
            return ImportCommand( args, progressTracker );
        }

		/// <summary>
		/// Execute the import command
		/// </summary>
		/// <returns> ICommandOutputArgs </returns>
		private ICommandOutputArgs ImportCommand( IImportExportCmdArgs ImportArgs, ProgressTracker progressTracker )
		{

            // If the document was in error state from being new or being from a import/publish failure, make it null to allow import
            if(CadDocument != null && !CadDocument.HasAnyData)
            {
                // A document without data is treated as absent. The import then starts a new
                // document, which also makes documentAlreadyExists false and sets up a new cache
                // location.
                CadDocument = null;
            }
            documentAlreadyExists = CadDocument != null;
            // Update notifications stay suppressed for the whole import; UpdateWindow switches
            // them back on.
            renderToolkit.IgnoreDocumentUpdateNotifications = true;

            // Set the cache directory scheme if the document hasn't already been initialised.
            if (CoreCacheManager.Instance.GetCacheMode() != ECacheMode.OFF && !documentAlreadyExists)
            {
                // The cache directory is named after the first file only. For example, an encoded
                // list whose first entry is C:\in\a.step yields the name a.step.
                string cacheLocation = ApplicationInfo.GetCacheDirectoryName(GetFileNameForImporter(ImportArgs.Filename), false );
                // Set the temp directory to the appdata/Selmevex/Cache/projectname directory and do not delete
                if (!CoreCacheManager.Instance.SetCacheLocation(cacheLocation, false ))
                {
                    LoggingDocument.Instance.Log(LoggingLevel.ERROR, "error", "Error setting cache location in import command");
                }
            }

            importCmd = new ImportCmd();
			importCmd.AddCommandArgsToList( ImportArgs );

			// Each decoded file name is quoted and appended. For two files a.step and b.step the
			// message reads "Importing files 'a.step' 'b.step'...".
			string statusMessage = MultiFilenameHelpers.IsMultiFileEncodedString(ImportArgs.Filename) ? "Importing files" + MultiFilenameHelpers.DecodeMultipleFilenames(ImportArgs.Filename).Aggregate("", (a, filename) => a + " '" + filename + "'") + "..." : "Importing file '" + ImportArgs.Filename + "'...";
			progressTracker.SetStatus( statusMessage );

			// The args list holds just the single args added above.
			return importCmd.ExecuteCommand( recipe, importCmd.CommandArgsList, progressTracker );
		}

        private string GetFileNameForImporter(string fileName)
        {
            var actualFile = fileName;
            if (MultiFilenameHelpers.IsMultiFileEncodedString(fileName))
            {
                // For a multi-file string, only the first decoded name is used.
                actualFile = MultiFilenameHelpers.DecodeMultipleFilenames(fileName).First();
            }
            return Path.GetFileName(actualFile);
        }
		#endregion // Execution
	}
}
