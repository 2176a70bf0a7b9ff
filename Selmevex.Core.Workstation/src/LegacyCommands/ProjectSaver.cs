using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using Selmevex.Core.Component.UI.Interfaces.DataObjects;
using Selmevex.Core.Framework.Factory;
using Selmevex.Core.Framework.CommandSets;
using Selmevex.Core.Framework.Connectors;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Documents.Project;
using Selmevex.Core.Framework.Documents.Script;
using Selmevex.Core.Framework.Documents.Script.Commands;
using Selmevex.Core.Framework.Formats;
using Selmevex.Core.Framework.Logging;
using Selmevex.Core.Framework.Logging.Documents;
using Selmevex.Core.Framework.Utility;


namespace Selmevex.Core.Workstation.LegacyCommands
{
	/// <summary>
	/// Super class for all commands which save a project.
	/// </summary>
	public abstract class ProjectSaver : CoreCommand, IProjectSaver
	{
		private ICadScriptDocument recipe;
		private bool isProjectSaved;
		private string currentProjectFileName;
		protected ICadProjectDocument projectDoc;
		private IBasicSelection selection;
		protected ViewSelection viewSelectionParameter;
		private ViewId contextViewParameter;

		/// <summary>
		/// Implement this method to evaluate CanExecute when property is changed.
		/// </summary>
		protected abstract void EvaluateCanExecute();

		/// <summary>
		/// Initializes a new instance of the <see cref="ProjectSaver"/> class.
		/// </summary>
		/// <param name="displayText">The display text.</param>
		/// <param name="detailedDisplayText">The detailed display text.</param>
		protected ProjectSaver(string displayText, string detailedDisplayText) : base(displayText, detailedDisplayText)
		{
		}

		#region ICommand
		public override ExecutionType PreferredExecutionMode
		{
			get { return ExecutionType.Asynchronous; }
		}

		#endregion

		#region Input parameters

		/// <summary>
		/// Sets the selection parameter.
		/// </summary>
		[CoreCommandParameter("Selection", "CoreSelectionList")]
		public IBasicSelection Selection
		{
			set { selection = value; }
		}

		/// <summary>
		/// Sets a value indicating whether the project document is saved.
		/// </summary>
		/// <value>
		/// <c>true</c> if saved; otherwise, <c>false</c>.
		/// </value>
		[CoreCommandParameter("IsProjectSaved", "IsProjectSaved")]
		public bool IsProjectSaved
		{
			get { return isProjectSaved; }
			set { isProjectSaved = value; }
		}

		/// <summary>
		/// Gets or sets the project doc for this automation session
		/// </summary>
		[CoreCommandParameter("ProjectDoc", "ProjectDoc")]
		public ICadProjectDocument ProjectDoc
		{
			get { return projectDoc; }
			set
			{				
				projectDoc = value;
				// Availability depends on the project document, so it is re-evaluated on every
				// assignment.
				EvaluateCanExecute();
			}
		}
		
		protected virtual ICadProduct CadProduct => CoreToolkitFactory.Instance.GetCadDocument()?.GetProduct();

		/// <summary>
		/// Sets the current project FileName
		/// </summary>
		[CoreCommandParameter("CurrentProjectFileName", "CurrentProjectFileName")]
		public string CurrentProjectFileName
		{
			get { return currentProjectFileName; }
			set
			{
				currentProjectFileName = value;
				// The projectroot preprocessor variable is only maintained while a recipe is
				// attached.
				if (recipe != null)
				{
					if (string.IsNullOrEmpty(currentProjectFileName))
					{
						// No file name -> clear the preprocessor variable.
						CoreToolkitFactory.Instance.SetPreprocessorVariable("projectroot", null);
					}
					else
					{
						try
						{
							// Example: "C:\jobs\a.cax" sets projectroot to "C:\jobs"; an invalid
							// path falls to the catch and clears the variable.
							var projectRoot = Path.GetDirectoryName(currentProjectFileName);
							CoreToolkitFactory.Instance.SetPreprocessorVariable("projectroot", projectRoot);
						}
						catch (Exception ex)
						{
							Log.Log(LoggingLevel.Warning, "error",
								"Unable to set ProjectRoot preprocessor variable." + ex.Message);
							CoreToolkitFactory.Instance.SetPreprocessorVariable("projectroot", null);
						}
					}
				}
			}
		}

		/// <summary>
		/// Sets the view to run this command in.
		/// </summary>
		[CoreCommandParameter("ContextView", "ContextView", true)]
		public ViewId ContextViewParameter
		{
			get { return contextViewParameter; }
			set { contextViewParameter = value; }
		}

		/// <summary>
		/// Sets the viewSelection parameter.
		/// </summary>
		[CoreCommandParameter("ViewSelection", "ViewSelection")]
		public ViewSelection ViewSelectionParameter
		{
			set { viewSelectionParameter = value; }
		}

		/// <summary>
		/// Gets or sets the recipe (also known as the script, command set or job file).
		/// </summary>
		/// <seealso cref="IScriptDocument"/>
		[CoreCommandParameter("Recipe", "Recipe")]
		public ICadScriptDocument Recipe
		{
			get { return recipe; }
			set
			{
				// Unhooks the old recipe before replacing it so a discarded recipe no longer
				// triggers re-evaluation of this command.
				if (recipe != null)
				{
					recipe.DocumentModified -= RecipeDocumentModified;
				}

				recipe = value;

				if (recipe != null)
				{
					recipe.DocumentModified += RecipeDocumentModified;
				}

				EvaluateCanExecute();
			}
		}

		public ICadDocument CadDocument
		{
			get { return CoreToolkitFactory.Instance.GetCadDocument(); }
			set { CoreToolkitFactory.Instance.SetCadDocument(value); }
		}
		#endregion

		private void RecipeDocumentModified(object sender, EventArgs e)
		{
			EvaluateCanExecute();
		}

		/// <summary>
		/// Clears the selection collection.
		/// </summary>
		protected void ClearSelection()
		{
			if (selection != null)
			{
				selection.Clear();
			}
		}

		/// <summary>
		/// Confirms the save data.
		/// </summary>
		/// <returns>The confirmation response.</returns>
		protected ConfirmationResponse ConfirmSave(IUserInputService userInputService)
		{
			// An already-saved project needs no prompt and returns NoAnswer.
			return isProjectSaved
				? ConfirmationResponse.NoAnswer
				: userInputService.AskWhetherToSaveTheProjectOrCancelTheAction();
		}

		/// <summary>
		/// Saves the current project into its automation (CAX) and geometry (CGX) files.
		/// </summary>
		/// <param name="projectFileName">Name of the file to be saved into.</param>
		/// <param name="progressTracker">The progress tracker.</param>
		/// <returns>
		/// The success state of the operation.
		/// </returns>
		protected ICommandOutputArgs SaveProject(string projectFileName, ProgressTracker progressTracker)
		{
			// A .cpx or .cgx name is turned into the matching .cax name, e.g. "p\a.cgx" becomes
			// "p\a.cax".
			if (projectFileName.EndsWith(".cpx", StringComparison.OrdinalIgnoreCase) ||
				 projectFileName.EndsWith(".cgx", StringComparison.OrdinalIgnoreCase))
			{

				projectFileName = Path.Combine(Path.GetDirectoryName(projectFileName), Path.GetFileNameWithoutExtension(projectFileName)+".cax");
			}

			// Two progress steps: the recipe file, then the geometry file.
			progressTracker.Init(2);
			progressTracker.SetStatus(string.Format("Saving project data to file '{0}'...", projectFileName));

			//clear the cache documents since save project implies save all

			if (Component.Caching.Implementation.Manager.CoreCacheManager.Instance.GetCacheMode() != Component.Caching.Interfaces.Manager.ECacheMode.Off)
			{
				if (!Component.Caching.Implementation.Manager.CoreCacheManager.Instance.FlushCacheDocuments())
				{
					LoggingDocument.Instance.Log(LoggingLevel.Warning, "error", "Error flushing cache documents during save project");
				}
			}
			ICommandOutputArgs saveStatus;

			try
			{
				// Check if CPX exists, if so delete it.
				string cpxPath = Path.Combine(Path.GetDirectoryName(projectFileName), Path.GetFileNameWithoutExtension(projectFileName) + ".cpx");
				if (File.Exists(cpxPath))
				{
					File.Delete(cpxPath);
				}
			}
			catch
			{
				// Ignore this for now.
			}
			saveStatus = SaveAutomationDocument(projectFileName, progressTracker.CreateSubtracker());

			progressTracker.FinishedItem();

			// The geometry file is only written after the recipe file saved, so a failed recipe
			// save leaves the old geometry file alone.
			if (saveStatus.Success)
			{
				string cgxProjectFileName = GetGeometryFileFullPath(projectFileName);
				saveStatus = SaveGeometryDocument(cgxProjectFileName, progressTracker.CreateSubtracker());
			}

			// Finished is reported even when the geometry step was skipped, keeping the tracker at
			// two items.
			progressTracker.FinishedItem();

			if (saveStatus.Success)
			{
				// Both are set only after both files saved; setting the file name also updates
				// projectroot.
				IsProjectSaved = true;
				CurrentProjectFileName = projectFileName;
			}

			return saveStatus;
		}

		/// <summary>
		/// Gets the cpx file full path.
		/// </summary>
		/// <param name="projectFileFullPath">The project file full path.</param>
		/// <returns>
		/// The CPX file name.
		/// </returns>
		protected string GetCpxFileFullPath(string projectFileFullPath)
		{
			return GetComplimentFileFullPath(".cpx", projectFileFullPath);
		}

		/// <summary>
		/// Gets the compliment file full path.
		/// </summary>
		/// <param name="compliment">Either .cpx, .cax or .cgx.</param>
		/// <param name="projectFileFullPath">The project file full path.</param>
		/// <returns>The compliment file full path.</returns>
		private string GetComplimentFileFullPath(string compliment, string projectFileFullPath)
		{
			string projectFileName = Path.GetFileNameWithoutExtension(projectFileFullPath);
			// Example: "C:\jobs\a.cax" with ".cgx" gives "C:\jobs\a.cgx".
			return Path.Combine(Path.GetDirectoryName(projectFileFullPath), projectFileName + compliment);
		}

		/// <summary>
		/// Gets the automation file full path.
		/// </summary>
		/// <param name="projectFileFullPath">The project file full path.</param>
		/// <returns>The automation file full path for the CAX file name.</returns>
		protected string GetAutomationFileFullPath(string projectFileFullPath)
		{
			return GetComplimentFileFullPath(".cax", projectFileFullPath);
		}

		/// <summary>
		/// Gets the geometry file full path.
		/// </summary>
		/// <param name="projectFileFullPath">The project file full path.</param>
		/// <returns>The geometry file full path for the CGX file name.</returns>
		protected string GetGeometryFileFullPath(string projectFileFullPath)
		{
			return GetComplimentFileFullPath(".cgx", projectFileFullPath);
		}

		/// <summary>
		/// Saves the geometry document.
		/// </summary>
		/// <param name="inFileName">Name of the file.</param>
		/// <param name="progressTracker">The progress tracker.</param>
		/// <returns>
		/// The success state of the operation.
		/// </returns>
		protected virtual ICommandOutputArgs SaveGeometryDocument(string inFileName, ProgressTracker progressTracker)
		{
			try
			{
				progressTracker.SetStatus(string.Format("Saving geometry data to file '{0}'...", inFileName));
				var ret = new CoreCommandOutputArgs();
				// A missing CAD document fails without an error message.
				if (CadDocument == null)
				{
					ret.Success = false;
					return ret;
				}
				if (string.IsNullOrEmpty(inFileName))
				{
					// No filename for the document.
					ret.ErrorMessage = "Empty Filename";
					return ret;
				}
				var status = ImportExportFileHelpers.ExportCgxFile(inFileName, CadDocument, progressTracker);
				if (!status.Success)
				{
					ret.Success = false;
					ret.ErrorMessage = status.ErrorMessage;
					return ret;
				}
				ret.Success = true;
				return ret;
			}
			catch (Exception ex)
			{
				var ret = new CoreCommandOutputArgs {Success = false, ErrorMessage = ex.Message};
				return ret;
			}
		}

		/// <summary>
		/// Saves the automation document.
		/// </summary>
		/// <param name="fileName">Name of the file.</param>
		/// <param name="progressTracker">The progress tracker.</param>
		/// <returns>
		/// The success state of the operation.
		/// </returns>
		protected virtual ICommandOutputArgs SaveAutomationDocument(string fileName, ProgressTracker progressTracker)
		{
			try
			{
				progressTracker.SetStatus(string.Format("Saving automation recipe to file '{0}'...", fileName));

				var ret = new CoreCommandOutputArgs();
				// Without a recipe there is nothing to write, so the save fails before a file is
				// touched.
				if (Recipe == null)
				{
					ret.Success = false;
					ret.ErrorMessage = "No script to save";
					return ret;
				}
				IDataConnector dataConnector = new CoreFileConnector();
				IFormat format = CoreToolkitFactory.Instance.GetFormat(EFactoryTypes.ICadScriptFormat);

				dataConnector.FilePath = fileName;
				if (!format.SaveDocument(Recipe, dataConnector, progressTracker))
				{
					ret.Success = false;
					ret.ErrorMessage = "Cannot save script to file " + fileName;
					return ret;
				}
				ret.Success = true;
				return ret;
			}
			catch (Exception ex)
			{
				var ret = new CoreCommandOutputArgs {Success = false, ErrorMessage = ex.Message};
				// Exceptions become a failed result carrying the message instead of propagating to
				// the caller.
				return ret;
			}
		}


		/// <summary>
		/// Gets the file to save project as.
		/// </summary>
		/// <param name="userInputService">The user input service.</param>
		/// <returns>
		/// The file to save to, or null if the user cancels the request.
		/// </returns>
		protected string GetFileToSaveProjectAs(IUserInputService userInputService)
		{
			// With no current file the user is asked, seeded with the first imported file's name;
			// once a name exists it is reused without asking.
			if (string.IsNullOrEmpty(CurrentProjectFileName))
			{
				// Create a suggested file name based on the name of the input file.
				string suggestedFileName = null;
				var importCmd = recipe.FindFirstCommandWithName("ImportCmd");
				var importCmdArgs = importCmd?.CommandArgsList.Cast<IImportExportCmdArgs>().FirstOrDefault();
				if (importCmdArgs != null)
				{
					var currentFilename = importCmdArgs.Filename;
					if (MultiFilenameHelpers.IsMultiFileEncodedString(currentFilename))
					{
						// A multi-file import string suggests a name from its first file only.
						currentFilename = MultiFilenameHelpers.DecodeMultipleFilenames(currentFilename).First();
					}
					try
					{
						// Example: an import of "D:\in\part.step" suggests "part.cax"; a path that
						// throws leaves the suggestion null.
						suggestedFileName = Path.GetFileNameWithoutExtension(currentFilename) + ".cax";
					}
					catch
					{
					}
				}
				return userInputService.GetFileNameForSaveAs(suggestedFileName);
			}
			return CurrentProjectFileName;
		}

		/// <summary>
		/// Handles a save error if save did not return success.
		/// </summary>
		/// <param name="saveStatus">The save status.</param>
		/// <param name="userInputService">The user input service.</param>
		protected static void HandlePossibleSaveError(ICommandOutputArgs saveStatus, IUserInputService userInputService)
		{
			if (!saveStatus.Success)
			{
				userInputService.ShowErrorMessage(saveStatus.ErrorMessage, "Save Problem");
			}
		}

		#region IProjectSaver
		IUserInputService IProjectSaver.UserInputService
		{
			set { base.UserInputService = value; }
		}
		#endregion
	}
}
