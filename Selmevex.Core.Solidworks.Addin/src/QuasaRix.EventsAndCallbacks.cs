using System;
using System.IO;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using Selmevex.Core.Solidworks.Addin.Support;

namespace Selmevex.Core.Solidworks.Addin
{
	public partial class QuasaRix
	{
		/// <summary>
		/// Attaches the application's events: document changes and loads, and the command
		/// notifications that keep the annotation views and face names in step.
		/// </summary>
		private bool AttachSwEvents()
		{
			try
			{
				swEventPtr.ActiveDocChangeNotify += OnDocChange;
				swEventPtr.DocumentLoadNotify2 += OnDocLoad;
				swEventPtr.ActiveModelDocChangeNotify += OnModelChange;
				swEventPtr.CommandOpenPreNotify += CommandOpenPreNotify;
				swEventPtr.CommandCloseNotify += CommandCloseNotify;
				return true;
			}
			catch (Exception e)
			{
				Console.WriteLine(e.Message);
				return false;
			}
		}

		/// <summary>
		/// Detaches what AttachSwEvents attached.
		/// </summary>
		private bool DetachSwEvents()
		{
			try
			{
				swEventPtr.ActiveDocChangeNotify -= OnDocChange;
				swEventPtr.DocumentLoadNotify2 -= OnDocLoad;
				swEventPtr.ActiveModelDocChangeNotify -= OnModelChange;
				swEventPtr.CommandOpenPreNotify -= CommandOpenPreNotify;
				swEventPtr.CommandCloseNotify -= CommandCloseNotify;
				return true;
			}
			catch (Exception e)
			{
				Console.WriteLine(e.Message);
				return false;
			}
		}

		/// <summary>
		/// Before a command that rebuilds the part's bodies (and loses the face names the
		/// annotations are associated with), copies the bodies to a hidden new part, so
		/// ReMapModelNamesForFaceAssociations can give the names back when the command closes.
		/// Returns 0 so the command goes on.
		/// </summary>
		private int CopyImportedBodyToANewDocument()
		{
			var swActivePart = iSwApp.ActiveDoc as IPartDoc;
			if (swActivePart == null || !ContainsFaceAssociations())
				return 0;

			var activeTitle = ((IModelDoc2) swActivePart).GetTitle();
			iSwApp.DocumentVisible(false, (int) swDocumentTypes_e.swDocPART);
			IPartDoc tempPart = null;
			try
			{
				tempPart = CreateSwPart();
				if (tempPart == null)
					return 0;
				foreach (var bodyType in new[] { swBodyType_e.swSolidBody, swBodyType_e.swSheetBody })
				{
					var bodies = (object[]) swActivePart.GetBodies2((int) bodyType, false);
					if (bodies == null)
						continue;
					foreach (IBody2 body in bodies)
						CreateFeatureFromBody(tempPart, body, bodyType == swBodyType_e.swSolidBody);
				}
				tempDocUsedForRebindingModelNames = tempPart;
			}
			catch (Exception)
			{
				// Without the copy the names cannot be given back; the command still runs.
				if (tempPart != null)
					iSwApp.QuitDoc(((IModelDoc2) tempPart).GetTitle());
				tempDocUsedForRebindingModelNames = null;
			}
			finally
			{
				iSwApp.DocumentVisible(true, (int) swDocumentTypes_e.swDocPART);
				int errors = 0;
				iSwApp.ActivateDoc3(activeTitle, false, (int) swRebuildOnActivation_e.swDontRebuildActiveDoc, ref errors);
			}
			return 0;
		}

		/// <summary>
		/// Opens a 3D PDF (the file-open item added at connection): the recipe runner imports the
		/// PDF and writes it as a model file, which is then opened.
		/// </summary>
		public void OpenPdfCallback(string fileName)
		{
			var preferences = new AddInPreferences();
			var tempFolder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
			if (!CreateTempFolder(tempFolder))
			{
				ShowUserInfoMessage("Unable to create a temporary folder for importing the PDF.");
				return;
			}
			tempFolders.Add(tempFolder);
			var modelFile = Path.Combine(tempFolder, Path.GetFileNameWithoutExtension(fileName) + ".sldprt");
			var recipe = RecipeCreator.CreateImportRecipe(fileName, modelFile, preferences.RepairImportedData);
			if (RunCoreWrapper(recipe, "Opening the 3D PDF...", "A problem occurred when opening the 3D PDF.", knownErrorsOpenPdf))
				return;
			if (!File.Exists(modelFile))
			{
				ShowUserInfoMessage("The 3D PDF gave no model to open.");
				return;
			}
			var specification = (IDocumentSpecification) iSwApp.GetOpenDocSpec(modelFile);
			specification.Silent = true;
			if (iSwApp.OpenDoc7(specification) == null)
				ShowUserInfoMessage("Unable to open the model imported from the 3D PDF.");
		}

		/// <summary>
		/// Ends an annotation pick: no annotation is selected and the faces are no longer
		/// highlighted.
		/// </summary>
		internal void ClearAnnotationSelection()
		{
			OpenGL.UnselectAllGdtAnnotations();
			var activeModelDoc = iSwApp.ActiveDoc as IModelDoc2;
			if (activeModelDoc == null)
				return;
			activeModelDoc.ClearSelection2(true);
			ForceRedraw();
		}
	}
}
