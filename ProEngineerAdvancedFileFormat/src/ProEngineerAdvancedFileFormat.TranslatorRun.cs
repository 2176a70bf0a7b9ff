using System;
using System.Configuration;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Microsoft.Extensions.Logging;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Kernel;
using Selmevex.Core.Framework.Preferences;
using Selmevex.Core.Framework.TranslationLogging;
using Selmevex.Core.Framework.Utility;
using Selmevex.Core.Framework.Utility.Math;

namespace Selmevex.Core.Component.Cad.Implementation.Formats
{
	/// <summary>
	/// The driver of the import: it starts the toolkit translator on the model, which has the
	/// host program write the intermediate XML, the STEP file and featureinfo.txt into a
	/// temporary folder, and then reads those files into the document.
	/// </summary>
	public partial class ProEngineerAdvancedFileFormat : CadFileFormat
	{
		private const string LicensingMutexName = "Selmevex Creo Application";
		private const string DefaultParametricExe = @"Parametric\bin\parametric.exe";
		private const int TranslatorTimeoutMinutes = 60;

		/// <summary>
		/// The file name of the toolkit translator, looked up in the format folder.
		/// </summary>
		private static string GetProToolkitTranslatorName()
		{
			return "CoreProETranslator.exe";
		}

		/// <summary>
		/// Reads the install path of the host program, the program under it, whether temporary
		/// files are kept, and the start-up retries from the format's configuration file
		/// (ProEngineerAdvancedFileFormat.dll.config in the format folder). A missing file or
		/// setting leaves the value as it was.
		/// </summary>
		private static void ReadSettingsFromConfigurationFile()
		{
			try
			{
				string assemblyPath = Path.Combine(CoreFileUtility.GetFormatPath(), "ProEngineerAdvancedFileFormat.dll");
				if (!File.Exists(assemblyPath + ".config"))
				{
					return;
				}
				Configuration configFile = ConfigurationManager.OpenExeConfiguration(assemblyPath);
				foreach (ConfigurationSectionGroup sectionGroup in configFile.SectionGroups)
				{
					if (!sectionGroup.IsDeclared)
					{
						continue;
					}
					foreach (ConfigurationSection section in sectionGroup.Sections)
					{
						if (section is ClientSettingsSection clientSection)
						{
							foreach (SettingElement element in clientSection.Settings)
							{
								ApplySetting(element.Name, element.Value.ValueXml.InnerText);
							}
						}
					}
				}
			}
			catch (ConfigurationErrorsException e)
			{
				Console.WriteLine("Unable to read the Creo format settings: " + e.Message);
			}
		}

		private static void ApplySetting(string name, string value)
		{
			switch (name)
			{
				case "ProEInstallPath":
					ProEngineerInstallPath = value;
					break;
				case "ParametricExePath":
					ParametricExePath = value;
					break;
				case "PreserveTempFiles":
					bool.TryParse(value, out preserveTempFiles);
					break;
				case "MaxStartupRetries":
					int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out maxStartupRetries);
					break;
				case "RetryDelaySeconds":
					int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out retryDelaySeconds);
					break;
			}
		}

		/// <summary>
		/// Reads a .prt/.asm file: checks the read licence and the translator, then lets one
		/// import run at a time (a named mutex shared by all processes) and reads the file.
		/// </summary>
		protected override IOutputArgs OnReadDocument(string fileName, ICadDocument cadDocument, int importActionId, ICoreApplicationSettings importPreferences, ProgressTracker progressTracker)
		{
			if (!ReadLicensed)
			{
				return CoreOutputArgs.Fail("Required license to read " + GetPopularName() + " files could not be obtained");
			}
			if (!IsReadyForUse())
			{
				return CoreOutputArgs.Fail("Could not locate the application to translate Creo files (" + GetProToolkitTranslatorName() + ") in '" + ToolkitExeLocation + "'.");
			}

			using (var licensingMutex = new Mutex(false, LicensingMutexName))
			{
				try
				{
					if (!licensingMutex.WaitOne(TimeSpan.FromSeconds(3), false))
					{
						return CoreOutputArgs.Fail("Advanced Format instance already running. Could not obtain license.");
					}
				}
				catch (AbandonedMutexException)
				{
				}

				try
				{
					return ReadCreoDocument(fileName, cadDocument, importActionId, importPreferences, progressTracker);
				}
				finally
				{
					licensingMutex.ReleaseMutex();
				}
			}
		}

		/// <summary>
		/// Translates the model in a fresh temporary folder and reads the files the translator
		/// wrote. The temporary folder is removed afterwards unless temporary files are kept.
		/// </summary>
		internal IOutputArgs ReadCreoDocument(string fileName, ICadDocument cadDocument, int importActionId, ICoreApplicationSettings importPreferences, ProgressTracker progressTracker)
		{
			var preferences = importPreferences as ProEngineerAdvancedFileFormatImportPreferences
							  ?? (ProEngineerAdvancedFileFormatImportPreferences)ImportPreferences;
			ImportExportReport report = cadDocument.GetOrCreateImportExportReport(importActionId);
			using (IDisposableLogger importLogger = new TranslationLoggerBuilder()
					   .Console(LogLevel.Information)
					   .Report(LogLevel.Information, report)
					   .Build())
			{
				logger = importLogger;
				ClearImportState();

				if (!File.Exists(fileName))
				{
					return CoreOutputArgs.Fail("The file " + fileName + " does not exist.");
				}
				string installPath = GetProEngineerInstallPath();
				if (string.IsNullOrEmpty(installPath) || !Directory.Exists(installPath))
				{
					return CoreOutputArgs.Fail(BadInstallMsg);
				}

				randomFolderPath = TempFolderPath + Guid.NewGuid().ToString("N");
				if (!CreateTempFolder(randomFolderPath))
				{
					return CoreOutputArgs.Fail("Could not create storage for temp files: " + randomFolderPath);
				}

				try
				{
					string baseName = Path.GetFileName(fileName).Split('.')[0];
					string xmlFileName = Path.Combine(randomFolderPath, baseName + ".xml");
					string stepFileName = Path.Combine(randomFolderPath, baseName + ".stp");

					IOutputArgs translated = RunTranslatorWithRetries(fileName, installPath, xmlFileName, stepFileName, preferences);
					if (!translated.Success)
					{
						return translated;
					}
					return ReadProEngineerGeneratedFiles(xmlFileName, stepFileName, cadDocument, importActionId, preferences, progressTracker);
				}
				finally
				{
					DeleteTempFolder();
					logger = null;
				}
			}
		}

		/// <summary>
		/// Starts the translator; a failure to start or reach the host program is retried after a
		/// pause, once lingering host sessions of ours are ended. Licence refusals are not retried.
		/// </summary>
		private IOutputArgs RunTranslatorWithRetries(string fileName, string installPath, string xmlFileName, string stepFileName, ProEngineerAdvancedFileFormatImportPreferences preferences)
		{
			string parametric = string.IsNullOrEmpty(ParametricExePath) ? DefaultParametricExe : ParametricExePath;
			if (!Path.IsPathRooted(parametric))
			{
				parametric = Path.Combine(installPath, parametric);
			}

			ImportOptions options = GetImportOptions();
			double chordHeight = options.MeshChordHeightInMm > 0 ? options.MeshChordHeightInMm : preferences.MeshChordHeight;
			double angleControl = options.MeshAngleControl > 0 ? options.MeshAngleControl : preferences.MeshAngleControl;
			string logFileName = GetLogFileName(randomFolderPath, fileName);
			string arguments = string.Join(" ",
				"-parametric", Quote(parametric),
				"-input", Quote(fileName),
				"-xml", Quote(xmlFileName),
				"-step", Quote(stepFileName),
				"-featureinfo", Quote(Path.Combine(randomFolderPath, "featureinfo.txt")),
				"-log", Quote(logFileName),
				"-family", Quote(preferences.FamilyInstanceName ?? ""),
				"-simprep", Quote(preferences.SimplifiedRepName ?? ""),
				"-chord", chordHeight.ToString(CultureInfo.InvariantCulture),
				"-angle", angleControl.ToString(CultureInfo.InvariantCulture));

			int status = 0;
			for (int attempt = 0; attempt <= maxStartupRetries; attempt++)
			{
				if (attempt > 0)
				{
					logger.Log(LogLevel.Information, "Retrying the translator start (" + attempt + " of " + maxStartupRetries + ")");
					EndLingeringHostSessions();
					Thread.Sleep(TimeSpan.FromSeconds(retryDelaySeconds));
				}

				status = RunTranslator(arguments);
				if (status == (int)ProToolkitErrorCodes.NoError)
				{
					if (!File.Exists(xmlFileName))
					{
						return CoreOutputArgs.Fail("The translator wrote no intermediate XML file." + ReadTranslatorLog(logFileName));
					}
					return CoreOutputArgs.Succeed();
				}
				if (status == (int)ProToolkitErrorCodes.NoLicense || status == (int)ProToolkitErrorCodes.NoAppLicense)
				{
					return CoreOutputArgs.Fail("The Creo host program has no licence for the translation (" + GetProError(status) + ")." + ReadTranslatorLog(logFileName));
				}
				if (!IsStartupFailure(status))
				{
					break;
				}
			}
			return CoreOutputArgs.Fail("The Creo translation failed: " + GetProError(status) + " (" + status + ")." + ReadTranslatorLog(logFileName));
		}

		private static bool IsStartupFailure(int status)
		{
			// PRO_TK_COMM_ERROR, PRO_TK_APP_STARTUP_FAIL, PRO_TK_APP_INIT_FAIL, PRO_TK_APP_COMM_FAILURE
			return status == -11 || status == -94 || status == -95 || status == -97;
		}

		/// <summary>
		/// Runs the translator once and returns its status (0 or a negative toolkit code). A
		/// translator that does not finish in time is ended with the host program it started.
		/// </summary>
		private int RunTranslator(string arguments)
		{
			string translator = Path.Combine(ToolkitExeLocation, GetProToolkitTranslatorName());
			bool onMono = Type.GetType("Mono.Runtime") != null;
			var startInfo = new ProcessStartInfo(onMono ? "mono" : translator, onMono ? Quote(translator) + " " + arguments : arguments)
			{
				UseShellExecute = false,
				CreateNoWindow = true
			};
			logger.Log(LogLevel.Debug, "Starting " + translator + " " + arguments);
			using (Process process = Process.Start(startInfo))
			{
				if (!process.WaitForExit((int)TimeSpan.FromMinutes(TranslatorTimeoutMinutes).TotalMilliseconds))
				{
					KillXTopProcess(process.Id);
					process.Kill();
					return -25; // PRO_TK_ABORT
				}
				// Exit codes arrive as 0..255 on systems that keep only the low byte; the toolkit
				// codes are small negative numbers.
				int exitCode = process.ExitCode;
				return exitCode > 127 && exitCode < 256 ? exitCode - 256 : exitCode;
			}
		}

		/// <summary>
		/// Ends host program sessions without graphics (the ones translators start) that a failed
		/// start left behind.
		/// </summary>
		private static void EndLingeringHostSessions()
		{
			foreach (Process process in ProcessUtility.GetProcessesByName("xtop"))
			{
				if (KillProEProcessesIfRunning(process.Id))
				{
					try
					{
						process.Kill();
					}
					catch (InvalidOperationException)
					{
						// It ended on its own meanwhile.
					}
				}
			}
		}

		private static string ReadTranslatorLog(string logFileName)
		{
			return File.Exists(logFileName) ? " " + File.ReadAllText(logFileName).Trim() : "";
		}

		private static string Quote(string text)
		{
			return "\"" + (text ?? string.Empty).Replace("\"", "\\\"") + "\"";
		}

		/// <summary>
		/// Empties what an earlier import left in the shared (static) tables.
		/// </summary>
		private static void ClearImportState()
		{
			Annotation2Gtols.Clear();
			PartName2PathsDictionary.Clear();
			AssyName2PathsDictionary.Clear();
			CombinedStateViewNameList.Clear();
			ComponentId2GeometryBboxDictionary.Clear();
			ComponentId2GeomPlusGdtBboxDictionary.Clear();
			ExplodeNameDictionary.Clear();
			ExplodeLines.Clear();
			CandidateCosmeticTextLines.Clear();
			OwnerNameToComponentsMap.Clear();
			AllCreatedComponents.Clear();
			Annotation2ViewsMap.Clear();
			ValbezaFeatureIdPath2ToInstancesMap.Clear();
			BulkItems.Clear();
			ComponentId2CurveId2SuppGeomCurveMap.Clear();
			ValbezaFeatureId2SuppGeomMap.Clear();
			ComponentId2QuiltId2SuppGeomMap.Clear();
			QuiltFacePid2SuppGeomMap.Clear();
			SupplementalGeometryIsHidden.Clear();
			BlankNamedLayers.Clear();
			AnnotationElemIsSuppressedInView.Clear();
			SupplementalGeometryIsSuppressedInView.Clear();
			Instance2FeatureIdMap.Clear();
			PartBodyFacePidOffsets.Clear();
			CurvesEmbeddedInEnvelope.Clear();
			WhereIsMyVisualRep.Clear();
			featurePathCadDoc = null;
			creoInstallVersionCode = 0;
		}

		/// <summary>
		/// Creates the view of a combined state on its top-level component. The view matrix maps
		/// model to view coordinates (its rotation rows, once inverted, are the screen's right,
		/// up and towards-the-viewer directions); the window matrix's scale zooms in, and the
		/// window centre is the model point in the middle of the screen. Without a view matrix the
		/// view gets the default camera.
		/// </summary>
		private INamedView CreateMbdView(ICadDocument cadDocument, ICadDagComponent component, string viewName, int importActionId,
			string viewMatrix, string windowMatrix, Vector3d windowCenter)
		{
			INamedView view = cadDocument.GetProduct().CreateNamedView(viewName, RenderMode.Shaded, importActionId, component);
			view.PublishedName = viewName;
			component.AddView(view);

			BBox bbox = GetComponentGeomPlusGdtBBox(component);
			if (string.IsNullOrEmpty(viewMatrix))
			{
				SetDefaultCameraView(view, bbox);
				return view;
			}

			Matrix4x4 viewToModel = GetUnNormalizedMatrix(viewMatrix).Inverse();
			Vector3d up = viewToModel.GetYRotation().Normalize();
			Vector3d towardsViewer = viewToModel.GetZRotation().Normalize();
			view.Projection = EViewProjectionMode.Orthographic;
			view.UpVector = up;
			view.ViewDirection = towardsViewer.Scale(-1.0);

			Vector3d target = windowCenter ?? (bbox.IsEmpty() ? new Vector3d() : bbox.Center());
			double distance = bbox.IsEmpty() ? 1.0 : System.Math.Max(bbox.DiagonalSize, 1.0E-6);
			view.Position = target.Add(towardsViewer.Scale(distance));
			view.TargetDistance = (float)distance;

			double zoom = 1.0;
			if (!string.IsNullOrEmpty(windowMatrix))
			{
				double scale = GetUnNormalizedMatrix(windowMatrix).GetXRotation().Length();
				if (scale > 1.0E-9)
				{
					zoom = scale;
				}
			}
			if (!bbox.IsEmpty())
			{
				view.WindowSize = (float)(bbox.Size() / 2.0 / zoom);
				view.AdjustCameraToAvoidClipping(bbox);
			}
			return view;
		}
	}
}
