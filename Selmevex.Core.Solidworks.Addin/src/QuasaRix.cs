/*
 * Runs inside SolidWorks as an add-in. It registers itself in the registry, builds a command group
 * and a part command tab, and hooks application and document events. Each model change rebuilds a
 * map from cadId to model document and reads the document's third-party storage stream into static
 * maps of annotation and view data; those maps then drive annotation drawing, face highlighting
 * and view orientation when certain commands fire. Publishing a PDF gathers settings through
 * dialogs, writes temporary files for OLE objects, tables and an optional STEP copy, runs an
 * external wrapper process on a recipe, then deletes those temporary files. ConnectToSW must run
 * before anything else because nearly every method dereferences iSwApp, and DisconnectFromSW
 * releases the COM objects and clears the shared maps.
 */
using System;
using System.IO;
using System.Reflection;

using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Diagnostics;
using System.Security;
using System.Windows.Forms;
using System.Xml;
using Microsoft.Win32;

using SolidWorksTools;
using SolidWorksTools.File;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

using CoreSWTranslator;

using Selmevex.Core.Framework.Primitives;
using Selmevex.Core.Framework.Formats;
using Selmevex.Core.Framework.Licensing;
using Selmevex.Core.Framework.Utility;
using Selmevex.Core.Framework.Utility.Math;

using Selmevex.Core.Solidworks.Addin.Support;

namespace Selmevex.Core.Solidworks.Addin
{

	[Guid("97c4d6c2-3c2f-40c8-a61a-eb0557b2753f")]
	[ComVisible(true)]
	[SwAddin(Description = "Selmevex Core MBEWorks", 
			Title = "Selmevex Core MBEWorks", 
			LoadAtStartup = true)]
	public partial class QuasaRix : SolidWorks.Interop.swpublished.ISwAddin, ILicenseEventHandler
	{
		#region Private Variables
		/// <summary>
		/// Set in ConnectToSW, then released and set to null in DisconnectFromSW. Most methods
		/// dereference it without a null check, so they may only run between those two calls.
		/// </summary>
		private ISldWorks iSwApp = null;
		private ICommandManager iCmdMgr = null;
		/// <summary>
		/// Cookie SolidWorks hands to ConnectToSW. It is passed back to SetAddinCallbackInfo,
		/// GetCommandManager and AddFileOpenItem2.
		/// </summary>
		private int addinId = 0;
		private BitmapHandler iBmp;
		private LicenseWatcher mLicenseWatcher;
		/// <summary>
		/// The same id creates the group in AddCommands and removes it in RemoveCommandMgr, so both
		/// calls must keep using this constant.
		/// </summary>
		private const int MainCmdGroupId = 5;
		private SldWorks swEventPtr;
		/// <summary>
		/// One event handler per open part or assembly, keyed by document.
		/// AttachModelDocEventHandler adds entries, DetachModelEventHandler removes them, and
		/// ConnectToSW replaces the whole dictionary.
		/// </summary>
		private Dictionary<ModelDoc2, DocumentEventHandler> openDocs = new Dictionary<ModelDoc2, DocumentEventHandler>();
		/// <summary>
		/// Maps a cadId to the document that carries it. CreateCadIdToModelDocMap fills it, and a
		/// non-empty map is what IsCoreGeneratedFile tests, so it decides whether commands are
		/// intercepted at all.
		/// </summary>
		private readonly Dictionary<int, IModelDoc2> activeDocs = new Dictionary<int, IModelDoc2>();
		/// <summary>
		/// Joined with "ANNOTATIONVIZDATA" to name the third-party storage that ReadSelmevexData
		/// opens and releases; both calls must use the same full name.
		/// </summary>
		private const string PrefixForThirdPartyData = "SELMEVEX-";
		/// <summary>
		/// Empty, so TryToShowKnownError never matches on publish and any non-empty log leads
		/// straight to the "View log?" question.
		/// </summary>
		private readonly Func<String, String>[] knownErrorsPublishPdf = {};
		/// <summary>
		/// Each function receives the whole wrapper log and returns a user message or null;
		/// TryToShowKnownError shows the first non-null result.
		/// </summary>
		private readonly Func<String, String>[] knownErrorsOpenPdf = {(s) => s.Contains("File contains only mesh data") ? "Selmevex Core MBEWorks does not support 3D PDFs that contain only visualization (tessellated) geometry.  Precise (b-rep) geometry is required in the 3D PDF for import into SolidWorks via Selmevex Core MBEWorks." : null};
		private SemanticAnnotationDataPMPage annotationPMPage;
		/// <summary>
		/// Static and shared by all instances. ReMapModelNamesForFaceAssociations reads its faces,
		/// closes the document and sets the field back to null; while it is null the remap does
		/// nothing.
		/// </summary>
		private static IPartDoc tempDocUsedForRebindingModelNames;
		/// <summary>
		/// View name to view data. Filled by HandleViewsRead, cleared by ClearAllMaps; being
		/// static, it is shared by every instance.
		/// </summary>
		private static readonly Dictionary<string, ViewInfo> viewInfos = new Dictionary<string, ViewInfo>();
		/// <summary>
		/// Annotation id to its properties and associated face ids. The two read handlers merge
		/// into one entry per id, and NeedToDrawAnnotations reports true whenever it holds any
		/// entry.
		/// </summary>
		private static readonly Dictionary<int, AnnotationInfo> annotationInfos = new Dictionary<int, AnnotationInfo>();
		/// <summary>
		/// Selected view per document. ClearAllMaps does not touch it, so it survives model changes
		/// and is cleared only in DisconnectFromSW.
		/// </summary>
		private static readonly Dictionary<IModelDoc2, string> modelDocToSelectedViewMap = new Dictionary<IModelDoc2, string>();
		/// <summary>
		/// Folders collected here are deleted recursively, and the list emptied, by
		/// DeleteTempFolders on disconnect.
		/// </summary>
		private static readonly List<string> tempFolders = new List<string>();
		#endregion

		#region SolidWorks Registration
		/// <summary>
		/// Returns null before ConnectToSW and after DisconnectFromSW.
		/// </summary>
		public ISldWorks SwApp
		{
			get { return iSwApp; }
		}
		/// <summary>
		/// Runs during COM registration. It writes the machine-wide add-in key (default value 0,
		/// plus Description and Title) and the per-user startup key, whose DWORD default is 1 when
		/// LoadAtStartup is true and 0 otherwise. Failures are written to the console and shown in
		/// a message box instead of being rethrown.
		/// </summary>
		[ComRegisterFunction]
		public static void RegisterFunction(Type t)
		{
			// Null when the attribute is missing. The HKLM key is then already created and given
			// its default value before reading SWattr.Description throws, and that exception lands
			// in the first catch block.
			SwAddinAttribute SWattr = GetSwAddinAttribute();

			try
			{
				Microsoft.Win32.RegistryKey hklm = Microsoft.Win32.Registry.LocalMachine;
				Microsoft.Win32.RegistryKey hkcu = Microsoft.Win32.Registry.CurrentUser;

				// The braced type GUID makes the key name, for example "{97c4d6c2-…}" under
				// SOFTWARE\SolidWorks\Addins, so it must match the Guid attribute on the class.
				string keyname = "SOFTWARE\\SolidWorks\\Addins\\{" + t.GUID.ToString() + "}";
				Microsoft.Win32.RegistryKey addinkey = hklm.CreateSubKey(keyname);
				addinkey.SetValue(null, 0);

				addinkey.SetValue("Description", SWattr.Description);
				addinkey.SetValue("Title", SWattr.Title);

				keyname = "Software\\SolidWorks\\AddInsStartup\\{" + t.GUID.ToString() + "}";
				addinkey = hkcu.CreateSubKey(keyname);
				// Convert.ToInt32(true) gives 1, so the add-in is set to load at startup with the
				// current attribute value.
				addinkey.SetValue(null, Convert.ToInt32(SWattr.LoadAtStartup), Microsoft.Win32.RegistryValueKind.DWord);

			}
			catch (System.NullReferenceException nl)
			{
				Console.WriteLine("There was a problem registering this dll: SWattr is null. \n\"" + nl.Message + "\"");
				System.Windows.Forms.MessageBox.Show("There was a problem registering this dll: SWattr is null.\n\"" + nl.Message + "\"");
			} 
			catch (System.Exception e)
			{
				Console.WriteLine(e.Message);
				System.Windows.Forms.MessageBox.Show("There was a problem registering the function: \n\"" + e.Message + "\"");
			}
		}

		private static SwAddinAttribute GetSwAddinAttribute()
		{
			// Reads only attributes declared on this class (inherit is false) and yields null when
			// none is present.
			return typeof (QuasaRix).GetCustomAttributes(false).OfType<SwAddinAttribute>().FirstOrDefault();
		}

		/// <summary>
		/// Removes both keys written by RegisterFunction. DeleteSubKey is called with false, so a
		/// key that is already gone raises no error and unregistering twice is quiet.
		/// </summary>
		[ComUnregisterFunction]
		public static void UnregisterFunction(Type t)
		{
			try
			{
				Microsoft.Win32.RegistryKey hklm = Microsoft.Win32.Registry.LocalMachine;
				Microsoft.Win32.RegistryKey hkcu = Microsoft.Win32.Registry.CurrentUser;

				string keyname = "SOFTWARE\\SolidWorks\\Addins\\{" + t.GUID.ToString() + "}";
				hklm.DeleteSubKey(keyname, false);

				keyname = "Software\\SolidWorks\\AddInsStartup\\{" + t.GUID.ToString() + "}";
				hkcu.DeleteSubKey(keyname, false);
			}
			catch (System.NullReferenceException nl)
			{
				Console.WriteLine("There was a problem unregistering this dll: " + nl.Message);
				System.Windows.Forms.MessageBox.Show("There was a problem unregistering this dll: \n\"" + nl.Message + "\"");
			}
			catch (System.Exception e)
			{
				Console.WriteLine("There was a problem unregistering this dll: " + e.Message);
				System.Windows.Forms.MessageBox.Show("There was a problem unregistering this dll: \n\"" + e.Message + "\"");
			}
		}

		#endregion

		#region ISwAddin Implementation
		/// <summary>
		/// Order matters: the callback info registers this object as the target of the string-named
		/// command callbacks before AddCommands creates them, and iCmdMgr must exist before
		/// AddCommands uses it. Event hookup, the property page and the PDF open item follow, and
		/// the license check runs last. It always reports success to SolidWorks.
		/// </summary>
		public bool ConnectToSW(object thisSw, int cookie)
		{
			iSwApp = (ISldWorks)thisSw;
			addinId = cookie;

			iSwApp.SetAddinCallbackInfo(0, this, addinId);

			iCmdMgr = iSwApp.GetCommandManager(cookie);
			AddCommands();

			swEventPtr = (SldWorks)iSwApp;
			// Replaces the dictionary, so handlers recorded by an earlier connection are dropped
			// rather than reused.
			openDocs = new Dictionary<ModelDoc2, DocumentEventHandler>();
			AttachEventHandlers();
			AddAnnotationPropertyPage();
			// Adds the 3D PDF type to the File Open dialog; the callback is named by a string, so
			// renaming that method breaks opening PDFs.
			iSwApp.AddFileOpenItem2(cookie, "OpenPdfCallback", "Adobe 3D PDF (*.pdf)", "pdf");

			// The watcher gets this object as its ILicenseEventHandler, so license changes come
			// back through onLicenseChanged.
			mLicenseWatcher = new LicenseWatcher(this);
			mLicenseWatcher.TryCheckoutAppLicense(false);

			return true;
		}

		/// <summary>
		/// Hides new part windows, creates a part from the user's default part template, closes it
		/// by title, then makes part windows visible again. If NewDocument returns null nothing is
		/// closed, but visibility is still restored. PublishPdf calls it after a successful run of
		/// the wrapper.
		/// </summary>
		private void AvoidCrashOnSolidWorksExit()
		{
			// Workaround for SLDResPub.dll throwing an access violation exception on application exit
			// To avoid the crash, we create a default part document, which forces the SolidWorksTools.Resources class to be loaded.
			// After that we close that default part document, and show the active (published) part document
			iSwApp.DocumentVisible(false, (int)swDocumentTypes_e.swDocPART);
			// The template path comes from the user's SolidWorks preferences, so the result
			// depends on what that preference holds.
			var templateFile = iSwApp.GetUserPreferenceStringValue((int) swUserPreferenceStringValue_e.swDefaultTemplatePart);
			var defaultPartModelDoc = (IModelDoc2) iSwApp.NewDocument(templateFile, 0, 0, 0);
			if (defaultPartModelDoc != null)
				iSwApp.QuitDoc(defaultPartModelDoc.GetTitle());
			iSwApp.DocumentVisible(true, (int)swDocumentTypes_e.swDocPART);
		}

		private void AddAnnotationPropertyPage()
		{
			// Kept until DisconnectFromSW; ShowAnnotationPropertyPage checks this field before
			// showing anything.
			annotationPMPage = new SemanticAnnotationDataPMPage(this);
		}

		private void RemoveAnnotationPropertyPage()
		{
			annotationPMPage = null;
		}

		/// <summary>
		/// Teardown order: the command group removal needs iCmdMgr and iBmp, and event detaching
		/// and temp folder cleanup run before the application reference is released. The COM
		/// objects are released only after every step that still uses them. License shutdown
		/// follows, then two collect-and-finalize rounds. It always returns true.
		/// </summary>
		public bool DisconnectFromSW()
		{
			RemoveCommandMgr();
			RemoveAnnotationPropertyPage();
			ClearAllMaps();
			// ClearAllMaps does not clear this static map, so it is emptied here.
			modelDocToSelectedViewMap.Clear();
			DetachEventHandlers();
			DeleteTempFolders();
			Marshal.ReleaseComObject(iCmdMgr);
			iCmdMgr = null;
			Marshal.ReleaseComObject(iSwApp);
			iSwApp = null;
			if (mLicenseWatcher != null) mLicenseWatcher.ShutDown();
			//The addin _must_ call GC.Collect() here in order to retrieve all managed code pointers 
			GC.Collect();
			// Waiting for finalizers and collecting a second time also frees objects that only
			// became unreachable once the first round's finalizers had run.
			GC.WaitForPendingFinalizers();

			GC.Collect();
			GC.WaitForPendingFinalizers();
			return true;
		}

		/// <summary>
		/// Builds the command group with four items sharing one enable callback, sets its icons
		/// from embedded bitmaps, activates it, then rebuilds a command tab for part documents
		/// holding those commands.
		/// </summary>
		private void AddCommands()
		{
			// Add command group
			if (iBmp == null)
				iBmp = new BitmapHandler();
			// Title and tooltip come from the SwAddin attribute, so the command group and tab use
			// the same text as the registry entries.
			SwAddinAttribute SWattr = GetSwAddinAttribute();
			var title = SWattr.Title;
			var tooltip = SWattr.Description;
			int cmdIndex1 = 0;

			// CreateCommandGroup2 reports its outcome through the ref argument, which is why
			// cmdIndex1 is read back as an error code just below.
			var cmdGroup = iCmdMgr.CreateCommandGroup2(MainCmdGroupId, title, tooltip, "", -1, true, ref cmdIndex1);
			// Only the two listed error codes produce a message; any other status is passed over
			// silently.
			swCreateCommandGroupErrors status = (swCreateCommandGroupErrors)cmdIndex1;
			switch (status)
			{
				case swCreateCommandGroupErrors.swCreateCommandGroupError_Unknown:
					ShowUserInfoMessage("Unable to create Selmevex Core MBEWorks Command Group");
					break;

				case swCreateCommandGroupErrors.swCreateCommandGroupError_ExceedsMaxToolBarIDs:
					ShowUserInfoMessage("Selmevex Core MBEWorks Command Group Exceeds ToolBarIDs");
					break;
			}

			// The bitmaps are embedded resources of this assembly, so the assembly that holds this
			// type is the one searched.
			Assembly thisAssembly = Assembly.GetAssembly(this.GetType());

			// Each argument is a manifest resource name: the default namespace followed by the
			// file name.
			cmdGroup.LargeIconList = iBmp.CreateFileFromResourceBitmap("Selmevex.Core.Solidworks.Addin.ToolbarLarge.bmp", thisAssembly);
			cmdGroup.SmallIconList = iBmp.CreateFileFromResourceBitmap("Selmevex.Core.Solidworks.Addin.ToolbarSmall.bmp", thisAssembly);
			cmdGroup.LargeMainIcon = iBmp.CreateFileFromResourceBitmap("Selmevex.Core.Solidworks.Addin.MainIconLarge.bmp", thisAssembly);
			cmdGroup.SmallMainIcon = iBmp.CreateFileFromResourceBitmap("Selmevex.Core.Solidworks.Addin.MainIconSmall.bmp", thisAssembly);

			// Each value is used twice: as the image index into the icon strips and as the user id
			// of its command.
			const int CmdIndexAuthor = 0;
			const int CmdIndexExportPdf = 1;
			const int CmdIndexPreferences = 2;
			const int CmdIndexHelp = 3;

			// Every item names its callback method and the shared enable method as strings, so all
			// four commands are enabled or disabled together by EnableSelmevexCommands. The
			// returned values are item indices, not command ids.
			var cmdIndices = new[] { 
				cmdGroup.AddCommandItem2(
					"Author",
					-1, 
					"Author in Selmevex Core Workstation", 
					"Author", 
					CmdIndexAuthor, 
					"AuthorInSelmevexCore", 
					"EnableSelmevexCommands", 
					CmdIndexAuthor, 
					(int)(swCommandItemType_e.swMenuItem | swCommandItemType_e.swToolbarItem)),
				cmdGroup.AddCommandItem2(
					"Publish PDF", 
					-1, 
					"Create Adobe 3D PDF", 
					"Publish PDF", 
					CmdIndexExportPdf, 
					"PublishPdf", 
					"EnableSelmevexCommands", 
					CmdIndexExportPdf, 
					(int)(swCommandItemType_e.swMenuItem | swCommandItemType_e.swToolbarItem)),
				cmdGroup.AddCommandItem2(
					"Preferences", 
					-1, 
					"Modify Preferences", 
					"Preferences", 
					CmdIndexPreferences, 
					"ShowPreferences", 
					"EnableSelmevexCommands", 
					CmdIndexPreferences, 
					(int)(swCommandItemType_e.swMenuItem | swCommandItemType_e.swToolbarItem)),
				cmdGroup.AddCommandItem2(
					"Help", 
					-1, 
					"View the User Guide", 
					"Help", 
					CmdIndexHelp, 
					"ShowHelp", 
					"EnableSelmevexCommands", 
					CmdIndexHelp, 
					(int)(swCommandItemType_e.swMenuItem | swCommandItemType_e.swToolbarItem))};

			// Both flags are set before Activate so the group appears in the toolbar and the menu.
			cmdGroup.HasToolbar = true;
			cmdGroup.HasMenu = true;
			cmdGroup.Activate();

			// Writes the toolbar id SolidWorks assigned to the console.
			Console.Out.WriteLine("ToolbarId = " + cmdGroup.ToolbarId);

			//custom tab for part documents
			foreach (var docTypeIdCustomTab in new[] { (int)swDocumentTypes_e.swDocPART })
			{
				// The tab with the same title is removed and then added again, so each connection
				// starts from an empty tab instead of stacking duplicate boxes.
				var commandTab = iCmdMgr.GetCommandTab(docTypeIdCustomTab, title);
				iCmdMgr.RemoveCommandTab(commandTab);
				commandTab = iCmdMgr.AddCommandTab(docTypeIdCustomTab, title);
				var cmdIds = new int[cmdIndices.Length];
				var textDisplayStyles = new int[cmdIndices.Length];
				for (var i = 0; i < cmdIndices.Length; i++)
				{
					// The tab box needs command ids, so each item index is converted through the
					// command group.
					cmdIds[i] = cmdGroup.get_CommandID(cmdIndices[i]);
					textDisplayStyles[i] = (int)swCommandTabButtonTextDisplayStyle_e.swCommandTabButton_TextBelow;
				}

				((ICommandTabBox)commandTab.AddCommandTabBox()).AddCommands(cmdIds, textDisplayStyles);
			}
		}

		/// <summary>
		/// Needs iBmp to have been created by AddCommands; the group is then removed under the same
		/// id it was created with.
		/// </summary>
		public void RemoveCommandMgr()
		{
			iBmp.Dispose();

			iCmdMgr.RemoveCommandGroup(MainCmdGroupId);
		}

		/// <summary>
		/// Does nothing once RemoveAnnotationPropertyPage has cleared the page.
		/// </summary>
		public void ShowAnnotationPropertyPage(int annotationId)
		{
			if (annotationPMPage != null)
				annotationPMPage.Show(annotationId);
		}
		#endregion

		#region Processing Selmevex Viz
		/// <summary>
		/// Returns true when the folder already exists or was created, and false when creation
		/// throws for any reason.
		/// </summary>
		private static bool CreateTempFolder(string folderPath)
		{
			if (!Directory.Exists(folderPath))
			{
				try
				{
					Directory.CreateDirectory(folderPath);
					return true;
				}
				catch
				{
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// Each folder is deleted recursively and errors are ignored; the list is cleared
		/// afterwards either way.
		/// </summary>
		private static void DeleteTempFolders()
		{
			foreach (string sFile in tempFolders)
				DeleteTempFolder(sFile);

			tempFolders.Clear();
		}

		/// <summary>
		/// Any exception, such as a locked file or a missing folder, is swallowed so one bad folder
		/// does not stop the rest.
		/// </summary>
		private static void DeleteTempFolder(string tempFolderPath)
		{
			try
			{
				Directory.Delete(tempFolderPath, true);
			}
			catch
			{
			}
		}

		/// <summary>
		/// Sets the save flag of whichever document is active, so the user is asked to save it.
		/// </summary>
		private void MarkDocumentAsDirty()
		{
			((IModelDoc2)iSwApp.ActiveDoc).SetSaveFlag();
		}

		/// <summary>
		/// Adds or replaces the entry for the document; the key is the document reference passed
		/// in.
		/// </summary>
		internal void SetSelectedView(IModelDoc2 swModelDoc, string selectedView)
		{
			if (!modelDocToSelectedViewMap.ContainsKey(swModelDoc))
				modelDocToSelectedViewMap.Add(swModelDoc, selectedView);
			else
				modelDocToSelectedViewMap[swModelDoc] = selectedView;
		}

		/// <summary>
		/// Returns null when no view was ever set for this document.
		/// </summary>
		internal string GetSelectedView(IModelDoc2 swModelDoc)
		{
			return modelDocToSelectedViewMap.ContainsKey(swModelDoc) ? modelDocToSelectedViewMap[swModelDoc] : null;
		}

		/// <summary>
		/// Parses the primitives from the reader's current XML position and hands them to the
		/// OpenGL layer under the annotation's id.
		/// </summary>
		private static void HandlePrimitiveVizDataRead(int annotationId, XmlReader reader)
		{
			var primitives = new Primitives();
			primitives.ReadXml(reader);
			OpenGL.AddGdtAnnotation(annotationId, primitives);
		}

		/// <summary>
		/// Merges with HandleAnnotationPropertiesRead: whichever record arrives first creates the
		/// entry and the other fills in its field, so their order in the stream does not matter.
		/// </summary>
		private static void HandleAnnotationAssocFaceIdsRead(int annotationId, Dictionary<int, List<int>> cadIdToFaceIdsMap)
		{
			if (annotationInfos.ContainsKey(annotationId))
				annotationInfos[annotationId].associatedFaceIds = cadIdToFaceIdsMap;
			else
				annotationInfos.Add(annotationId, new AnnotationInfo { associatedFaceIds = cadIdToFaceIdsMap });
		}

		/// <summary>
		/// Replaces any earlier property collection for the same id instead of appending to it.
		/// </summary>
		private static void HandleAnnotationPropertiesRead(int annotationId, IEnumerable<KeyValuePair<String, String>> properties)
		{
			if (annotationInfos.ContainsKey(annotationId))
				annotationInfos[annotationId].semanticDataCollection = properties;
			else
				annotationInfos.Add(annotationId, new AnnotationInfo { semanticDataCollection = properties });
		}

		/// <summary>
		/// Dictionary.Add throws on a repeated view name; that exception leaves ReadSelmevexData
		/// and ProcessAnnotationsAndViews reports it as a read error.
		/// </summary>
		private static void HandleViewsRead(string viewName, ViewInfo viewInfo)
		{
			viewInfos.Add(viewName, viewInfo);
		}

		/// <summary>
		/// Opens the document's third-party storage without creating it, rewinds it, resets the GDT
		/// annotations, and lets the stream reader route each record to one of four handlers. The
		/// finally block runs even for the early return, so the storage is released and the view
		/// redrawn when no stream exists too.
		/// </summary>
		private void ReadSelmevexData()
		{
			IModelDoc2 modelDoc2 = (IModelDoc2)iSwApp.ActiveDoc;
			ComStream comstream = null;
			try
			{
				var stream = modelDoc2.IGet3rdPartyStorage(PrefixForThirdPartyData + "ANNOTATIONVIZDATA", false) as IStream;
				if (stream == null)
					return;

				// new OLE streams are created every time the Core addin is loaded, so forward to the beginning of stream
				comstream = new ComStream(stream);
				// Without this seek the reader would start wherever the stream position was left,
				// not at the first record.
				comstream.Seek(0, SeekOrigin.Begin);
				// Runs before any record is read, so annotations that HandlePrimitiveVizDataRead
				// adds are the only ones registered afterwards.
				OpenGL.InitGdtAnnotations();
				// go through the stream and categorize annotation data into different collections
				var reader = new SelmevexThirdPartyStreamReader();
				reader.ReadSelmevexThirdPartyData(comstream, HandleAnnotationPropertiesRead, HandlePrimitiveVizDataRead, HandleAnnotationAssocFaceIdsRead, HandleViewsRead);
			}
			finally
			{
				if (comstream != null)
					comstream.Close();
				// Called with exactly the name used to open the storage; the wrapper stream is
				// closed first.
				modelDoc2.IRelease3rdPartyStorage(PrefixForThirdPartyData + "ANNOTATIONVIZDATA");

				ForceRedraw();
			}
		}

		/// <summary>
		/// Needs an active document that has an active view; the redraw rectangle is passed as
		/// fixed values.
		/// </summary>
		private void ForceRedraw()
		{
			// workaround to force redraw
			long[] drawParams = { 0, 0, 10000, 10000 };
			((ModelView) ((IModelDoc2) iSwApp.ActiveDoc).ActiveView).GraphicsRedraw(drawParams);
		}

		/// <summary>
		/// Clears the cadId map, the view map and the annotation map; the selected-view map is
		/// kept.
		/// </summary>
		private void ClearAllMaps()
		{
			activeDocs.Clear();
			viewInfos.Clear();
			annotationInfos.Clear();
		}

		/// <summary>
		/// Clears the maps, rebuilds the cadId map from the active document, then reads the stored
		/// data. A failure while reading shows one message, and the maps keep whatever was read
		/// before the failure.
		/// </summary>
		private void ProcessAnnotationsAndViews()
		{
			ClearAllMaps();
			CreateCadIdToModelDocMap();

			try
			{
				ReadSelmevexData();
			}
			catch (Exception)
			{
				ShowUserInfoMessage("An error occurred when reading annotations from SolidWorks file.");
			}
		}

		/// <summary>
		/// Depth first: each child's document is added to the map, then its own children are
		/// visited. GetCadId returns -1 for a null document, so such a child is skipped but its
		/// children are still visited.
		/// </summary>
		private void TraverseComponent(IComponent2 swComponent)
		{
			var childComponents = (object[]) swComponent.GetChildren();
			if (childComponents == null) return;

			foreach (IComponent2 childComponent in childComponents)
			{
				var childComponentModelDoc = childComponent.GetModelDoc2() as IModelDoc2;
				AddModelDocToCadIdToModelDocMap(GetCadId(childComponentModelDoc), childComponentModelDoc);
				TraverseComponent(childComponent);
			}
		}

		/// <summary>
		/// Reads the document-level custom property "cadId" (empty configuration name). Missing or
		/// empty gives -1; "42" gives 42; text that is not an integer makes int.Parse throw a
		/// FormatException.
		/// </summary>
		private static int GetCadId(IModelDoc2 swModelDoc)
		{
			if (swModelDoc == null)
				return -1;
			string customPropertyValue, unused;
			swModelDoc.Extension.CustomPropertyManager[""].Get4("cadId", false, out customPropertyValue, out unused);
			return string.IsNullOrEmpty(customPropertyValue) ? -1 : int.Parse(customPropertyValue);
		}

		/// <summary>
		/// Creates a cadId to IModelDoc2 map, so that it can be used later to match annotation's associated face ids to CAD models in assembly to select associated faces.
		/// </summary>
		private void AddModelDocToCadIdToModelDocMap(int cadId, IModelDoc2 swModelDoc)
		{
			// A cadId of -1 is never stored, and when two documents carry the same cadId the first
			// one found is kept.
			if (cadId != -1 && !activeDocs.ContainsKey(cadId))
				activeDocs.Add(cadId, swModelDoc);
		}

		/// <summary>
		/// A part adds only itself; an assembly adds its root component and then every descendant.
		/// Any other document, or no active document, leaves the map empty, which makes
		/// IsCoreGeneratedFile return false.
		/// </summary>
		private void CreateCadIdToModelDocMap()
		{
			// In the case of part, there would be only model doc to take care of. "GetCadId" method would work on part doc as well.
			// In the case of assembly, active doc has to be IAssemblyDoc, and it has to traverse through all child components to get model references
			var activeModelDocument = iSwApp.ActiveDoc as IModelDoc2;
			if (activeModelDocument is IPartDoc)
				AddModelDocToCadIdToModelDocMap(GetCadId(activeModelDocument), activeModelDocument);
			else if (activeModelDocument is IAssemblyDoc)
			{
				// The cadId is read from the assembly document, but the value stored under it is
				// the root component's document.
				var activeAssemblyDocument = activeModelDocument.ConfigurationManager.ActiveConfiguration.GetRootComponent3(true);
				AddModelDocToCadIdToModelDocMap(GetCadId(activeModelDocument), activeAssemblyDocument.GetModelDoc2() as IModelDoc2);
				TraverseComponent(activeAssemblyDocument);
			}
		}

		/// <summary>
		/// Appends to selectedFaces each face whose model name parses as an integer found in
		/// faceIds. Faces with an empty or non-numeric model name are skipped; for example, names
		/// "5" and "x" with faceIds {5} select only the first.
		/// </summary>
		private static void FindSelectedFaces(IEnumerable<IFace2> faces, ICollection<IFace2> selectedFaces, ICollection<int> faceIds)
		{
			foreach (IFace2 face in faces)
			{
				var entity = (IEntity) face;
				if (string.IsNullOrEmpty(entity.ModelName))
					continue;
				int faceId;
				try
				{
					faceId = int.Parse(entity.ModelName);
				}
				catch
				{
					continue;
				}
				if (faceIds.Contains(faceId))
					selectedFaces.Add(face);
			}
		}

		/// <summary>
		/// False for a view name that was never read.
		/// </summary>
		internal bool IsViewShowMode(string viewName) { return viewInfos.ContainsKey(viewName) && viewInfos[viewName].showMode; }

		/// <summary>
		/// Shows the message only when the active document is an assembly and at least one listed
		/// id has no annotation entry; for example, ids [3, 7] with only 3 known triggers it.
		/// </summary>
		internal void ReportWhetherAssemblyViewsContainAnySubComponentAnnotation(List<int> annotationIds)
		{
			if (iSwApp.ActiveDoc is IAssemblyDoc && annotationIds != null && annotationIds.Any(id => !annotationInfos.ContainsKey(id)))
				ShowUserInfoMessage("Annotations that belong to the assembly sub component(s) could not be displayed.");
		}

		/// <summary>
		/// Returns null for an unknown view name.
		/// </summary>
		internal List<int> GetAnnotationsInView(string viewName) { return viewInfos.ContainsKey(viewName) ? viewInfos[viewName].annotationIds : null; }

		internal IEnumerable<KeyValuePair<string, string>> GetSemanticData(int annotationId)
		{
			return annotationInfos.ContainsKey(annotationId) ? annotationInfos[annotationId].semanticDataCollection : null;
		}

		/// <summary>
		/// Clearing first removes the highlight of the previous annotation even when the new one
		/// has no faces. Each face is then selected with append true and the same mark, so all
		/// associated faces stay selected together.
		/// </summary>
		internal void HighlightAssociatedFaces(int annotationId)
		{
			IModelDoc2 activeModelDoc = (IModelDoc2)iSwApp.ActiveDoc;
			// clear the selections first so as to remove the highlight of previous selected faces
 			activeModelDoc.ClearSelection2(true);
			var faces = GetSelectedFaces(annotationId);
			if (faces == null)
				return;

			var entityModelName = (SelectData) ((ISelectionMgr) activeModelDoc.SelectionManager).CreateSelectData();
		    entityModelName.Mark = 0;

			foreach (var face in faces)
				((IEntity) face).Select4(true, entityModelName);
		}

		/// <summary>
		/// For each cadId in the annotation's face map, finds the matching document, gathers all
		/// solid and sheet faces of that part, and keeps those whose model names are in the id
		/// list. Returns null when the annotation or its face map is unknown; cadIds with no
		/// document are skipped.
		/// </summary>
		private IEnumerable<IFace2> GetSelectedFaces(int annotationId)
		{
			if (!annotationInfos.ContainsKey(annotationId))
				return null;
			var cadIdToAssociatedFacesMap = annotationInfos[annotationId].associatedFaceIds;
			if (cadIdToAssociatedFacesMap == null)
				return null;

			List<IFace2> facesToHighlight = new List<IFace2>();

			foreach (var pair in cadIdToAssociatedFacesMap)
			{
				IModelDoc2 activeDocument;
				activeDocs.TryGetValue(pair.Key, out activeDocument);
				if (activeDocument == null)
					continue;
				var faceIds = pair.Value;
				FindSelectedFaces(GetFacesInPart((IPartDoc) activeDocument), facesToHighlight, faceIds);
			}
			return facesToHighlight;
		}

		/// <summary>
		/// This method returns whether to call glMain method to draw annotations, and it tries to decide that by checking whether 
		/// annotationInfos collection has any element or not.
		/// </summary>
		internal bool NeedToDrawAnnotations()
		{
			// True as soon as any annotation entry exists, whether it came from properties or from
			// face associations.
			return annotationInfos.Count > 0;
		}

		/// <summary>
		/// Returns 1 only when the license allows the add-in and the active document has a path
		/// ending in .sldprt or .sldasm, ignoring case. For example, "Bracket.SLDPRT" gives 1,
		/// while an unsaved document (empty path) or a drawing gives 0.
		/// </summary>
		public int EnableSelmevexCommands()
		{
			var coreCanBeUsed = CoreLicenseManager.IsSolidworkAddinEnabled();
			var coreFormatIsProper = false;
			if (iSwApp.ActiveDoc != null && coreCanBeUsed)
			{
				string fileName = GetActiveFilePath();
				if (!string.IsNullOrEmpty(fileName) && (fileName.EndsWith(".sldprt", true, CultureInfo.InvariantCulture) || fileName.EndsWith(".sldasm", true, CultureInfo.InvariantCulture)))
					coreFormatIsProper = true;
			}
			return (coreCanBeUsed && coreFormatIsProper) ? 1 : 0;
		}

		/// <summary>
		/// The user guide is expected under a Help folder beneath the workstation root read from
		/// the registry.
		/// </summary>
		public void ShowHelp()
		{
			string userReferenceFile = Path.Combine(GetCoreWorkstationRootPath(), Path.Combine("Help", "Selmevex Core MBEWorks User Reference.pdf"));
			HelpLauncher.ShowHelp(userReferenceFile);
		}

		/// <summary>
		/// Copies each stored preference into the form, shows it modally, and copies the values
		/// back and saves only when the user presses OK; Cancel leaves the stored preferences
		/// unchanged. A new preference needs a line in both directions.
		/// </summary>
		public void ShowPreferences()
		{
			var preferencesForm = new PreferencesForm();
			var addinPreferences = new AddInPreferences();
			preferencesForm.RepairImportedData = addinPreferences.RepairImportedData;
			preferencesForm.ExportEmptyParts = addinPreferences.ExportEmptyParts;
			preferencesForm.AttachStepFileToPdf = addinPreferences.AttachStepFileToPdf;
			preferencesForm.AttributeScope = addinPreferences.ExportAttributeScope;
			preferencesForm.GdtScope = addinPreferences.ExportGdtScope;
			preferencesForm.OpenPdfAutomatically = addinPreferences.OpenPdfAutomatically;
			preferencesForm.SupplementalGeometryScope = addinPreferences.ExportSupplementalGeometryScope;
			preferencesForm.VisualizationDataOnly = addinPreferences.ExportVisualizationDataOnly;
			preferencesForm.VisualizationDataQuality = addinPreferences.ExportVisualizationMeshQuality;
			preferencesForm.SceneBackgroundColor = addinPreferences.SceneBackgroundColor;
			preferencesForm.CustomColors = addinPreferences.CustomColors;
			preferencesForm.ToolbarVisible = addinPreferences.ToolbarVisible;
			preferencesForm.ObjectOrder = addinPreferences.ObjectOrder;
			preferencesForm.FitViewsToVisibleGDT = addinPreferences.FitViewsToVisibleGDT;
			preferencesForm.OptimizeForReader11 = addinPreferences.OptimizeForReader11;
			if (preferencesForm.ShowDialog() != DialogResult.OK)
				return;
			addinPreferences.RepairImportedData = preferencesForm.RepairImportedData;
			addinPreferences.ExportEmptyParts = preferencesForm.ExportEmptyParts;
			addinPreferences.AttachStepFileToPdf = preferencesForm.AttachStepFileToPdf;
			addinPreferences.ExportAttributeScope = preferencesForm.AttributeScope;
			addinPreferences.ExportGdtScope = preferencesForm.GdtScope;
			addinPreferences.OpenPdfAutomatically = preferencesForm.OpenPdfAutomatically;
			addinPreferences.ExportSupplementalGeometryScope = preferencesForm.SupplementalGeometryScope;
			addinPreferences.ExportVisualizationDataOnly = preferencesForm.VisualizationDataOnly;
			addinPreferences.ExportVisualizationMeshQuality = preferencesForm.VisualizationDataQuality;
			addinPreferences.SceneBackgroundColor = preferencesForm.SceneBackgroundColor;
			addinPreferences.CustomColors = preferencesForm.CustomColors;
			addinPreferences.ToolbarVisible = preferencesForm.ToolbarVisible;
			addinPreferences.ObjectOrder = preferencesForm.ObjectOrder;
			addinPreferences.FitViewsToVisibleGDT = preferencesForm.FitViewsToVisibleGDT;
			addinPreferences.OptimizeForReader11 = preferencesForm.OptimizeForReader11;
			addinPreferences.Save();
		}

		/// <summary>
		/// For a linked object, inserts the file as a new object with the same boundaries and
		/// activates that. The activated object's data is rendered to a .bmp or .emf in the temp
		/// folder and every resulting file is recorded under Static3DPdf. Returns false for a
		/// missing link file, a failed insert or a null activation result; the finally block
		/// deactivates the object and deletes the inserted one.
		/// </summary>
		private static bool ActivateOleObjectAndGeneratePresentationData(IModelDocExtension swModelDocExtension,
			ISwOLEObject swOleObject, IDictionary<PdfSectionId, List<string>> fileNamesMap, string fileNameWithoutExtension, bool generateBitmap)
		{
			String tempFileName;
			ISwOLEObject oleObjectForActivation = null;
			try
			{
				if (swOleObject.IsLinked)
				{
					if (string.IsNullOrEmpty(swOleObject.FileName) || !File.Exists(swOleObject.FileName))
						return false;

					// To be able to activate a linked Excel OLE object, insert it as an embedded OLE object by linking it first
					// We will not save the document, so we don't have to convert the object back to a linked OLE object
					oleObjectForActivation = swModelDocExtension.InsertObjectFromFile(swOleObject.FileName, false, swOleObject.Aspect, 0, 0, 0);
					oleObjectForActivation.Boundaries = swOleObject.Boundaries;
				}
				else
				{
					oleObjectForActivation = swOleObject;
				}
				if (oleObjectForActivation == null)
					return false;

				var returnObject = oleObjectForActivation.SetActive(true);
				if (returnObject != null)
				{
					// GetTempPath ends with a directory separator, so plain concatenation works;
					// for example "object2" with generateBitmap true gives "<temp>object2.bmp".
					tempFileName = Path.GetTempPath() + (generateBitmap ? fileNameWithoutExtension + ".bmp" : fileNameWithoutExtension + ".emf");
					var generatedFiles = OLEObjectImageGenerator.GenerateImage(new System.Windows.DataObject(returnObject), tempFileName, generateBitmap ? DataFormats.Bitmap : DataFormats.EnhancedMetafile);
					foreach (var file in generatedFiles)
						AddItemToObjectTypeToFileNamesMap(PdfSectionId.Static3DPdf, file, fileNamesMap);
					return generatedFiles.Any();
				}
			}
			finally
			{
				if (oleObjectForActivation != null)
				{
					oleObjectForActivation.SetActive(false);
					if (swOleObject.IsLinked)
					{
						oleObjectForActivation.Select(false);
						swModelDocExtension.DeleteSelection2((int)(swDeleteSelectionOptions_e.swDelete_Absorbed | swDeleteSelectionOptions_e.swDelete_Children));
					}
				}
			}

			return false;
		}

		private static bool IsExcelOleObject(String oleObjectClsId)
		{
			// Exact, case-sensitive comparison with two fixed class id strings, so the Clsid must
			// arrive in this braced, uppercase form to match.
			return "{00020830-0000-0000-C000-000000000046}" == oleObjectClsId
				|| "{00020820-0000-0000-C000-000000000046}" == oleObjectClsId;
		}

		/// <summary>
		/// Matches one fixed class id; the same id is also the first one CanOleObjectBeActivated
		/// rejects.
		/// </summary>
		private static bool IsPaintOleObject(String oleObjectClsId)
		{
			return oleObjectClsId == "{D3E34B21-9D75-101A-8C3D-00AA001A1652}";
		}

		/// <summary>
		/// Returns false for four fixed class ids and true for every other value, including an
		/// empty string.
		/// </summary>
		private static bool CanOleObjectBeActivated(String oleObjectClsId)
		{
			return oleObjectClsId != "{D3E34B21-9D75-101A-8C3D-00AA001A1652}"
				&& oleObjectClsId != "{0003000C-0000-0000-C000-000000000046}"
				&& oleObjectClsId != "{73FDDC80-AEA9-101A-98A7-00AA00374959}"
				&& oleObjectClsId != "{0002CE02-0000-0000-C000-000000000046}";
		}

		/// <summary>
		/// Compares the view after zoom-to-fit with the view after zoom-to-selection on the object.
		/// If the scale or any translation component differs by more than 1e-6 the object is
		/// processed; for example, scales 0.5 and 0.8 give true. It leaves the object selected and
		/// the view zoomed to it.
		/// </summary>
		private bool ProcessOleObject(ISwOLEObject swOleObject)
		{
			var swModelDoc = (IModelDoc2) iSwApp.ActiveDoc;
			swModelDoc.ClearSelection2(true);
			swModelDoc.ViewZoomtofit2();
			var swModelView = (IModelView) swModelDoc.ActiveView;
			var originalScale2 = swModelView.Scale2;
			var originalTranslation = swModelView.Translation3.ArrayData as double[];
			swOleObject.Select(false);
			swModelDoc.ViewZoomToSelection();
			var swModelView2 = swModelDoc.ActiveView as IModelView;
			const double tolerance = 0.000001;
			if (Math.Abs(originalScale2 - swModelView2.Scale2) > tolerance)
				return true;
			double[] zoomedTranslationData = swModelView2.Translation3.ArrayData as double[];
			return originalTranslation.Where((t, i) => Math.Abs(t - zoomedTranslationData[i]) > tolerance).Any();
		}

		private static bool GetPresentationDataFromStream(ISwOLEObject swOleObject, string fileNameWithoutExtension, IDictionary<PdfSectionId, List<string>> fileNamesMap)
		{
			// The object's raw buffer is written to a temporary file because the image generator
			// reads from a file path.
			string temporaryOleDataFile = Path.GetTempFileName();
			File.WriteAllBytes(temporaryOleDataFile, (byte[]) swOleObject.Buffer);
			// Output files are written to the temp folder using the given base name, for example
			// "object3".
			var generatedFiles = OLEObjectImageGenerator.GenerateImage(temporaryOleDataFile, Path.GetTempPath(), fileNameWithoutExtension);
			foreach (string file in generatedFiles)
				AddItemToObjectTypeToFileNamesMap(PdfSectionId.Static3DPdf, file, fileNamesMap);
			File.Delete(temporaryOleDataFile);
			// True when the generator produced at least one file.
			return generatedFiles.Any();
		}

		/// <remarks>
		/// This method uses clipboard. The original contents of the clipboard will be cleared.
		/// </remarks>
		private static bool DoEditCopyAndGetPresentationData(IModelDoc2 swModelDoc, ISwOLEObject swOleObject, string fileNameWithoutExtension,
			IDictionary<PdfSectionId, List<string>> fileNamesMap)
		{
			ISwOLEObject surrogateOleObject = null;
			try
			{
				// Inserting the OLE object from file would force SOLIDWORKS to treat it as a linked OLE
				if (swOleObject.IsLinked && File.Exists(swOleObject.FileName))
				{
					surrogateOleObject = swModelDoc.Extension.InsertObjectFromFile(swOleObject.FileName, true, swOleObject.Aspect, 0, 0, 0);
					return GetPresentationDataFromStream(surrogateOleObject, fileNameWithoutExtension, fileNamesMap);
				}
			
				// Clearing first makes sure the data read below comes from this EditCopy and not
				// from older clipboard content.
				System.Windows.Clipboard.Clear();
				swOleObject.Select(false);
				swModelDoc.EditCopy();

				var generatedDataPath = Path.Combine(Path.GetTempPath(), fileNameWithoutExtension + ".bmp");
				var generatedFiles = OLEObjectImageGenerator.GenerateImage(System.Windows.Clipboard.GetDataObject(), generatedDataPath, DataFormats.Bitmap);
				foreach (var file in generatedFiles)
					AddItemToObjectTypeToFileNamesMap(PdfSectionId.Static3DPdf, file, fileNamesMap);
				return generatedFiles.Any();
			}
			catch
			{
			}
			finally
			{
				System.Windows.Clipboard.Clear();
				swModelDoc.ClearSelection2(true);
				if (surrogateOleObject != null)
				{
					surrogateOleObject.Select(false);
					swModelDoc.Extension.DeleteSelection2((int)(swDeleteSelectionOptions_e.swDelete_Absorbed | swDeleteSelectionOptions_e.swDelete_Children));
				}
			}
			return false;
		}

		/// <summary>
		/// Tries each OLE object in a fixed order: Excel activation to bitmap, then the raw stream,
		/// then clipboard copy for the paint class id or activation to metafile when activation is
		/// allowed. The first success moves on. Objects that fail ProcessOleObject are skipped
		/// without using a number, so the files are named object1, object2 and so on in processed
		/// order.
		/// </summary>
		private void ExportOLEObjects(IModelDoc2 swModelDoc, IDictionary<PdfSectionId, List<string>> fileNamesMap)
		{
			int processedOleObjects = 0;
			var swModelDocExtension = swModelDoc.Extension;
			var swOleObjects = (object[])swModelDocExtension.GetOLEObjects(0);
			foreach (ISwOLEObject sw_OleObject in swOleObjects)
			{
				if (!ProcessOleObject(sw_OleObject))
					continue; // go to next OLE object

				// Incremented before the attempt, so the number in a failure message matches the
				// name of the files the attempt used.
				processedOleObjects++;
				try
				{
					bool success = false;
					string fileNameWithoutExtension = "object" + processedOleObjects.ToString();

					if (IsExcelOleObject(sw_OleObject.Clsid))
						success = ActivateOleObjectAndGeneratePresentationData(swModelDocExtension, sw_OleObject, fileNamesMap, fileNameWithoutExtension, /* bitmap */ true);

					if (success)
						continue; // go to next OLE object

					success = GetPresentationDataFromStream(sw_OleObject, fileNameWithoutExtension, fileNamesMap);
					if (success)
						continue; // go to next OLE object

					if (IsPaintOleObject(sw_OleObject.Clsid))
						success = DoEditCopyAndGetPresentationData(swModelDoc, sw_OleObject, fileNameWithoutExtension, fileNamesMap);
					else if (CanOleObjectBeActivated(sw_OleObject.Clsid))
						success = ActivateOleObjectAndGeneratePresentationData(swModelDocExtension, sw_OleObject, fileNamesMap, fileNameWithoutExtension, /* bitmap */ false);

					if (!success)
						ShowUserInfoMessage("Unable to extract presentation data for OLE object " + processedOleObjects.ToString() + ".");
				}
				catch (Exception)
				{
					// An exception affects only the current object; the loop moves on to the next
					// one.
					ShowUserInfoMessage("An exception occurred when extracting presentation data for OLE object " + processedOleObjects.ToString() + ".");
				}
			}
		}

		/// <summary>
		/// Ignores an Invalid section or an empty file name; otherwise creates the list for the
		/// section or appends to it.
		/// </summary>
		private static void AddItemToObjectTypeToFileNamesMap(PdfSectionId objectType, String fileName, IDictionary<PdfSectionId, List<string>> objectTypeToFileNamesMap)
		{
			if (objectType == PdfSectionId.Invalid || string.IsNullOrEmpty(fileName))
				return;
			if (!objectTypeToFileNamesMap.ContainsKey(objectType))
				objectTypeToFileNamesMap.Add(objectType, new List<string> { fileName });
			else
				objectTypeToFileNamesMap[objectType].Add(fileName);
		}

		/// <summary>
		/// Type 2 maps to the bill of materials section and 5 to the change log; anything else
		/// gives Invalid, which AddItemToObjectTypeToFileNamesMap then drops.
		/// </summary>
		private static PdfSectionId GetTableType(ITableAnnotation swTable)
		{
			switch (swTable.Type)
			{
				case 2:
					return PdfSectionId.BillOfMaterials;
				case 5:
					return PdfSectionId.ChangeLog;
			}
			return PdfSectionId.Invalid;
		}

		/// <summary>
		/// Records a temp "tableN.pdf" name for each table annotation whose type maps to a section;
		/// no file is written here. The counter advances for every table, including unmapped ones,
		/// so names can skip: an unmapped first table and a bill of materials second give
		/// table2.pdf.
		/// </summary>
		private void ExportTableAnnotations(IModelDoc2 swModelDoc, IDictionary<PdfSectionId, List<string>> fileNamesMap)
		{
			int processedTables = 0;
			var swModelDocExtension = swModelDoc.Extension;
			var annotations = (object[])swModelDocExtension.GetAnnotations();
			foreach (IAnnotation swAnnotation in annotations)
			{
				if (swAnnotation.GetType() != (int)swAnnotationType_e.swTableAnnotation)
					continue;
				var tableType = PdfSectionId.Invalid;
				try
				{
					tableType = GetTableType((ITableAnnotation) swAnnotation.GetSpecificAnnotation());
					string annotationTableFileName = Path.GetTempPath() + "table" + (++processedTables);
					AddItemToObjectTypeToFileNamesMap(tableType, annotationTableFileName + ".pdf", fileNamesMap);
				}
				catch (Exception)
				{
					// If the table type could not be read, the message still names the Invalid
					// section.
					ShowUserInfoMessage("An exception occurred when generating PDF data for " + tableType + " table.");
				}

			}
		}

		/// <summary>
		/// Fills each section of objectOrder with its temp file names, or null when it has none.
		/// OLE export runs first because it zooms and selects; the view is then fit and cleared
		/// before the tables are read. The External3DContent list is always replaced by the files
		/// the user picked.
		/// </summary>
		private void CreateMiscFilesForTableAnnotationsAndOleObjects(IEnumerable<SectionDetails> objectOrder, IEnumerable<PdfSettingsViewModel.FileItem> externalContentFiles)
		{
			var swModelDoc = (IModelDoc2) iSwApp.ActiveDoc;
			var swModelDocExtension = swModelDoc.Extension;
			var fileNamesMap = new Dictionary<PdfSectionId, List<string>>();

			if (swModelDocExtension.GetOLEObjectCount(0) > 0)
				ExportOLEObjects(swModelDoc, fileNamesMap);
			swModelDoc.ViewZoomtofit2();
			swModelDoc.ClearSelection2(true);
			if (swModelDocExtension.GetAnnotationCount() > 0)
				ExportTableAnnotations(swModelDoc, fileNamesMap);
			swModelDoc.ClearSelection2(true);

			fileNamesMap[PdfSectionId.External3DContent] = externalContentFiles.Select(f => f.FileName).ToList();

			foreach (var details in objectOrder)
			{
				List<string> fileNames;
				fileNamesMap.TryGetValue(details.SectionId, out fileNames);
				details.FileNames = fileNames;
			}
		}

		/// <summary>
		/// Makes sure a saved file exists, shows the settings dialog, saves the chosen paths,
		/// writes the STEP and section temp files, and builds the recipe. After a successful
		/// wrapper run it closes a default part and optionally opens the PDF. Temp files are
		/// deleted whether or not the run succeeded.
		/// </summary>
		public void PublishPdf()
		{
			string activeFileName = MakeSureFileExists();
			if (activeFileName == null)
				return;

			var addinPreferences = new AddInPreferences();

			// The section order and the per-section attach and embed flags come from the stored
			// ObjectOrder preference string.
			var objectOrderViewModel = new ObjectOrderViewModel();
			objectOrderViewModel.InitFromString(addinPreferences.ObjectOrder);

			// ReSharper disable PossibleNullReferenceException
			var externalContentDetails = objectOrderViewModel.ObjectOrder.First(sd => sd.SectionId == PdfSectionId.External3DContent);
			// ReSharper restore PossibleNullReferenceException

			var defaultLocation = addinPreferences.RememberOutputPath ? addinPreferences.OutputPath : Path.GetDirectoryName(activeFileName);
			var createPdfSettingsForm = new PdfSettingsForm();
			var pdfSettingsViewModel = createPdfSettingsForm.ViewModel;
			pdfSettingsViewModel.OutputFile = Path.Combine(defaultLocation, Path.GetFileNameWithoutExtension(activeFileName) + ".pdf");
			pdfSettingsViewModel.RememberOutputLocation = addinPreferences.RememberOutputPath;
			pdfSettingsViewModel.TemplateFile = addinPreferences.PdfTemplatePath;
			pdfSettingsViewModel.Attach = externalContentDetails.Attach;
			pdfSettingsViewModel.Embed = externalContentDetails.Embed;
			if (createPdfSettingsForm.ShowDialog() != DialogResult.OK)
				return;

			// ReSharper disable PossibleNullReferenceException
			externalContentDetails.Attach = pdfSettingsViewModel.Attach;
			externalContentDetails.Embed = pdfSettingsViewModel.Embed;
			// ReSharper restore PossibleNullReferenceException

			string outputFile = pdfSettingsViewModel.OutputFile;
			addinPreferences.PdfTemplatePath = pdfSettingsViewModel.TemplateFile;
			addinPreferences.OutputPath = Path.GetDirectoryName(outputFile);
			addinPreferences.RememberOutputPath = pdfSettingsViewModel.RememberOutputLocation;
			addinPreferences.Save();

			// Returns an empty string when no STEP attachment is wanted or its creation failed.
			var stepFileLocation = CreateStepFileIfNeeded(addinPreferences);
			CreateMiscFilesForTableAnnotationsAndOleObjects(objectOrderViewModel.ObjectOrder, pdfSettingsViewModel.Items);
			var pdfTemplateFile = pdfSettingsViewModel.TemplateFile;
			String publishRecipe;
			var lengthUnit = GetActiveLengthUnit();
			// The two overloads differ only in the template argument; an empty template path
			// selects the overload without one.
			if (pdfTemplateFile == "")
				publishRecipe = RecipeCreator.CreateExportRecipe(activeFileName, addinPreferences.ExportGdtScope,
					addinPreferences.ExportAttributeScope, addinPreferences.ExportSupplementalGeometryScope,
					addinPreferences.ExportVisualizationDataOnly, addinPreferences.ExportVisualizationMeshQuality, outputFile, lengthUnit, stepFileLocation,
					addinPreferences.ToolbarVisible, addinPreferences.SceneBackgroundColor, addinPreferences.FitViewsToVisibleGDT, addinPreferences.OptimizeForReader11,
					objectOrderViewModel.ObjectOrder);
			else
				publishRecipe = RecipeCreator.CreateExportRecipe(activeFileName, addinPreferences.ExportGdtScope, addinPreferences.ExportAttributeScope,
					addinPreferences.ExportSupplementalGeometryScope, addinPreferences.ExportVisualizationDataOnly,
					addinPreferences.ExportVisualizationMeshQuality, outputFile, lengthUnit, pdfTemplateFile, stepFileLocation, addinPreferences.ToolbarVisible,
					addinPreferences.SceneBackgroundColor, addinPreferences.FitViewsToVisibleGDT, addinPreferences.OptimizeForReader11,
					objectOrderViewModel.ObjectOrder);

			// RunCoreWrapper returns true when problems were found, so this block runs only after
			// a clean run.
			if (!RunCoreWrapper(publishRecipe, "Creating the 3D PDF...", "A problem occurred when creating the 3D PDF.", knownErrorsPublishPdf))
			{
				AvoidCrashOnSolidWorksExit();
				if (addinPreferences.OpenPdfAutomatically)
				{
					try
					{
						Process.Start(outputFile);
					}
					catch (Exception)
					{
						ShowUserInfoMessage("Unable to automatically open the PDF.");
					}
				}
			}
			// The STEP copy is a temporary file, deleted whatever the outcome.
			if (stepFileLocation != "")
				File.Delete(stepFileLocation);
			// The External3DContent files belong to the user and are kept; every other recorded
			// temp file is deleted, and File.Delete does not throw for a file that does not exist.
			foreach (SectionDetails publishingObjectType in objectOrderViewModel.ObjectOrder)
				if (publishingObjectType.FileNames != null && publishingObjectType.SectionId != PdfSectionId.External3DContent)
					foreach (var tempFile in publishingObjectType.FileNames)
						File.Delete(tempFile);
		}

		/// <summary>
		/// Saves a copy of the active document as a STEP file in the temp folder and returns its
		/// path, or "" when not wanted or when the save reported any error or warning. Name clash
		/// example: if Part.step exists the base becomes Part1; if Part1.step also exists it
		/// becomes Part12.
		/// </summary>
		private string CreateStepFileIfNeeded(AddInPreferences preferences)
		{
			if (!preferences.AttachStepFileToPdf)
				return "";
			var stepFilePath = Path.Combine(Path.GetTempPath(), Path.GetFileNameWithoutExtension(GetActiveFilePath()));
			int sameFileIndex = 1;
			while (File.Exists(stepFilePath + ".step"))
				stepFilePath += sameFileIndex++;
			stepFilePath += ".step";
			int errors = 0, warnings = 0;
			// The Copy option saves a copy without pointing the open document at the new file.
			iSwApp.IActiveDoc2.Extension.SaveAs(stepFilePath, (int)swSaveAsVersion_e.swSaveAsCurrentVersion, (int)(swSaveAsOptions_e.swSaveAsOptions_Silent | swSaveAsOptions_e.swSaveAsOptions_Copy), null, ref errors, ref warnings);
			if (errors != 0)
			{
				var errorMessage = GetSaveErrorMessage(errors);
				ShowUserInfoMessage(string.Format("An error ({0}) occurred while generating the step file for attachment.", errorMessage));
				stepFilePath = "";
			}
			if (warnings != 0)
			{
				var warningMessage = GetSaveWarningMessage(warnings);
				ShowUserInfoMessage(string.Format("A warning ({0}) occurred while generating the step file for attachment.", warningMessage));
				stepFilePath = "";
			}
			return stepFilePath;
		}

		/// <summary>
		/// Treats the value as bit flags and lists the text of each set bit, one per line; for
		/// example, 6 gives "Needs rebuild" then "Views need update".
		/// </summary>
		private static string GetSaveWarningMessage(int saveWarnings)
		{
			string errorMessage = "";

			AppendMessageIfNeeded(saveWarnings, ref errorMessage, 1, "Rebuild error");
			AppendMessageIfNeeded(saveWarnings, ref errorMessage, 2, "Needs rebuild");
			AppendMessageIfNeeded(saveWarnings, ref errorMessage, 4, "Views need update");
			AppendMessageIfNeeded(saveWarnings, ref errorMessage, 8, "Animator need to solve");
			AppendMessageIfNeeded(saveWarnings, ref errorMessage, 16, "Animator feature edits");
			AppendMessageIfNeeded(saveWarnings, ref errorMessage, 32, "EDrawings bad selection");
			AppendMessageIfNeeded(saveWarnings, ref errorMessage, 64, "Animator light edits");
			AppendMessageIfNeeded(saveWarnings, ref errorMessage, 128, "Animator camera views");
			AppendMessageIfNeeded(saveWarnings, ref errorMessage, 256, "Animator section views");
			AppendMessageIfNeeded(saveWarnings, ref errorMessage, 512, "Missing OLE objects");
			AppendMessageIfNeeded(saveWarnings, ref errorMessage, 1024, "Opened view only");

			return errorMessage;
		}

		/// <summary>
		/// Same scheme as the warnings, but lines follow the call order below, not bit order: 17
		/// gives "File lock error" then "Save error".
		/// </summary>
		private static string GetSaveErrorMessage(int saveErrors)
		{
			string errorMessage = "";

			AppendMessageIfNeeded(saveErrors, ref errorMessage, 16, "File lock error");
			AppendMessageIfNeeded(saveErrors, ref errorMessage, 8, "File contains At sign");
			AppendMessageIfNeeded(saveErrors, ref errorMessage, 4, "File name empty");
			AppendMessageIfNeeded(saveErrors, ref errorMessage, 1024, "Bad EDrawings version");
			AppendMessageIfNeeded(saveErrors, ref errorMessage, 128, "Do not overwrite");
			AppendMessageIfNeeded(saveErrors, ref errorMessage, 256, "Invalid file extension");
			AppendMessageIfNeeded(saveErrors, ref errorMessage, 2048, "Name exceeds max path length");
			AppendMessageIfNeeded(saveErrors, ref errorMessage, 512, "No selection");
			AppendMessageIfNeeded(saveErrors, ref errorMessage, 4096, "Not supported");
			AppendMessageIfNeeded(saveErrors, ref errorMessage, 32, "Format not available");
			AppendMessageIfNeeded(saveErrors, ref errorMessage, 64, "Rebuild error");
			AppendMessageIfNeeded(saveErrors, ref errorMessage, 1, "Save error");
			AppendMessageIfNeeded(saveErrors, ref errorMessage, 2, "Read only save error");

			return errorMessage;
		}

		/// <summary>
		/// Appends the text on a new line when every bit of possibleError is set in errors; the
		/// first text goes in without a leading line break.
		/// </summary>
		private static void AppendMessageIfNeeded(int errors, ref string errorMessage, int possibleError, string possibleErrorText)
		{
			if ((errors & possibleError) != possibleError)
				return;
			var hasErrorDetailsAlready = errorMessage != "";
			if (hasErrorDetailsAlready)
				errorMessage += Environment.NewLine;
			errorMessage += possibleErrorText;
		}

		/// <summary>
		/// Opens the saved active file in the workstation executable with import options taken from
		/// the preferences. The arguments look like "path" followed by
		/// /optionimport1:"Name"="value" pairs separated by spaces. The process is started and not
		/// waited for.
		/// </summary>
		public void AuthorInSelmevexCore()
		{
			string activeFileName = MakeSureFileExists();
			if (activeFileName == null)
				return;

			var preferences = new AddInPreferences();
			var commandLineArguments =
				string.Format(CultureInfo.InvariantCulture, "/optionimport1:\"Selmevex.Core.CadAdapter.Import.AttributesScope\"=\"{0}\"", preferences.ExportAttributeScope) + ' ' +
				string.Format(CultureInfo.InvariantCulture, "/optionimport1:\"Selmevex.Core.CadAdapter.Import.PmiScope\"=\"{0}\"", preferences.ExportGdtScope) + ' ' +
				string.Format(CultureInfo.InvariantCulture, "/optionimport1:\"Selmevex.Core.CadAdapter.Import.SupplementalGeometryScope\"=\"{0}\"", preferences.ExportSupplementalGeometryScope);

			commandLineArguments = commandLineArguments + ' ' + string.Format(CultureInfo.InvariantCulture, "/optionimport1:\"Selmevex.Core.CadAdapter.Import.FitViewsToVisibleGDT\"=\"{0}\"", preferences.FitViewsToVisibleGDT);

			// The file path goes first and in quotes, so paths with spaces stay one argument.
			commandLineArguments = string.Format(CultureInfo.InvariantCulture, "\"{0}\" {1}", activeFileName, commandLineArguments);

			StartCoreProcess(GetCoreIdePath(), commandLineArguments);
		}

		/// <summary>
		/// The wrapper can report a detailed log upon failure, so show it if the user wants.
		/// </summary>
		/// <param name="recipe">recipe to send to the wrapper</param>
		/// <param name="statusMessage">message to show while running the recipe</param>
		/// <param name="errorMessage">message to show upon failure to run the recipe</param>
		/// <param name="knownErrors">optional functions that try to convert a log file content to a message to show to the user</param>
		/// <returns>true if the recipe failed; false if there is no reason to believe that there was any problem</returns>
		private bool RunCoreWrapper(string recipe, string statusMessage, string errorMessage, IEnumerable<Func<String, String>> knownErrors)
		{
			// Writes the recipe to a temp file, starts the wrapper with the recipe and log paths,
			// and shows a modal progress form for it. Any text left in the log after the cleanup
			// below counts as a problem. A known error is shown directly; otherwise the user may
			// open the log. The log file is deleted only when empty, and the recipe file is
			// deleted in either case.
			bool anyProblemsFound = false;
			string recipeFilename = System.IO.Path.GetTempFileName();
			System.IO.File.AppendAllText(recipeFilename, recipe);
			string logFilename = System.IO.Path.GetTempFileName();
			var messageForm = new SmallProgressForm(new CoreWrapperProgressItem(StartCoreProcess(GetCoreWrapperPath(), String.Format("-recipeFile \"{0}\" -logFile \"{1}\" -id 1 -deletecax False -deletecad False", recipeFilename, logFilename)), statusMessage));
			messageForm.ShowDialog();
			string log = System.IO.File.ReadAllText(logFilename);
			log = log.Replace("Started:", ""); // messes up SolidWorks if left in
			log = log.Replace("Finished:", ""); // messes up SolidWorks if left in
			// For example, a log holding only "Started:\r\nFinished:\r\n" becomes empty here and
			// counts as success.
			log = log.Trim(); // CoreWrapper leaves extra carriage return/line feed
			if (log.Length > 0)
			{
				anyProblemsFound = true;
				if (!TryToShowKnownError(knownErrors, errorMessage, log) && AskUserYesNoQuestion(errorMessage + " View log?") == swMessageBoxResult_e.swMbHitYes)
				{
					var logViewerForm = new LogViewerForm(log);
					logViewerForm.ShowDialog();
				}
			}
			else
				System.IO.File.Delete(logFilename);

			System.IO.File.Delete(recipeFilename);

			return anyProblemsFound;
		}
		
		/// <summary>
		/// Returns null, after telling the user, when the file is absent or cannot be started.
		/// File.Exists returns false for a null path, so a workstation root missing from the
		/// registry also ends up here.
		/// </summary>
		private Process StartCoreProcess(String executablePath, String commandLineArguments)
		{
			if (!File.Exists(executablePath))
			{
				ShowUserInfoMessage("It appears that Selmevex Core Workstation is missing from the previously installed location (" + executablePath + "). You may need to reinstall Selmevex Core Workstation.");
				return null;
			}

			try
			{
				return Process.Start(executablePath, commandLineArguments);
			}
			catch (Exception) // FileNotFoundException and Win32Exception are expected
			{
				ShowUserInfoMessage("Unable to start Selmevex Core Workstation.");
			}
			return null;
		}

		/// <summary>
		/// For a modified document, Yes saves first, No continues with the file as it is on disk,
		/// and Cancel returns null. The path must then be non-empty (the document has been saved at
		/// least once) and must exist on disk.
		/// </summary>
		private string MakeSureFileExists()
		{
			if (IsActiveDocumentDirty)
			{
				var userAnswer = AskUserYesNoCancelQuestion("Save file first?");
				if (userAnswer == swMessageBoxResult_e.swMbHitYes)
					SaveActiveDocument();
				else if (userAnswer == swMessageBoxResult_e.swMbHitCancel)
					return null;
			}
			var activeFileName = GetActiveFilePath();
			if (string.IsNullOrEmpty(activeFileName))
			{
				ShowUserInfoMessage("The file must be saved first before it can be loaded in Selmevex Core Workstation.");
				return null;
			}
			if (!File.Exists(activeFileName))
			{
				ShowUserInfoMessage("The saved file is missing from the storage location (" + activeFileName + ").");
				return null;
			}
			return activeFileName;
		}

		private void SaveActiveDocument()
		{
			var activeDoc = iSwApp.IActiveDoc2;
			if (activeDoc == null)
				return;
			int warnings = 0, errors = 0;
			// Saves with default options; the error and warning codes are not checked.
			activeDoc.Save3(0, ref errors, ref warnings);
		}
		/// <summary>
		/// False when no document is active.
		/// </summary>
		protected bool IsActiveDocumentDirty
		{
			get
			{
				var activeDoc = iSwApp.IActiveDoc2;
				return activeDoc != null && activeDoc.GetSaveFlag();
			}
		}

		/// <summary>
		/// Units other than the five listed fall back to meters.
		/// </summary>
		private PdfLengthUnit GetActiveLengthUnit()
		{
			switch ((swLengthUnit_e) iSwApp.IActiveDoc2.LengthUnit)
			{
				case swLengthUnit_e.swMM:
					return PdfLengthUnit.Millimeters;
				case swLengthUnit_e.swCM:
					return PdfLengthUnit.Centimeters;
				case swLengthUnit_e.swMETER:
					return PdfLengthUnit.Meters;
				case swLengthUnit_e.swINCHES:
					return PdfLengthUnit.Inches;
				case swLengthUnit_e.swFEET:
					return PdfLengthUnit.Feet;
				default:
					return PdfLengthUnit.Meters;
			}

		}

		private void ShowUserInfoMessage(String message)
		{
			iSwApp.SendMsgToUser2(message, (int)swMessageBoxIcon_e.swMbInformation, (int)swMessageBoxBtn_e.swMbOk);
		}

		private swMessageBoxResult_e AskUserYesNoCancelQuestion(String message)
		{
			// SolidWorks returns the pressed button as an int, which is cast to the result enum.
			return (swMessageBoxResult_e)iSwApp.SendMsgToUser2(message, (int)swMessageBoxIcon_e.swMbQuestion, (int)swMessageBoxBtn_e.swMbYesNoCancel);
		}

		private swMessageBoxResult_e AskUserYesNoQuestion(String message)
		{
			return (swMessageBoxResult_e)iSwApp.SendMsgToUser2(message, (int)swMessageBoxIcon_e.swMbQuestion, (int)swMessageBoxBtn_e.swMbYesNo);
		}

		/// <summary>
		/// Runs the functions in order and shows the first non-null result after errorMessage;
		/// returns false when none match, including when the list is empty.
		/// </summary>
		private bool TryToShowKnownError(IEnumerable<Func<String, String>> knownErrors, String errorMessage, String log)
		{
			foreach (var matchLogAndReturnKnownError in knownErrors)
			{
				var knownErrorMessage = matchLogAndReturnKnownError(log);
				if (knownErrorMessage != null)
				{
					ShowUserInfoMessage(errorMessage + ' ' + knownErrorMessage);
					return true;
				}
			}
			return false;
		}

		private String GetActiveFilePath()
		{
			// Null with no active document, and an empty path for a document never saved.
			var activeDoc = iSwApp.IActiveDoc2;
			return activeDoc == null ? null : activeDoc.GetPathName();
		}
		
		private String GetCoreIdePath()
		{
			var coreWorkstationRootPath = GetCoreWorkstationRootPath();
			// Null when the workstation root is not registered, so callers must handle a null
			// path.
			return coreWorkstationRootPath != null ? Path.Combine(coreWorkstationRootPath, "coreide.exe") : null;
		}
		
		private String GetCoreWrapperPath()
		{
			var coreWorkstationRootPath = GetCoreWorkstationRootPath();
			return coreWorkstationRootPath != null ? Path.Combine(coreWorkstationRootPath, "corewrapper.exe") : null;
		}

		/// <summary>
		/// Reads the PATH value under the workstation's HKLM key. Returns null when the key or
		/// value is missing or the value is not a string; access errors show a message and also
		/// return null.
		/// </summary>
		private String GetCoreWorkstationRootPath()
		{
			String corePath = null;
			try
			{
				using (var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\SELMEVEX\CORE4.0\COREWORKSTATION"))
				{
					if (key == null)
						return null;
					corePath = key.GetValue("PATH") as String;
				}
			}
			catch (SecurityException)
			{
				ShowUserInfoMessage("A SecurityException occurred while accessing the registry. Unable to retrieve Core path.");
			}
			catch (UnauthorizedAccessException)
			{
				ShowUserInfoMessage("An UnauthorizedAccessException occurred while accessing the registry. Unable to retrieve Core path.");
			}
			return corePath;
		}
		#endregion

		#region Event Methods
		/// <summary>
		/// Hooks application events, then attaches handlers to documents already open; always
		/// returns true.
		/// </summary>
		public bool AttachEventHandlers()
		{
			AttachSwEvents();

			//Attach event handlers to any open documents
			AttachEventsToAllDocuments();

			return true;
		}

		/// <summary>
		/// On command 70 the face names are copied back from the temporary part; this pairs with
		/// CommandOpenPreNotify, which handles the same command before it starts.
		/// </summary>
		private int CommandCloseNotify(int command, int reason)
		{
			if (command == 70)
				ReMapModelNamesForFaceAssociations();
			return 0;
		}

		/// <summary>
		/// Returns the first annotation view whose feature name equals viewName exactly, or null
		/// when there are none or no match.
		/// </summary>
		private static IAnnotationView GetAnnotationView(string viewName, IModelDoc2 swModelDoc)
		{
			var swAnnotationViews = swModelDoc.Extension.AnnotationViews as object[];
			if (swAnnotationViews == null) 
				return null;
			foreach (IAnnotationView swAnnotationView in swAnnotationViews)
			{
				if (((IFeature)swAnnotationView).Name == viewName)
					return swAnnotationView;
			}
			return null;
		}

		/// <summary>
		/// Row-vector transform: the input is first multiplied by M44, then by the upper 3x3 block,
		/// and the M41–M43 row is added. With M44 = 2 and v = (1,0,0), X = 2·M11 + M41.
		/// </summary>
		private static Vector3d MapVertex(Matrix4x4 m, Vector3d v)
		{
			Vector3d result = new Vector3d();
			var t = v.X * m.M44;
			var u = v.Y * m.M44;
			var w = v.Z * m.M44;
			result.X = m.M11 * t + m.M21 * u + m.M31 * w + m.M41;
			result.Y = m.M12 * t + m.M22 * u + m.M32 * w + m.M42;
			result.Z = m.M13 * t + m.M23 * u + m.M33 * w + m.M43;
			return result;
		}

		/// <summary>
		/// Estimates how far one model unit in the view's direction moves on screen. R is built
		/// from Orientation3 and P from Transform, with array entries 0–8 as the 3x3 block, 9–11 as
		/// the translation row, 12 as M44 and 13–15 as the last column. The unit X axis is carried
		/// through (R·P⁻¹)⁻¹ and normalised, then mapped through P; the largest absolute component
		/// of the difference is returned.
		/// </summary>
		private static double PixelsPerUnit(IModelView modelView)
		{
			var orientationArrayData = modelView.Orientation3.ArrayData as double[];
			Matrix4x4 R = new Matrix4x4 {
				M11 = orientationArrayData[0],
				M12 = orientationArrayData[1],
				M13 = orientationArrayData[2],
				M14 = orientationArrayData[13],
				M21 = orientationArrayData[3],
				M22 = orientationArrayData[4],
				M23 = orientationArrayData[5],
				M24 = orientationArrayData[14],
				M31 = orientationArrayData[6],
				M32 = orientationArrayData[7],
				M33 = orientationArrayData[8],
				M34 = orientationArrayData[15],
				M41 = orientationArrayData[9],
				M42 = orientationArrayData[10],
				M43 = orientationArrayData[11],
				M44 = orientationArrayData[12]
			};

			var transformArrayData = modelView.Transform.ArrayData as double[];
			Matrix4x4 P = new Matrix4x4 {
				M11 = transformArrayData[0],
				M12 = transformArrayData[1],
				M13 = transformArrayData[2],
				M14 = transformArrayData[13],
				M21 = transformArrayData[3],
				M22 = transformArrayData[4],
				M23 = transformArrayData[5],
				M24 = transformArrayData[14],
				M31 = transformArrayData[6],
				M32 = transformArrayData[7],
				M33 = transformArrayData[8],
				M34 = transformArrayData[15],
				M41 = transformArrayData[9],
				M42 = transformArrayData[10],
				M43 = transformArrayData[11],
				M44 = transformArrayData[12]
			};
			Matrix4x4 Q = P.Inverse();

			Vector3d X0 = new Vector3d(0, 0, 0);
			Vector3d X = new Vector3d(1, 0, 0);
			Matrix4x4 T = (R.Multiply(Q)).Inverse();

			Vector3d a = MapVertex(T, X0);
			Vector3d b = MapVertex(T, X);

			Vector3d d = new Vector3d(b.X - a.X, b.Y - a.Y, b.Z - a.Z);
			d.NormalizeInPlace();

			Vector3d p = MapVertex(P, new Vector3d(0, 0, 0));
			Vector3d v = MapVertex(P, new Vector3d(d.X, d.Y, d.Z));

			// For example, a mapped difference of (0.3, −0.4, 0) gives 0.4.
			double x = Math.Abs(v.X - p.X);
			double y = Math.Abs(v.Y - p.Y);
			double z = Math.Abs(v.Z - p.Z);

			double m = x;
			if (y > m)
				m = y;
			if (z > m)
				m = z;

			return m;
		}

		/// <summary>
		/// Applies the display state whose name equals the view name, otherwise the state named
		/// "DefaultView".
		/// </summary>
		private void SetDisplayState(string viewName)
		{
			var swActiveConfig = ((IModelDoc2)iSwApp.ActiveDoc).ConfigurationManager.ActiveConfiguration;
			var displayStates = swActiveConfig.GetDisplayStates() as string[];
			foreach (var ds in displayStates)
			{
				if (ds == viewName)
				{
					swActiveConfig.ApplyDisplayState(ds);
					return;
				}
			}
			swActiveConfig.ApplyDisplayState("DefaultView");
		}

		/// <summary>
		/// Sets the view orientation from the annotation view's nine rotation values, then scales
		/// so the stored window size fills the smaller viewport side. With viewport 800, windowSize
		/// 0.1 (model width 0.24), 2000 pixels per unit and current scale 1.0, the new scale is 800
		/// / 480 ≈ 1.67. The camera position is scaled by −scale and rotated into the translation.
		/// </summary>
		private void ModifyViewParameters(IAnnotationView swView, string viewName)
		{
			double[] viewRotation = swView.GetViewRotation() as double[];

			IMathUtility swMath = iSwApp.GetMathUtility();

			var anchor = (IMathPoint)swMath.CreatePoint(new double[] { 0.0, 0.0, 0.0 });

			var swV1 = swMath.CreateVector(new[] {viewRotation[0], viewRotation[1], viewRotation[2]}) as MathVector;
			var swV2 = swMath.CreateVector(new[] {viewRotation[3], viewRotation[4], viewRotation[5]}) as MathVector;
			var swV3 = swMath.CreateVector(new[] {viewRotation[6], viewRotation[7], viewRotation[8]}) as MathVector;

			// The anchor is the origin and the scale factor is 1, so the transform holds only the
			// view rotation.
			MathTransform swT = swMath.ComposeTransform(swV1, swV2, swV3, anchor.ConvertToVector() as MathVector, 1.0);

			IModelView swModelView = (IModelView)((IModelDoc2)iSwApp.ActiveDoc).ActiveView;

			swModelView.Orientation3 = swT;

			var viewportWidth = (double) OpenGL.ViewportWidth();
			// The smaller viewport side is used so the fitted width also fits the other direction.
			if (OpenGL.ViewportHeight() < viewportWidth)
				viewportWidth = (double) OpenGL.ViewportHeight();

			// Measured after the new orientation is set, because PixelsPerUnit reads the view's
			// current Orientation3 and Transform.
			var pixelsPerUnit = PixelsPerUnit(swModelView);

			var modelWidth = viewInfos[viewName].windowSize * 2.0 * 1.2; // worldWidth value is too small to make the annotations fit into the view port so multiplying its value by 1.2.

			// Multiplying by the current Scale2 keeps the result relative to the scale
			// PixelsPerUnit was measured at.
			var scale = (viewportWidth / (modelWidth * pixelsPerUnit)) * swModelView.Scale2;

			swModelView.Scale2 = scale;

			Vector3d cameraPosition = viewInfos[viewName].cameraPosition;
			IMathPoint position = (IMathPoint) swMath.CreatePoint(new double[] {cameraPosition.X, cameraPosition.Y, cameraPosition.Z});

			position = (IMathPoint) position.Scale(-1 * scale);
			position = (IMathPoint) position.MultiplyTransform(swT);

			swModelView.Translation3 = position.ConvertToVector() as MathVector;

			ForceRedraw();
		}

		/// <summary>
		/// Returns 1 when it handled the command and 0 otherwise, including for a view name not in
		/// viewInfos (other than "Unassigned Items") and for any exception, such as a null selected
		/// view. It applies the display state, manages the section view, reorients the view unless
		/// the command is 2213, and reports missing sub-component annotations unless it is 2442.
		/// </summary>
		private int HandleAnnotationViewActivateAndOrientCommand(int command)
		{
			try
			{
				var swModelDoc = (IModelDoc2) iSwApp.ActiveDoc;
				string viewName = GetSelectedView(swModelDoc);
				if (!viewInfos.ContainsKey(viewName) && viewName != "Unassigned Items")
					return 0;

				SetDisplayState(viewName);
				var swAnnotationView = GetAnnotationView(viewName, swModelDoc);

				// Required to reset "current view" concept even when we are reusing views
				if (command == 2213 || command == 2230)
					swAnnotationView.Activate();

				if (viewName != "Unassigned Items" && viewInfos[viewName].isSectionView)
					CreateSectionView(viewName, swModelDoc);
				else
					RemoveSectionView(swModelDoc);

				if (command != 2213)
					ModifyViewParameters(swAnnotationView, viewName);

				if (command != 2442)
					ReportWhetherAssemblyViewsContainAnySubComponentAnnotation(GetAnnotationsInView(viewName));

				return 1;
			}
			catch (Exception)
			{
				return 0;
			}
		}

		/// <summary>
		/// Depends on CreateCadIdToModelDocMap having found a document with a cadId.
		/// </summary>
		private bool IsCoreGeneratedFile()
		{
			return activeDocs.Count > 0;
		}

		/// <summary>
		/// Always removes the current section view first, then cuts along the plane feature named
		/// "Plane " plus the view name, for example "Plane Front". With no such plane the model
		/// simply stays uncut; any exception is ignored.
		/// </summary>
		private static void CreateSectionView(string viewName, IModelDoc2 swActiveDoc)
		{
			try
			{
				RemoveSectionView(swActiveDoc);

				IFeature swPlaneFeature = null;
				string sectionViewCustomPlaneName = "Plane " + viewName;
				if (swActiveDoc is IAssemblyDoc)
					swPlaneFeature = ((IAssemblyDoc)swActiveDoc).FeatureByName(sectionViewCustomPlaneName) as IFeature;
				else if (swActiveDoc is IPartDoc)
					swPlaneFeature = ((IPartDoc)swActiveDoc).FeatureByName(sectionViewCustomPlaneName) as IFeature;
				if (swPlaneFeature == null)
					return;
				IRefPlane swCustomPlane = swPlaneFeature.GetSpecificFeature2() as IRefPlane;
				if (swCustomPlane == null)
					return;

				var swModelViewMgr = swActiveDoc.ModelViewManager;
				SectionViewData swSectionViewData = swModelViewMgr.CreateSectionViewData();
				swSectionViewData.FirstColor = 16711680;
				swSectionViewData.FirstPlane = swCustomPlane;
				swSectionViewData.FirstReverseDirection = false;
				swSectionViewData.FirstOffset = 0.0;
				swSectionViewData.FirstRotationX = 0.0;
				swSectionViewData.FirstRotationY = 0.0;
				swSectionViewData.Redraw = false;
				swSectionViewData.ShowSectionCap = true;
				swSectionViewData.KeepCapColor = true;
				swSectionViewData.SecondPlane = swSectionViewData.ThirdPlane = null;

				swModelViewMgr.CreateSectionView(swSectionViewData);

			}
			catch {}
		}

		private static void RemoveSectionView(IModelDoc2 swActiveDoc)
		{
			swActiveDoc.ModelViewManager.RemoveSectionView();
		}
		#endregion

		/// <summary>
		/// Collects the faces of every solid body followed by every sheet body; a null body or face
		/// array is skipped, so a part without bodies gives an empty list.
		/// </summary>
		private static IEnumerable<IFace2> GetFacesInPart(IPartDoc swPart)
		{
			var faces = new List<IFace2>();
			var solidBodies = (object[]) swPart.GetBodies2((int) swBodyType_e.swSolidBody, false);
			var surfaceBodies = (object[]) swPart.GetBodies2((int) swBodyType_e.swSheetBody, false);
			if (solidBodies != null)
				foreach (IBody2 solidBody in solidBodies)
				{
					var solidBodyFaces = (object[]) solidBody.GetFaces();
					if (solidBodyFaces != null)
						faces.AddRange(solidBodyFaces.Cast<IFace2>());
				}
			if (surfaceBodies != null)
				foreach (IBody2 surfaceBody in surfaceBodies)
				{
					var surfaceBodyFaces = (object[]) surfaceBody.GetFaces();
					if (surfaceBodyFaces != null)
						faces.AddRange(surfaceBodyFaces.Cast<IFace2>());
				}
			return faces;
		}

		/// <summary>
		/// True when any face of the active part carries a model name.
		/// </summary>
		private bool ContainsFaceAssociations()
		{
			var swPart = iSwApp.ActiveDoc as IPartDoc;
			return GetFacesInPart(swPart).Any(f => !string.IsNullOrEmpty(((IEntity) f).ModelName));
		}

		/// <summary>
		/// Uses the user's default part template; returns null if the new document is not a part.
		/// </summary>
		private IPartDoc CreateSwPart()
		{
			var templateFile = iSwApp.GetUserPreferenceStringValue((int)swUserPreferenceStringValue_e.swDefaultTemplatePart);
			return iSwApp.NewDocument(templateFile, 0, 0, 0) as IPartDoc;
		}

		/// <summary>
		/// For each named face of the temporary part, copies its name to the first active face that
		/// IsCoincident reports as 0 or 1 within 0.001; any other result is no match. Active faces
		/// already named are not skipped. The finally block closes the temporary part and clears
		/// the field even if matching throws.
		/// </summary>
		private void ReMapModelNamesForFaceAssociations()
		{
			if (tempDocUsedForRebindingModelNames == null)
				return;

			try
			{
				var swTempFaces = GetFacesInPart(tempDocUsedForRebindingModelNames);
				var swActiveFaces = GetFacesInPart(iSwApp.ActiveDoc as IPartDoc);
				foreach (var swTempFace in swTempFaces)
				{
					if (string.IsNullOrEmpty(((IEntity) swTempFace).ModelName))
						continue;
					foreach (var swActiveFace in swActiveFaces)
					{
						var result = swActiveFace.IsCoincident(swTempFace, 0.001);
						if (result == 0 || result == 1)
						{
							((IEntity) swActiveFace).ModelName = ((IEntity) swTempFace).ModelName;
							break;
						}
					}
				}
			}
			finally
			{
				if (tempDocUsedForRebindingModelNames != null)
				{
					iSwApp.QuitDoc(((IModelDoc2) tempDocUsedForRebindingModelNames).GetTitle());
					tempDocUsedForRebindingModelNames = null;
				}

			}
		}

		/// <summary>
		/// Creates features in the given part from a copy of the given body; a surface body may give several features.
		/// </summary>
		private static IEnumerable<IFeature> CreateFeatureFromBody(IPartDoc tempswPart, IBody2 swBody, bool isSolidBody)
		{
			// Solid bodies give one feature; sheet bodies go through CreateSurfaceFeatureFromBody,
			// whose array may hold several.
			var featureCollection = new List<IFeature>();
			var body = swBody.Copy() as IBody2;
			int options = 3;

			if (isSolidBody)
			{
				var feature = tempswPart.CreateFeatureFromBody3(body, false, options);
				featureCollection.Add(feature as IFeature);
			}
			else
			{
				var surfaces = (object[])tempswPart.CreateSurfaceFeatureFromBody(body, options);
				foreach (var surface in surfaces)
					featureCollection.Add(surface as IFeature);
			}
			return featureCollection;
		}

		/// <summary>
		/// Acts only on documents that have a cadId. Commands 2213, 2442 and 2230 go to the view
		/// handler, whose return value is passed back to SolidWorks; command 70 goes to
		/// CopyImportedBodyToANewDocument; everything else returns 0.
		/// </summary>
		private int CommandOpenPreNotify(int command, int usercommand)
		{
			if (!IsCoreGeneratedFile())
				return 0;

			switch (command)
			{
				case 2213:
				case 2442:
				case 2230:
					return HandleAnnotationViewActivateAndOrientCommand(command);
			}

			if (command == 70)
				return CopyImportedBodyToANewDocument();

			return 0;
		}

        #region Event Handler Manipulation - Public Methods
        /// <summary>
        /// Walks the application's document list from GetFirstDocument through GetNext and attaches
        /// a handler to each document not yet in openDocs.
        /// </summary>
        public void AttachEventsToAllDocuments()
		{
			ModelDoc2 modDoc = (ModelDoc2)iSwApp.GetFirstDocument();
			while (modDoc != null)
			{
				if (!openDocs.ContainsKey(modDoc))
				{
					AttachModelDocEventHandler(modDoc);
				}

				modDoc = (ModelDoc2)modDoc.GetNext();
			}
		}

		/// <summary>
		/// Returns false for null or for a document that is neither a part nor an assembly; such
		/// documents are not stored. A document already present returns true without a second
		/// handler.
		/// </summary>
		public bool AttachModelDocEventHandler(ModelDoc2 modDoc)
		{
			if (modDoc == null)
				return false;

			if (!openDocs.ContainsKey(modDoc))
			{
				DocumentEventHandler docHandler;
				switch (modDoc.GetType())
				{
					case (int)swDocumentTypes_e.swDocPART:
						{
							docHandler = new PartEventHandler(modDoc, this);
							break;
						}
					case (int)swDocumentTypes_e.swDocASSEMBLY:
						{
							docHandler = new AssemblyEventHandler(modDoc, this);
							break;
						}
					default:
						{
							return false; //Unsupported document type
						}
				}
				docHandler.AttachEventHandlers();
				openDocs.Add(modDoc, docHandler);
			}
			return true;
		}

		/// <summary>
		/// Only removes the map entry; the handler's own events are not detached here.
		/// </summary>
		public bool DetachModelEventHandler(ModelDoc2 modDoc)
		{
			openDocs.Remove(modDoc);
			return true;
		}

		/// <summary>
		/// The keys are copied first so that a handler removing its own entry while detaching does
		/// not change the dictionary during this loop. openDocs itself is not cleared here.
		/// </summary>
		public bool DetachEventHandlers()
		{
			DetachSwEvents();

			//Close events for all documents
			List<ModelDoc2> keys = new List<ModelDoc2>(openDocs.Keys);
			foreach (ModelDoc2 key in keys)
			{
				openDocs[key].DetachEventHandlers();
			}

			return true;
		}

		public int OnDocChange()
		{
			return 0;
		}

		public int OnDocLoad(string docTitle, string docPath)
		{
			return 0;
		}

		/// <summary>
		/// Rebuilds the annotation and view maps for the new active document, then attaches a
		/// handler to it; a null or unsupported document simply gets none.
		/// </summary>
		public int OnModelChange()
		{
			ProcessAnnotationsAndViews();
			AttachModelDocEventHandler(iSwApp.ActiveDoc as ModelDoc2);
			return 0;
		}

		public bool HasOpenDoc(ModelDoc2 doc)
		{
			return openDocs.ContainsKey(doc);
		}

		#endregion

		#region ILicenseEventHandler Implementation

		/// <summary>
		/// Tries the license checkout again with the same argument used at connect time.
		/// </summary>
		public void onLicenseChanged()
		{
			mLicenseWatcher.TryCheckoutAppLicense(false);
		}
		
		public void onLicenseDeactivated()
		{ }
		
		public void onLicenseError(string licenseError)
		{ }
		
		public void onLicenseRectified()
		{ }
		#endregion
	}
}
