/*
 * Provides the shared flow for commands that import or export a file through a recipe script.
 * OnPreExecute asks the args builder for command args. OnExecute passes those args to the derived
 * DoCommand. OnPostExecute hands the resulting status to PerformPostExecute and then to
 * HandleErrors. The args and the status are kept in instance fields between these phases, so the
 * phases must run in that order on the same instance. Assigning a recipe subscribes to its
 * DocumentModified event, so later edits to the recipe re-run the derived EvaluateCanExecute.
 */
using Selmevex.Core.Component.Caching.Implementation.Manager;
using Selmevex.Core.Component.UI.Interfaces.DataObjects;
using Selmevex.Core.Framework.CommandSets;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Documents.Script;
using Selmevex.Core.Framework.Documents.Script.Commands;
using Selmevex.Core.Framework.Factory;
using Selmevex.Core.Framework.Logging.Documents;
using Selmevex.Core.Framework.Logging;
using Selmevex.Core.Framework.Toolkits;
using Selmevex.Core.Framework.Utility;
using System;

namespace Selmevex.Core.Workstation.LegacyCommands
{
	public abstract class FileImporterExporter : CoreCommand, IImportExportCommandArgsBuilderUser
	{
		/// <summary>
		/// Set only through the CadScriptDocument setter, which keeps the DocumentModified
		/// subscription matched to whichever document is held here.
		/// </summary>
		protected ICadScriptDocument recipe = null;

		private bool projectSaved = false;

		#region NotifyConditionChanged

		private void Recipe_DocumentModified( object sender, EventArgs e )
		{
			EvaluateCanExecute();
		}

		#endregion NotifyConditionChanged

		protected FileImporterExporter( string displayText, string detailedDisplayText, IImportExportCommandArgsBuilder importExportCommandArgsBuilder) : base( displayText, detailedDisplayText )
		{
			ImportExportCommandArgsBuilder = importExportCommandArgsBuilder;
		}

		public override ExecutionType PreferredExecutionMode { get => ExecutionType.MultiThreaded; }

		#region CommandParameters

		[CoreCommandParameter( "IsProjectSaved", "IsProjectSaved" )]
		public bool IsProjectSaved
		{
			set
			{
				this.projectSaved = value;
			}

			get
			{
				return this.projectSaved;
			}
		}

		[CoreCommandParameter( "Recipe", "Recipe" )]
		public ICadScriptDocument CadScriptDocument
		{
			// The previous recipe is unsubscribed first, so only the current recipe can trigger
			// EvaluateCanExecute. Null is accepted and leaves no subscription.
			set
			{
				if ( recipe != null )
				{
					recipe.DocumentModified -= new EventHandler<EventArgs>( Recipe_DocumentModified );
				}

				recipe = value;

				if ( recipe != null )
				{
					recipe.DocumentModified += new EventHandler<EventArgs>( Recipe_DocumentModified );
				}

				EvaluateCanExecute();
			}
		}

		protected virtual ICadProduct CadProduct
		{
			get
			{
				// Null when the toolkit factory currently holds no document.
				return CadDocument?.GetProduct();
			}
		}
		
		/// <summary>
		/// Not stored on the command: it reads and writes the document held by the shared toolkit
		/// factory, so setting it changes the document for every user of that factory.
		/// </summary>
		protected ICadDocument CadDocument
		{
			get
			{
				return CoreToolkitFactory.Instance.GetCadDocument();
			}

			set
			{
                CoreToolkitFactory.Instance.SetCadDocument( value );
			}
		}

		public IImportExportCommandArgsBuilder ImportExportCommandArgsBuilder { get; set; }

		#endregion // CommandParameters

		protected virtual IImportExportFileHelpers GetImportExportHelpers()
		{
			// A new helper is created on each call; derived classes can override this to supply a
			// different implementation.
			return new ImportExportFileHelpers();
		}



		#region Execution

		protected abstract void EvaluateCanExecute();
		protected abstract ICommandOutputArgs DoCommand( IImportExportCmdArgs args, ProgressTracker progressTracker );
		protected abstract void PerformPostExecute( ICommandOutputArgs executeStatus, IImportExportCmdArgs args );
		protected abstract void HandleErrors( IUserInputService userInputService, string fileName, ICommandOutputArgs executeStatus );

		protected override bool OnPreExecute( IUserInputService userInputService, object commandParameter = null )
		{
			bool has3dData;
			// An import always offers both kinds of data. An export offers only what the current
			// document holds, so with no document both flags are false.
			if ( this.ImportExportCommandArgsBuilder.Direction == FileDirection.Import )
			{
				has3dData = true;
			}
			else
			{
				has3dData = CadDocument?.Has3DData == true;
			}

			bool hasNon3dData;
			if ( this.ImportExportCommandArgsBuilder.Direction == FileDirection.Import )
			{
				hasNon3dData = true;
			}
			else
			{
				hasNon3dData = CadDocument?.HasNon3DData == true;
			}

			// The availability flags are published on the factory only while BuildNewCommandArgs
			// runs, and are reset to true straight afterwards.
			CoreToolkitFactory.Instance.Is3DDataAvailableForPublishing = has3dData;
			CoreToolkitFactory.Instance.IsNon3dDataAvailableForPublishing= hasNon3dData;
            // Create the command args using the command args builder
            importExportCmdArgs = this.ImportExportCommandArgsBuilder.BuildNewCommandArgs( has3dData, hasNon3dData );
			CoreToolkitFactory.Instance.Is3DDataAvailableForPublishing = true;
			CoreToolkitFactory.Instance.IsNon3dDataAvailableForPublishing = true;

			// If importExportCommandArgs is empty, the user did not setup the dialog properly.
			if ( this.importExportCmdArgs == null )
			{
				// No args means PerformPreExecuteInit is skipped and pre-execution reports
				// failure.
				return false;
			}

			// perform some pre-execute initial actions
			PerformPreExecuteInit();

			return true;
		}

		/// <summary>
		/// Carries the result of OnExecute to OnPostExecute; importExportCmdArgs carries the args
		/// built in OnPreExecute to both later phases.
		/// </summary>
		ICommandOutputArgs executeStatus = null;
		IImportExportCmdArgs importExportCmdArgs = null;

		protected override void OnExecute( ProgressTracker progressTracker, object commandParameter )
		{
			executeStatus = DoCommand( importExportCmdArgs, progressTracker );
		}

		protected override void OnPostExecute( IUserInputService userInputService )
		{
			// Runs before HandleErrors, so a derived post-execute step can change the status that
			// is reported; ImportFileCommand does this with its regeneration result.
			PerformPostExecute( executeStatus, importExportCmdArgs );

			// handle task errors
			HandleErrors( userInputService, importExportCmdArgs.Filename, executeStatus);
		}

		/// <summary>
		/// Empty hook that runs only after args were built successfully.
		/// </summary>
		protected virtual void PerformPreExecuteInit()
		{}

		#endregion Execution
	}
}
