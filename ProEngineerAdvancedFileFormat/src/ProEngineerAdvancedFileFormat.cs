using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using Selmevex.Core.Framework;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Documents.Script.Commands;
using Selmevex.Core.Framework.Factory;
using Selmevex.Core.Framework.Formats;
using Selmevex.Core.Framework.Primitives;
using Selmevex.Core.Framework.TranslationLogging;
using Selmevex.Core.Framework.Utility;
using Selmevex.Core.Framework.Utility.Math;
using Selmevex.Core.Framework.DynamicObjectModel;
using Microsoft.Extensions.Logging;
using System.Runtime.InteropServices;
using Regex = System.Text.RegularExpressions.Regex;
using System.Xml.XPath;
using System.Xml;

namespace Selmevex.Core.Component.Cad.Implementation.Formats
{
	/// <summary>
	/// This class implements the conversion of a VALBEZA Pro/Engineer file to Selmevex core classes.
	/// </summary>
	public partial class ProEngineerAdvancedFileFormat : CadFileFormat
	{
		#region Constants

		private const string SELMEVEX_WC_CREDENTIAL_INPUT_FILE_ENV_NAME = "SELMEVEX_WC_CREDENTIALS_INPUT_FILE";
		private const string SELMEVEX_WC_FILE_NAME = "SELMEVEX_WC.TXT";
		private const string SELMEVEX_CORE_WC_CONNECTOR_ENV_NAME = "SELMEVEX_CORE_WC_CONNECTOR";
		private const string BadInstallMsg = "Cannot dermine installed version of Creo. Check ProEInstallPath setting.";
		#endregion

		#region Private members

		private static string randomFolderPath; // The temporary folder for this session.
		private static ICadDocument featurePathCadDoc;
		private static IDisposableLogger logger;
		private static int creoInstallVersionCode;
		private static bool preserveTempFiles;

		#endregion

		#region Constructors
		/// <summary>
		/// The constructor reads the settings from the configuration file.
		/// </summary>
		public ProEngineerAdvancedFileFormat()
		{
			ReadSettingsFromConfigurationFile();
		}
		#endregion

		#region Public properties

		/// <summary>
		/// The unique identifier for the this file format.
		/// </summary>
		/// <value>The identifier for the file format.</value>
		public override FormatId Id
		{
			get { return FormatIds.ProEngineerAdvancedFileFormat; }
		}
		#endregion

		#region Public Methods

		static int ReadInt(XPathNodeIterator iter, string name)
		{
			return Convert.ToInt32(iter.Current.GetAttribute(name, ""), CultureInfo.InvariantCulture);
		}
		static string ReadString(XPathNodeIterator iter, string name)
		{
			return iter.Current.GetAttribute(name, "");
		}

		/// <summary>
		/// Determines if this file format is coniguread is ready for use.
		/// </summary>
		public override bool IsReadyForUse()
		{
			// Check if VALBEZA installed
			if (!File.Exists(ToolkitExeLocation + Path.DirectorySeparatorChar +
				GetProToolkitTranslatorName()))
				return false;

			// Success
			return true;
		}

		#endregion

		#region Private Methods
		/// <summary>
		/// Creates a temporary directory if it does not already exist
		/// </summary>
		/// <returns> true if the directory was created successfully </returns>
		private static bool CreateTempFolder(string folderPath)
		{
			// An existing folder counts as success. Any creation failure is reported as false
			// rather than thrown.
			if (Directory.Exists(folderPath))
				return true;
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

		/// <summary>
		/// Deletes temporary folder for current session.
		/// </summary>
		private static void DeleteTempFolder()
		{
			// Temp files are kept when the setting is on or when the environment variable is
			// exactly "on".
			if (preserveTempFiles || Environment.GetEnvironmentVariable("SELMEVEX_KEEP_TEMPS") == "on")
				return;

			try
			{
				if (Directory.Exists(randomFolderPath))
				{
					Directory.Delete(randomFolderPath, true);
				}
			}
			catch
			{
				// When connecting to network drive ignore deletion error.
				// An access denied error was occurring when trying to delete the 
				// temporary directory from a VNC session.
			}
		}


		/// <summary>
		/// Read one of the Pro Engineer-generated xml+step files.
		/// </summary>
		/// <param name="xmlFileName">Path of the XML file</param>
		/// <param name="stepFileName">Path of the STP file</param>
		/// <param name="cadDocument">Core document to which to attach all this file's data</param>
		/// <param name="importActionId">Id of the import action</param>
		/// <param name="proeImportPreferences">The import preferences for this file.</param>
		/// <param name="progressTracker">tracks the progress of the import for GUI feedback to the user</param>
		private IOutputArgs ReadProEngineerGeneratedFiles(
			string xmlFileName,
			string stepFileName,
			ICadDocument cadDocument,
			int importActionId,
			ProEngineerAdvancedFileFormatImportPreferences proeImportPreferences,
			ProgressTracker progressTracker)
		{
			logger.Log(LogLevel.Debug, "ReadProEngineerGeneratedFiles");
			// From file names, construct the core representation document
			if (!File.Exists(xmlFileName))
			{
				return new CoreOutputArgs
				{
					Success = false,
					ErrorMessage = "Missing intermediate XML file"
				};
			}

			// Captured before the first pass allocates any ids. It is added to below so that
			// entities built from the STEP file get ids above both this starting value and the ids
			// the first pass allocated.
			var highestId = cadDocument.HighestAllocatedId; // Save this for later, because we'll need it again when we translate the same files a second time
			var wasEmptydocument = cadDocument.GetProduct().RootAssembly == null;
			
			// Generate DOM tree from xml file
			logger.Log(LogLevel.Debug, "Build the xmlTextReader DOM");
			IOutputArgs output;
			using (XmlTextReader xmlLoadReader = new XmlTextReader(xmlFileName))
			{
				xmlLoadReader.XmlResolver = null;
				XPathDocument xPathDocument = new XPathDocument(xmlLoadReader);

				// Read xml data into cad document. This is the first pass, with which we get all components, instances and parameters
				logger.Log(LogLevel.Information, "Build CAD document from intermediate XML data");
				output = BuildCadDocumentFromXmlFile(xPathDocument, cadDocument, importActionId);

				// The current CAD doc is entirely empty.  But to build it from a
				// ProE file requires two passes.  First, we use the XML intermediate file
				// to extract most of the data--most particularly all instances and
				// all parameters.  Then we open the step file, to get all part visual
				// reps.  The point of the code right here is to close the ProE xmlLoadReader, 
				// open the STEP file, and get all the visual reps from it.  Then we rebuild the
				// xmlLoadReader, to get all the rest of the pmi from the intermediate ProE xml file.

				if (File.Exists(stepFileName))
				{
					// we must offset the allocated ID's of the secondary doc with the highest one from the primary doc
					ICadDocument secondaryCadDocument = new CadDocument();
					// Worked example: a non-empty document starting at 100 that reaches 150 after
					// the first pass seeds the secondary document with 100 + 150 - 1 = 249. When
					// the document started empty, nothing is subtracted.
					highestId += (cadDocument.HighestAllocatedId + (wasEmptydocument ? 0 : -1)); // -1 because the first doc automatically added RootAssembly, which will be thrown away in a different Action
					secondaryCadDocument.SetHighestAllocatedId(highestId);
					logger.Log(LogLevel.Debug, "ReadProEngineerGeneratedStepFile");
					// The secondary document is passed by ref, so the callee may replace it. Only
					// its effects matter here, and the local is not used again.
					ReadProEngineerGeneratedStepFile(stepFileName, ref secondaryCadDocument, importActionId, proeImportPreferences, progressTracker);
				}
			}

			// Read XML data for PMI and various presentation data
			logger.Log(LogLevel.Debug, "Rebuild the xmlTextReader DOM");
			// The XML is parsed a second time, after the STEP pass. The augment step relies on
			// part meshes and components that exist only once both earlier passes have run.
			using (XmlTextReader xmlReader = new XmlTextReader(xmlFileName))
			{
				xmlReader.XmlResolver = null;
				logger.Log(LogLevel.Debug, "AugmentDocumentWithProEngineerGeneratedXmlFile");
				XPathDocument xPathDocument = new XPathDocument(xmlReader);
				// This replaces the first-pass output. A failure returns before the view
				// corrections, tree rebuild, text-height pick and split are done.
				output = AugmentDocumentWithProEngineerGeneratedXmlFile(xPathDocument, cadDocument, importActionId, proeImportPreferences);
				if (!output.Success)
				{
					return output;
				}
				// VALBEZA gives us incorrect data about what's rendered in which view, so I have to correct it
				CorrectTheRenderingOfAnnotationsInSpecificViews(xPathDocument);
			}
			// Rebuild the product tree to insure it is correct.
			logger.Log(LogLevel.Debug, "RebuildOccurrenceTree");
			// The tree is rebuilt before the text height is picked and before splitting, so both
			// see the final set of occurrences.
			cadDocument.GetProduct().RebuildOccurrenceTree();
			ImportActionIdTextHeight(cadDocument, importActionId);
			if (CoreToolkitFactory.Instance.IsQipEnabled)
			{
				logger.Log(LogLevel.Debug, "SplitGdt");
				// This runs only when the factory reports Qip enabled. Otherwise annotations keep
				// their full graphics.
				SplitGdt(cadDocument);
			}
			return output;
		}

		/// <summary>
		/// Picks one representative text height for this import and records it under
		/// importActionId. The shown code scans every annotation in the product, not only those
		/// from this action. An empty product records 0.
		/// </summary>
		private void ImportActionIdTextHeight(ICadDocument cadDocument, int importActionId)
		{
			// these are all the candidate gdts which we'll choose from
			var actionGdts = cadDocument.GetProduct().GdtAnnotations.ToArray();
			
			// Here's the data structure for the choosing algorithm.  Basically it's a histogram from the text height to the number of occurrences of that height
			var frequencyDict = new Dictionary<double, int>();
			// Histogram of exact double heights. Two heights that differ only by rounding are
			// counted as separate buckets.
			foreach (var gdt in actionGdts)
			{
				// increment the number of occurrences per text height
				if (frequencyDict.ContainsKey(gdt.TextHeightInMeters))
				{
					frequencyDict[gdt.TextHeightInMeters]++;
				}
				else
				{
					frequencyDict.Add(gdt.TextHeightInMeters, 1);
				}
			}

			// Start with Double.MaxValue as the best value, so that if nobody's smaller than that, all values will be ignored
			var best = double.MaxValue;
			// isBestSet records whether gotten a single decent choice yet
			var isBestSet = false;
			// numOccurrencesToBeatBest records what the frequency would need to be
			// in order to beat the current choice "best"
			var numOccurrencesToBeatBest = 0;

			// This algorithm involves several passes over the visreps.
			// The first pass is the cleanest, most desirable.  We want a visrep that:
			// (i) is > 1.0E-6 meters tall
			// (ii) has the highest frequency out of all other such options
			// (iii) has the lowest magnitude out of all other such options
			// (iv) of course, we only count visreps that actually have vertices, vis a vis, they are
			//      actually rendering

			// However, if we find nothing, we will try again with less stringent rules,
			// and potentially keep trying until we're not even following rules (iii) and (iv) anymore.

			foreach (var gdt in actionGdts)
			{
				// A candidate replaces the current pick only when its bucket count is strictly
				// greater than the last pick's and its height is strictly smaller. The result
				// therefore depends on iteration order. For example, with heights 3mm (seen 3
				// times), 2mm (3 times) and 1mm (once), in that order, 3mm is kept: 2mm does not
				// beat a count of 3, and 1mm has a count of 1.
				if (gdt.TextHeightInMeters > 1.0E-6 &&
					 frequencyDict[gdt.TextHeightInMeters] > numOccurrencesToBeatBest &&
					 gdt.GdtType == GdtType.DatumFeatureSymbol && gdt.VisualRepresentation.VertexCount > 0 &&
					 gdt.TextHeightInMeters < best)
				{
					best = gdt.TextHeightInMeters;
					numOccurrencesToBeatBest = frequencyDict[gdt.TextHeightInMeters];
					isBestSet = true;
				}
			}
			// Each fallback pass starts counting afresh, but `best` carries over. In practice
			// `best` is still double.MaxValue whenever a later pass runs, because every pass that
			// sets it also sets isBestSet.
			numOccurrencesToBeatBest = 0;
			if (!isBestSet)
			{
				foreach (var gdt in actionGdts)
				{
					// Second pass: any annotation type, still above 1.0E-6 m and still rendering.
					if (gdt.TextHeightInMeters > 1.0E-6 &&
						 frequencyDict[gdt.TextHeightInMeters] > numOccurrencesToBeatBest &&
						 gdt.VisualRepresentation.VertexCount > 0 &&
						 gdt.TextHeightInMeters < best)
					{
						best = gdt.TextHeightInMeters;
						numOccurrencesToBeatBest = frequencyDict[gdt.TextHeightInMeters];
						isBestSet = true;
					}
				}
			}

			numOccurrencesToBeatBest = 0;
			if (!isBestSet)
			{
				foreach (var gdt in actionGdts)
				{
					// Third pass: drops the minimum-height rule, so zero or tiny heights can win
					// if they have vertices.
					if (frequencyDict[gdt.TextHeightInMeters] > numOccurrencesToBeatBest &&
						gdt.VisualRepresentation.VertexCount > 0 &&
						gdt.TextHeightInMeters < best)
					{
						best = gdt.TextHeightInMeters;
						numOccurrencesToBeatBest = frequencyDict[gdt.TextHeightInMeters];
						isBestSet = true;
					}
				}
			}
			numOccurrencesToBeatBest = 0;
			if (!isBestSet)
			{
				foreach (var gdt in actionGdts)
				{
					// Fourth pass: keeps the minimum height but drops the vertex-count rule.
					if (gdt.TextHeightInMeters > 1.0E-6 &&
						 frequencyDict[gdt.TextHeightInMeters] > numOccurrencesToBeatBest &&
						 gdt.TextHeightInMeters < best)
					{
						best = gdt.TextHeightInMeters;
						numOccurrencesToBeatBest = frequencyDict[gdt.TextHeightInMeters];
						isBestSet = true;
					}
				}
			}
			numOccurrencesToBeatBest = 0;
			if (!isBestSet)
			{
				foreach (var gdt in actionGdts)
				{
					// Last pass: no filters apart from frequency and smaller height. It picks
					// something whenever any annotation has a height below double.MaxValue.
					if (frequencyDict[gdt.TextHeightInMeters] > numOccurrencesToBeatBest &&
						 gdt.TextHeightInMeters < best)
					{
						best = gdt.TextHeightInMeters;
						numOccurrencesToBeatBest = frequencyDict[gdt.TextHeightInMeters];
						isBestSet = true;
					}
				}
			}
			if (!isBestSet)
			{
				// This is reached only with no annotations at all, or when every height is at
				// least double.MaxValue. Zero is recorded in that case.
				best = 0;
			}
			// Narrowed to float. A double.MaxValue pick cannot reach this point, because isBestSet
			// would be false and best would be 0.
			cadDocument.GetProduct().AddGdtTextHeightInMeters(importActionId, (float)best);
		}
	

		/// <summary>
		/// For each annotation that has a Qip envelope and an entry in WhereIsMyVisualRep, the
		/// referenced annotation's graphics are shared out. The annotation keeps only what lies
		/// inside its envelopes, and the referenced annotation loses that part.
		/// </summary>
		private void SplitGdt(ICadDocument cadDocument)
		{
			var product = cadDocument.GetProduct();
			var gdts = product.GdtAnnotations;
			var gdtSplitTool = new GdtSplitTool();

			foreach (var gdt in gdts)
			{
				// An empty or null envelope list, or no mapping, leaves the annotation's graphics
				// untouched.
				if (WhereIsMyVisualRep.ContainsKey(gdt) && gdt.QipEnvelope != null && gdt.QipEnvelope.Count > 0)
				{
					ICadGdtAnnotation visRepGdt = null;
					var valbezaId = WhereIsMyVisualRep[gdt];

					// Only datum feature symbol and dimension references are resolved. Any other
					// RefGdtType leaves visRepGdt null and the annotation unchanged.
					if (valbezaId.RefGdtType == ProGdtType.ProDatumFeatureSymbol)
					{
						visRepGdt = FindAnnotationByDatumTagReference(gdt.OwnerComponent, valbezaId.RefId);
					}
					else if (valbezaId.RefGdtType == ProGdtType.ProDimension)
					{
						visRepGdt = FindAnnotationByIdAndType(gdt.OwnerComponent, valbezaId.RefId, valbezaId.RefGdtType);
					}

					if (visRepGdt != null)
					{
						// A deep copy is cut down below. The referenced annotation's primitives
						// are trimmed separately, not through this copy.
						gdt.VisualRepresentation = visRepGdt.VisualRepresentation.DeepCopy();
						// Both annotations end up in one group. An existing group on the
						// referenced annotation is reused, so several split annotations drawn from
						// the same source share a single GroupID.
						var guid = visRepGdt.GroupID != Guid.Empty ? visRepGdt.GroupID : Guid.NewGuid();
						gdt.GroupID = guid;
						visRepGdt.GroupID = guid;

						var gdtSplitEnvelopes = new GdtSplitEnvelopes();
						for (var iEnv = 0; iEnv < gdt.QipEnvelope.Count; iEnv++)
						{
							gdtSplitEnvelopes.Add(new GdtSplitEnvelope(gdt.QipEnvelope[iEnv]));
						}
						// The envelopes are merged into one first, so keep and remove work on the
						// same region and together account for the original graphics.
						var combinedEnvelope = gdtSplitTool.GetCombinedEnvelope(gdtSplitEnvelopes);
						gdtSplitTool.KeepVisDataInEnvelope(gdt, combinedEnvelope);
						gdtSplitTool.RemoveVisDataInEnvelope(visRepGdt, combinedEnvelope);
					}
				}
			}
			// Graphics of existing annotations changed, so the tree is rebuilt once after every
			// split is done.
			product.RebuildOccurrenceTree();
		}

		private void CorrectTheRenderingOfAnnotationsInSpecificViews(XPathDocument xPathDocument)
		{
			// Only combined states flagged as exploded or simplified-representation get their
			// annotation graphics re-read. Other states keep the graphics from the main pass.
			XPathNodeIterator iter = xPathDocument.CreateNavigator().Select("/PMI/Component/CombinedStates/CombinedState");
			while (iter.MoveNext())
			{
				var name = ReadString(iter, "name");
				var ownerName = ReadString(iter, "ownerName");
				var ownerType = ReadString(iter, "ownerType");
				var ownerId = ReadInt(iter, "ownerId");
				// The view is looked up for every state, including those skipped below.
				var view = GetNamedView(ownerName, ownerType, ownerId, name);
				var isExplode = ReadString(iter, "isExplode") == "true";
				var isSimpRep = ReadString(iter, "isSimpRep") == "true";
				if (isExplode || isSimpRep)
				{
					CorrectAnnotationsAsRenderedInSpecificView(iter, view);
				}
			}
		}

		/// <summary>
		/// Makes the annotation look as it does in this view. An annotation shown in one view is
		/// redrawn in place. One shown in several views is removed from this view only, and a
		/// duplicate carrying the new graphics is shown there instead.
		/// </summary>
		private static void AdjustRenditionOfAnnotationInSpecificView(INamedView explodeView, IPrimitives primitives, ICadGdtAnnotation annot)
		{
			// If the annot has an attribute displayFlatToScreen, skip it.
			if ( annot.GetImportedAttributeValue(new DynamicAttributeId(DynamicAttributeId.ImportedAttributeIdBase,"displayFlatToScreen",true)) != null) 
				return;
			if (!Annotation2ViewsMap.ContainsKey(annot))
				return;
			// Nothing is done when the new graphics match the current ones. This avoids creating
			// duplicates for views that render identically.
			if (!AreAnnotationsRenderedDifferently(annot.VisualRepresentation, primitives))
				return;
			var viewsThatShowAnnot = Annotation2ViewsMap[annot];
			if (viewsThatShowAnnot.Count == 1)
			{
				// This one annotation succumbed to the rendering that was just read in the XML.  So
				// I just have to correct ONLY this one copy of the annotation.
				annot.VisualRepresentation = (Primitives)primitives;
			}
			else if (viewsThatShowAnnot.Count > 1)
			{
				// Multiple views showed this annotation, differently in each.  So I must remove the annotation here,
				// and show a new one there.
				Annotation2ViewsMap[annot].Remove(explodeView);
				// The annotation is unlinked from both the map and the view, so later combined
				// states no longer count this view for it.
				explodeView.RemoveEntityToShow(annot.TemporaryFingerprint);

				// make the new one here (this is just using the default view)
				var newAnnot = DuplicateAnnotation(primitives, annot, explodeView.Name);
				explodeView.AddEntityToShow(newAnnot.TemporaryFingerprint);
			}
			else
			{
				// A mapped annotation is expected to have at least one view. An empty list stops
				// the import with this exception.
				throw new Exception("viewsThatShowAnnot is zero--that can't be");
			}
		}

		/// <summary>
		/// Walks the annotations listed under one combined state and hands each one's view-specific
		/// graphics to AdjustRenditionOfAnnotationInSpecificView.
		/// </summary>
		private void CorrectAnnotationsAsRenderedInSpecificView(XPathNodeIterator combinedStatesIterator, INamedView view)
		{
			XPathNodeIterator iter = combinedStatesIterator.Current.Select("CombstateAnnotations/Annotation");
			while (iter.MoveNext())
			{
				// ReadInt throws FormatException when the attribute is absent, because
				// GetAttribute then returns an empty string.
				var id = ReadInt(iter, "id");
				var ownerName = ReadString(iter, "ownerName");
				var ownerType = ReadString(iter, "ownerType");
				var ownerId = ReadInt(iter, "ownerId");
				var name = ReadString(iter, "name");
				var type = ReadString(iter, "type");
				var statusFlag = ReadString(iter, "statusFlag");
				var isInactive = ReadString(iter, "isInactive");
				var isShown = ReadString(iter, "isShown");
				// Only annotations with status 0 that are active and shown are corrected. Any
				// other flag value, including a missing attribute, skips the annotation.
				if (statusFlag != "0" || isInactive == "1" || isShown != "1") continue;
				var proGdtType = GetProGdtTypeFromString(type);
				var annotations = FindGdtAnnotation(ownerName, ownerType, ownerId, id, name, proGdtType);
				foreach (var annot in annotations)
				{
					// Primitives are rebuilt for every match, so each annotation gets its own
					// instance rather than one shared instance.
					var newPrimitives = MakePrimitivesFromGraphics(iter);
					// Empty graphics are ignored, so a state that draws nothing never blanks an
					// annotation.
					if (newPrimitives.VertexCount > 0)
					{
						AdjustRenditionOfAnnotationInSpecificView(view, newPrimitives, annot);
					}
				}
			}
		}

		/// <summary>
		/// This function does the work to create the CadDocument structure
		/// using the data in the xml file that the ProE file format generated.
		/// </summary>
		/// <param name="cadDocument">CadDocument to hold the info from the intermediate XML file</param>
		/// <param name="importActionId">Id of the import action</param>
		private static IOutputArgs BuildCadDocumentFromXmlFile(XPathDocument xPathDocument, ICadDocument cadDocument, int importActionId)
		{
			// // Create all (whether used or not) Component definitions.
			CreateAllComponentDefinitions(xPathDocument, cadDocument, importActionId);

			// Use the ProEngineerAdvanced tree to build up the CadDocument
			TraverseXmlFeatureTree(xPathDocument, cadDocument, importActionId);

            // Rebuild the product tree to insure it is correct.
            cadDocument.GetProduct().RebuildOccurrenceTree();

			// Note the CombinedState views; they are the named views.
			CombinedStateViewNameList.Clear();
			// The list is cleared first so names from an earlier import do not linger. It holds
			// names in document order, and duplicates are kept.
			XPathNodeIterator iter = xPathDocument.CreateNavigator().Select("/PMI/Component/CombinedStates/CombinedState");
			while (iter.MoveNext())
			{
				var name = ReadString(iter, "name");
				CombinedStateViewNameList.Add(name);
			}
			return new CoreOutputArgs() {Success = true};
		}

		/// <summary>
		/// Create an ICadModel for every component definition in the intermediate xml file
		/// from Pro/E (regardless of whether they are instanced or not) and record them all, 
		/// in case of later instantiation. 
		/// </summary>
		/// <param name="importActionId">Id of the import action</param>
		private static void CreateAllComponentDefinitions(XPathDocument xPathDocument, ICadDocument cadDocument, int importActionId)
		{
			// note: sometimes there is no root assembly, because the xml file in question
			// encapsulates a single part, not an assembly.
			if (cadDocument.GetProduct().RootAssembly == null)
			{
				// A root is created on demand so TraverseXmlFeatureTree always has a parent
				// assembly, even for a single-part file.
				cadDocument.GetProduct().CreateRootAssembly();
			}

			XPathNodeIterator iter = xPathDocument.CreateNavigator().Select("/PMI/Component");

			while (iter.MoveNext())
			{
				var name = ReadString(iter, "ownerName");
				var type = ReadString(iter, "type");
				var id = ReadInt(iter, "id");
				// Types other than ASSEMBLY and PART are skipped, so later lookups for them return
				// nothing.
				if (type == "ASSEMBLY")
				{
					var comp = cadDocument.GetProduct().CreateCadAssembly();
					comp.Name = name;
					// The published name is reset from a separate string instance, so it starts
					// out equal to Name.
					comp.ResetPublishedName(string.Copy(name));
					comp.ActionId = importActionId;
					AllCreatedComponents.Add(new CreatedComponent(name, type, id, comp));
				}
				else if (type == "PART")
				{
					var comp = cadDocument.GetProduct().CreateCadPart();
					comp.Name = name;
					comp.ResetPublishedName(string.Copy(name));
					comp.ActionId = importActionId;
					// Every new part is quarantined at creation. It holds no geometry until the
					// STEP data and ReplacePartMeshes supply it.
					comp.QuarantineDudPart();
					AllCreatedComponents.Add(new CreatedComponent(name, type, id, comp));
				}
			}
		}

		/// <summary>
		/// Given an XPathDocument built from the Xml file that the ProE format generated,
		/// build up a CadDocument that represents that same assembly tree.
		/// </summary>
		/// <param name="cadDocument">CadDocument to hold the info from the intermediate XML file</param>
		/// <param name="importActionId">Id of the import action</param>
		private static void TraverseXmlFeatureTree(XPathDocument xPathDocument, ICadDocument cadDocument, int importActionId)
		{
			// Extract the actual assembly structure (not the component definitions, which were
			// handled previously.
			XPathNodeIterator pdIter = xPathDocument.CreateNavigator().Select("/PMI/Product/ProductComponent");
			// Each top-level ProductComponent becomes an instance of the root assembly, with an
			// empty feature path and feature id -1.
			while (pdIter.MoveNext())
			{
				// top level is root assembly; pass in special case string, for featurePath, -1 for featureId.
				TraverseProductComponent(pdIter, "", -1, cadDocument, importActionId, cadDocument.GetProduct().RootAssembly);
			}
		}

		/// <summary>
		/// When you call this function, you pass in a ProE xml iterator in the ProductComponent tag.
		/// This node must contain the necessary matrix, the name of the file the component came from, etc,
		/// but it must not be the root node.
		/// </summary>
		/// <param name="pcIterator"> specify an information tag from the ProE xml data </param>
		/// <param name="featurePath"> a string using id's on a path to reference a component feature </param>
		/// <param name="instanceFeatureId"> an integer identifying an instance feature </param>
		///  <param name="cadDocument">CadDocument to hold the info from the intermediate XML file</param>
		/// <param name="importActionId">Id of the import action</param>
		/// <param name="parentAssembly"> created instances are immediately added to this particular assembly </param>
		private static void TraverseProductComponent(XPathNodeIterator pcIterator, string featurePath,
			int instanceFeatureId,
			ICadDocument cadDocument,
			int importActionId,
			ICadAssembly parentAssembly)			// can't ever be null.
		{
			var name = ReadString(pcIterator, "ownerName");
			var type = ReadString(pcIterator, "type");
			var id = ReadInt(pcIterator, "id");
			var isPlaced = ReadString(pcIterator, "isPlaced") == "true";
			// The matrix is parsed and rounded before the model lookup. A missing model still pays
			// for the parse.
			var matrix = GetMatrixFromProETransform(ReadString(pcIterator, "matrix"));

			// need to associate each Cad instance with a previously created Cad model or assembly
			// so have to find it there.
			var model = FindComponentByOwnerNameAndTypeAndId(name, type, id);

			// Give up if the assembly can't be found.
			if (model == null)
				return;

			// A new instance is created for every occurrence, so the same model placed twice gets
			// two instances that share one ReferencedEntity.
			var instance = cadDocument.GetProduct().CreateCadInstance();
			instance.ReferencedEntity = model;
			instance.Name = name;
			instance.ResetPublishedName(string.Copy(name));

			// Technically, the ProductComponent nodes have an "isPackage" option that we're okay ignoring because we
			// support a notation for when a user wants to unpackage a part.

			instance.SetTransform(matrix);
			instance.ActionId = importActionId;

			if (!isPlaced)
			{
				// This is recorded as an attribute only. The transform is still applied as read.
				instance.AddImportedAttributeValue("isComponentUnplaced", true);
			}
			// All instances will be eventually placed in 'this' assembly.
			parentAssembly.AddInstance(instance);

			// Add this instance to the instanceFeatureIdMap
			Instance2FeatureIdMap.Add(instance, instanceFeatureId);
			featurePathCadDoc = cadDocument;

			// If the instance is of an assembly, traverse all its features.
			if (model is ICadAssembly mass && mass.InstanceCount == 0)
			{
				// Get the feature for this assembly, and traverse that subtree.
				// Find the feature path, then go from there.
				XPathNodeIterator featureIter = pcIterator.Current.Select("Feature");
				while (featureIter.MoveNext())
				{
					var featId = ReadInt(featureIter, "id");
					XPathNodeIterator subProdCompIter = featureIter.Current.Select("ProductComponent");
					// Only the first ProductComponent under each Feature is followed.
					if (subProdCompIter.MoveNext())
					{
						// The path is a space-terminated list of feature ids from the root. For
						// example, features 12 then 34 give "12 34 ".
						var newFeaturePath = featurePath + featId.ToString() + " ";
						TraverseProductComponent(subProdCompIter, newFeaturePath, featId, cadDocument, importActionId, mass);
					}
				}
			}
		}
		/// <summary>
		/// Pro/E has 16-digit doubles for matrix values, which can lead to matrix normalization 
		/// problems.  So we normalize right away, here.
		/// </summary>
		private static Matrix4x4 GetMatrixFromProETransform(string transform)
		{
			// An empty attribute stands for the identity matrix.
			if (transform == "")
				transform = "I";

			Matrix4x4 matrix = new Matrix4x4();
			matrix.FromString(transform);
			NormalizeProEMatrix(ref matrix);
			return matrix;
		}

		/// <summary>
		/// Same parse as GetMatrixFromProETransform, without rounding the rotation axes.
		/// </summary>
		private static Matrix4x4 GetUnNormalizedMatrix(string transform)
		{
			if (transform == "")
				transform = "I";

			Matrix4x4 matrix = new Matrix4x4();
			matrix.FromString(transform);
			return matrix;
		}

		/// <summary>
		/// Pro/E has 16-digit doubles, which can lead to matrix normalization 
		/// problems.  So we round right away, here.
		/// </summary>
		private static void NormalizeProEMatrix(ref Matrix4x4 matrix)
		{
			// Reset the matrix if necessary--Not really normalizing, just rounding off a
			// bit of the number data.
			Vector3d xRot, yRot, translate;
			xRot = matrix.GetXRotation();
			yRot = matrix.GetYRotation();
			translate = matrix.GetTranslate();
			var xLen = xRot.Length();
			// Both axes are scaled by the X axis length and the translation is kept. For example,
			// an X axis of length 2 halves both rotation axes. Lengths of exactly 1 or at most
			// 1.0E-6 leave the matrix as read, which avoids dividing by a near-zero length.
			if (xLen != 1.0 && xLen > 1.0E-6)
			{
				matrix = new Matrix4x4();
				matrix.SetRotations(xRot.ScaleInPlace(1 / xLen), yRot.ScaleInPlace(1 / xLen));
				matrix.SetTranslate(translate);
			}
		}

		/// <summary>
		/// This function reads the intermediate XML file and adds additional data
		/// not found in the xml file to the cad document.  These things are things such
		/// as gdt's, transformation matrices, and custom parameters.
		/// </summary>
		/// <param name="xPathDocument">root element of the document</param>
		/// <param name="cadDocument">CadDocument that will contain the data</param>
		/// <param name="importActionId">ref id of the import action</param>
		/// <param name="proeImportPreferences">The import preferences for this file.</param>
		private IOutputArgs AugmentDocumentWithProEngineerGeneratedXmlFile(
			XPathDocument xPathDocument,
			ICadDocument cadDocument,
			int importActionId,
			ProEngineerAdvancedFileFormatImportPreferences proeImportPreferences)
		{

			// ... Empty Cad models are built to contain instanced geometry in the STP file,
			// so need to "install" the most recently created STP file into each model
			// before applying other attributes to each model

			// Must establish the installation path, so we know whether the Pro/E installation did include
			// datum tags or not (not all Pro/E installations do).
			ReadInstallationSetup(xPathDocument);

			// need installation path for this.
			ProcessFeatureDag(xPathDocument, cadDocument, importActionId, proeImportPreferences);
			// Meshes are installed before any annotation, layer or view processing, which attaches
			// to those models.
			ReplacePartMeshes(cadDocument, xPathDocument);
			// This must precede ProcessSymbolInstances so legacy datum drawings are disabled
			// before symbols are built. Otherwise datum frames would be drawn twice.
			PreProcessSetDatumTags(xPathDocument);// this is a special function that we need to call before ProcessSymbolInstance, because we have to disable datum drawings for legacy Pro/E installations (otherwise, they will be drawn twice, since we're using VALBEZA functions to draw the datum feature control frames instead of desktopspecific ones
		    ProcessQuilts( xPathDocument,  proeImportPreferences);
		    ProcessSupplementalGeometry( xPathDocument,  proeImportPreferences);
			ProcessSymbolInstances( xPathDocument,  proeImportPreferences);
			ProcessSurfaceFinishes( xPathDocument,  proeImportPreferences);
			ProcessNotes(xPathDocument, proeImportPreferences);
			ProcessSetDatumTags(xPathDocument,  proeImportPreferences);
			ProcessDimensions(xPathDocument,  proeImportPreferences);
			ProcessGtols(xPathDocument,  proeImportPreferences);
			ProcessLayers(xPathDocument,  proeImportPreferences);
			ProcessViews( xPathDocument,  cadDocument,  importActionId,  proeImportPreferences);
			ProcessParameters( xPathDocument, proeImportPreferences);
			// This resolves references only after ProcessParameters has attached every parameter,
			// so a referenced name is already present.
			FullyResolveAllParameters(cadDocument, importActionId);

			// This runs after parameters are resolved, so it sees the final attribute values.
			ProcessAssemblyOccurrences( xPathDocument );

			// The family instance name is written back into the preferences and is also copied
			// into command options for the caller.
			proeImportPreferences.FamilyInstanceName = ReadFamilyInstanceName(xPathDocument);
			OptionsToCopyBackToCommandArgs = new CommandOptions();
			OptionsToCopyBackToCommandArgs.Set("Selmevex.Core.CadAdapter.ProEngineerAdvanced.FamilyInstanceName", proeImportPreferences.FamilyInstanceName);
			return new CoreOutputArgs { Success = true };
		}

		private static object GetNamedAttribute(string key, ICadEntity entity)
		{
			return entity.GetImportedAttributeValue(new DynamicAttributeId(DynamicAttributeId.ImportedAttributeIdBase, key, true));
		}

		private void FullyResolveAllParametersInDagEntity(ICadDagBase dagEntity)
		{
			// we're allowed to be modifying the attributes while we iterate across them if
			// we generate the list of keys ahead of time
			foreach (var key in dagEntity.GetImportedAttributeIds().ToList())
			{
				// if it doesn't have one, fail silently
				var stringValue = dagEntity.GetImportedAttributeValue(key) as string;
				// A value such as "&NAME" is replaced by the value of attribute NAME. This is one
				// level only: a target that itself starts with "&" is copied as is. A missing
				// target leaves the original text.
				if (stringValue != null && stringValue.StartsWith("&"))
				{
					// get the value of the attribute of the same name as the string value after the first character
					// (keep in mind there are 2 keys at play here)
					var attribute = GetNamedAttribute(stringValue.TrimStart('&'), dagEntity);
					if (attribute != null)
					{
						// current key has value set to that
						dagEntity.AddImportedAttributeValue(key.Name, attribute.ToString());
					}
				}
			}
		}

		private void FullyResolveAllParameters(ICadDocument cadDocument, int importActionId)
		{
			// Only entities created by this import action are resolved. Earlier imports in the
			// same document are left untouched.
			foreach (var component in cadDocument.GetProduct().Components)
			{
				if (component.ActionId == importActionId)
				{
					FullyResolveAllParametersInDagEntity(component);
				}
			}

			foreach (var instance in cadDocument.GetProduct().Instances)
			{
				if (instance.ActionId == importActionId)
				{
					FullyResolveAllParametersInDagEntity(instance);
				}
			}
		}

		private static string ReadFamilyInstanceName(XPathDocument xPathDocument)
		{
			// Only the first Product element is read. An absent element gives an empty string.
			XPathNodeIterator iter = xPathDocument.CreateNavigator().Select("/PMI/Product");
			while (iter.MoveNext())
			{
				var familyInstanceName = ReadString(iter, "familyInstanceName");
				return familyInstanceName;
			}
			return "";
		}

		// Top level means that some occurrence has a path depth of at most one
		static bool IsTopLevel(ICadDagComponent component)
		{
			// Depth 0 or 1 counts, so a component is top level if any one of its occurrences is at
			// the root or directly under it.
			return component.Occurrences.Any(occ => occ.GetDepth() <= 1);
		}

		/// <summary>
		/// Reads user/parameters data from the intermediate xml file, and attach them to their respective entities
		/// </summary>
		/// <param name="importOptions"> these determine whether default attributes or only 'top level' attributes are taken over, and in what way </param>
		private static void ProcessParameters(XPathDocument xPathDocument, ProEngineerAdvancedFileFormatImportPreferences importOptions)
		{
			// With scope None, neither units nor parameters are applied, including the
			// per-annotation length unit.
			if (importOptions.AttributeImportScope == EScope.None)
				return;
			XPathNodeIterator iter = xPathDocument.CreateNavigator().Select("/PMI/Component");
			while (iter.MoveNext())
			{
				var ownerName = ReadString(iter, "ownerName");
				var ownerType = ReadString(iter, "ownerType");
				var ownerId = ReadInt(iter, "ownerId");
				var models = FindAllComponentsByOwnerNameAndTypeAndId(ownerName, ownerType, ownerId);
				foreach (var model in models)
				{
					// The length unit is applied to every annotation of each matching model,
					// whatever the scope. It is stored as an attribute only when the scope allows.
					var length = ReadString(iter, "lengthUnitName");

					//What we really want to do with Pro/E is not take over "lengths" from participating Cad/Dag
					//entities, because Pro/E does not treat them as gdt attributes; because Pro/E
					//interprets the values for "lengths" all depend on the units defined _in the entity being imported_
					var lengthUnit = GetCanonicalLengthUnit(length);
					var gdts = model.GdtAnnotations;
					foreach (var gdt in gdts)
					{
						gdt.LengthUnit = lengthUnit;
					}

					// Always keep the top-level
					if (importOptions.AttributeImportScope == EScope.All || (importOptions.AttributeImportScope == EScope.TopLevel && IsTopLevel(model)))
					{
						var massUnit = ReadString(iter, "massUnitName");

						//So we still take over massunits with the same derivative sketchiness that we've always had.
						model.AddImportedAttributeValue("massUnit", massUnit);

						model.AddImportedAttributeValue("lengthUnit", length);
					}
				}

				XPathNodeIterator paramIter = iter.Current.Select("Parameters/Parameter");
				while (paramIter.MoveNext())
				{
					object value;
					// Parameters whose value resolves to null are skipped for every model.
					var name = GetParamNameAndValue(paramIter, ownerName, ownerType, ownerId, out value);
					if (value != null)
					{
						foreach (var model in FindAllComponentsByOwnerNameAndTypeAndId(ownerName, ownerType, ownerId))
						{
							if (importOptions.AttributeImportScope == EScope.All || (importOptions.AttributeImportScope == EScope.TopLevel && IsTopLevel(model)))
							{
								model.AddImportedAttributeValue(name, value);
							}
						}
					}
				}
			}
		}

		private static ELengthUnit GetCanonicalLengthUnit(string lengthUnitName)
		{
			switch (lengthUnitName)
			{
				case "cm": return ELengthUnit.Centimeter;
				case "mm": return ELengthUnit.Millimeter;
				case "ft": return ELengthUnit.Foot;
				case "in": return ELengthUnit.Inch;
				case "km": return ELengthUnit.Kilometer;
				case "micron": return ELengthUnit.Micron;
				case "mil": return ELengthUnit.Mil;
				case "m": return ELengthUnit.Meter;
				case "nm": return ELengthUnit.NanoMeter;
				case "mile": return ELengthUnit.Mile;
				// Unrecognized names, including an empty attribute, map to Unknown rather than
				// failing.
				default: return ELengthUnit.Unknown;
			}
		}
		#endregion
	}
}
