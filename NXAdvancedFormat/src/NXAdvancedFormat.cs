/*
 * Imports NX CAD data by combining an NX-generated JT file with Parasolid B-rep data, then turns
 * freshly imported objects into lookup maps keyed by their NX CAD ids. The NX install directory
 * comes from this assembly's config file, or else from the highest-numbered "NX <number>" folder
 * under Program Files\Siemens. The object hosts itself as a single-instance WCF service on a named
 * pipe whose address includes the current process id. The Populate methods only touch instances,
 * annotations and supplemental geometry whose Id is above a caller-supplied watermark, so only
 * objects created by the latest read are handled. Each handled object is stamped with a
 * "__CAD_STABLE_UID" attribute. PopulateMissingPmiIds reads cadIdToInstancesMap, so
 * PopulateCadIdToInstanceMap must run before it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Configuration;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Xml;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.DynamicObjectModel;
using Selmevex.Core.Framework.Factory;
using Selmevex.Core.Framework.Formats;
using Selmevex.Core.Framework.Kernel;
using Selmevex.Core.Framework.Primitives;
using Selmevex.Core.Framework.Utility;
using Color = System.Drawing.Color;
using Selmevex.Core.Component.Cad.Implementation.FormatUtility;
using Microsoft.Extensions.Logging;

namespace Selmevex.Core.Component.Cad.Implementation.Formats
{
	[ServiceBehavior( InstanceContextMode = InstanceContextMode.Single, MaxItemsInObjectGraph = int.MaxValue )]
	public partial class NXAdvancedFormat : CadFileFormat, INXAdvancedFormatService
	{
		/// <summary>
		/// Shared by every instance; set by ReadSettingsFromConfigurationFile from the
		/// "NXBaseDirectory" setting or by autodetection, and stays null if neither yields a value.
		/// </summary>
		private static string nxBaseDirectory;

		/// <summary>
		/// Working folder that DeleteTempFolder removes or moves; a null or empty value means there
		/// is nothing to clean up.
		/// </summary>
		private string tempProcessFolderPath;
		private HashSet<ICadPart> knownCadParts = new HashSet<ICadPart>();

		public string NXVersion { get; set; }
		private ServiceHost host;
		/// <summary>
		/// Keyed by the CAD id read from each new instance's imported attribute; a later instance
		/// with the same id overwrites the earlier entry.
		/// </summary>
		private Dictionary<uint, ICadInstance> cadIdToInstancesMap = new Dictionary<uint, ICadInstance>();
		private Dictionary<uint, string> entityIdToOriginalName;
		private HashSet<uint> nonGeometricCadIds;
		private Dictionary<uint, List<NXAssociatedEntityInfo>> componentIdToAssociationInfos;
		private SortedDictionary<uint, List<NXAssociatedEntityInfo>> sortedPartAssociationMap;
		private Dictionary<NXAssociatedEntityInfo, HashSet<ICadPartOccurrence>> entityInfoToPartOccurrences;
		private Dictionary<uint, Dictionary<string, string>> pmiAttributesMap;
		private Dictionary<uint, Dictionary<string, string>> componentAttributesMap;
		private Dictionary<uint, Collection<DataTable>> componentToPartListsMap;
		private Dictionary<uint, NXCustomNameInfo> cadIdToCustomNameMap;

		/// <summary>
		/// One CAD id can own several annotations, so each key holds a list; both
		/// PopulateCadIdToPmiMap and PopulateMissingPmiIds append to it.
		/// </summary>
		private Dictionary<uint, List<ICadGdtAnnotation>> cadIdToPmiMap = new Dictionary<uint, List<ICadGdtAnnotation>>();

		private Dictionary<uint, List<NXWireFrameGeometryInfo>> componentIdToWireFrameGeometryMap;

		/// <summary>
		/// Two levels: group id, then either a geometry's own CAD id or a primitive-group entity
		/// id, then the supplemental geometry listed under that id.
		/// </summary>
		private Dictionary<uint, Dictionary<uint, List<ICadSupplementalGeometry>>> groupIdToCadIdToSupplGeomMap = new Dictionary<uint, Dictionary<uint, List<ICadSupplementalGeometry>>>();
		/// <summary>
		/// Maps a CAD id or entity id to its group; the first group recorded for an id is kept,
		/// which is how later geometry sharing an id joins an existing group.
		/// </summary>
		private Dictionary<uint, uint> cadIdToGroupIdMap = new Dictionary<uint, uint>();

		private Dictionary<uint, NXCutViewInfo> viewIdToCutViewsMap;
		private Dictionary<uint, NXViewXYClips> viewIdToXYClipsMap;
		private Dictionary<uint, Dictionary<string, HashSet<NXViewHideShowInfo>>> componentToViewsMap = new Dictionary<uint, Dictionary<string, HashSet<NXViewHideShowInfo>>>();
		private Dictionary<uint, List<NXPmiWithMissingIdInfo>> componentIdToMissingPmiIdsMap;
		private Dictionary<uint, Dictionary<string, CompositePMI>> componentIdToAnnotationNameToCompositeMap;
		private Dictionary<uint, Dictionary<string, string>> componentIdToViewNameToGlobalViewNameMap;
		private string assemblyLoadErrorMessage;
		private NXAdvancedImportOptions nxAdvancedImportOptions = new NXAdvancedImportOptions();
		private static string processDebugFileName;
		private Stack<IDisposable> remoteLogScopes = new Stack<IDisposable>();
		private ILogger logger;
		private NXAdvancedFileFormatImportPreferences nxAdvImportPrefs;

		/// <summary>
		/// Each construction rereads the configuration, and because nxBaseDirectory is static, the
		/// most recent read applies to all instances.
		/// </summary>
		public NXAdvancedFormat()
		{
			var jtFormat = CoreToolkitFactory.Instance.GetFormat( EFactoryTypes.JtFileFormat ) as IJtFileFormat;
			
			//Read NX base directory from application config file
			ReadSettingsFromConfigurationFile();
		}

		public override FormatId Id
		{
			get
			{
				return FormatIds.NXAdvancedFileFormat;
			}
		}

		private const string debugFileSignal = @"C:\temp\debug_NXImport.txt";

		/// <summary>
		/// Readiness depends only on the NX read license check; whether nxBaseDirectory was found
		/// is not considered here.
		/// </summary>
		public override bool IsReadyForUse()
		{
			if( !FormatHelpers.IsNXReadLicensed() )
			{
				return false;
			}

			return true;
		}

		/// <summary>
		/// Returns true when the folder already exists or was created; any exception from creation
		/// is swallowed and reported as false.
		/// </summary>
		private static bool CreateTempFolder( string folderPath )
		{
			if( !Directory.Exists( folderPath ) )
			{
				try
				{
					Directory.CreateDirectory( folderPath );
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
		/// In debug-keep mode the process folder is moved to a path where "NXTemp" is replaced by
		/// "NXTempDebugSave" plus a counter; otherwise it is deleted recursively. Any failure is
		/// ignored.
		/// </summary>
		private void DeleteTempFolder()
		{
			try
			{
				if( tempProcessFolderPath != null && tempProcessFolderPath.Length > 0 )
				{
					if( Directory.Exists( tempProcessFolderPath ) )
					{
						if( debugKeepTempDirectories )
						{
							// The root and the moved folder use the same counter value, because
							// the increment happens only at the second use. For example, with a
							// counter of 3 both paths get "NXTempDebugSave3" and the counter
							// becomes 4. Replace changes every occurrence of "NXTemp" in the path.
							string saveTempRoot = tempFolderPath.Replace( "NXTemp", "NXTempDebugSave" + numReplacements.ToString( CultureInfo.InvariantCulture ) );
							if( !Directory.Exists( saveTempRoot ) )
							{
								Directory.CreateDirectory( saveTempRoot );
							}
							string saveFolder = tempProcessFolderPath.Replace( "NXTemp", "NXTempDebugSave" + (numReplacements++).ToString( CultureInfo.InvariantCulture ) );
							Directory.Move( tempProcessFolderPath, saveFolder );
						}
						else
						{
							Directory.Delete( tempProcessFolderPath, true );
						}
					}
				}
			}
			catch
			{
				// Could not delete temp folder, proceed without
			}
		}

		/// <summary>
		/// Opens the configuration of NXAdvancedFormat.dll in the format path and scans the client
		/// settings sections of every declared section group; if "NXBaseDirectory" appears more
		/// than once, the last one read wins. Directory.Exists returns false for null, so a missing
		/// setting also triggers the fallback search.
		/// </summary>
		private static void ReadSettingsFromConfigurationFile()
		{
			string fmtPath = CoreFileUtility.GetFormatPath();
			Configuration configFile = ConfigurationManager.OpenExeConfiguration( fmtPath + Path.DirectorySeparatorChar + "NXAdvancedFormat.dll" );
			foreach( ConfigurationSectionGroup configSectionGroup in configFile.SectionGroups.Keys.Cast<string>().Select( key => configFile.SectionGroups[ key ] ) )
			{
				if( configSectionGroup.IsDeclared )
				{
					foreach( ConfigurationSection configSection in configSectionGroup.Sections )
					{
						ClientSettingsSection clientSection = configSection as ClientSettingsSection;
						if( clientSection != null )
						{
							//Read the settings
							foreach( SettingElement element in clientSection.Settings )
							{
								SettingValueElement settingValueElement = element.Value;
								string value = settingValueElement.ValueXml.InnerText;
								if( element.Name == "NXBaseDirectory" )
								{
									nxBaseDirectory = value;
								}
							}
						}
					}
				}
			}

			if( !Directory.Exists( nxBaseDirectory ) )
			{
				//	fall back to the newest installed version.

				//	e.g. C:/Program Files/Siemens/NX 1911

				try
				{
					var nxDir = new Selmevex.Core.Framework.Utility.FileSearcher().GetDirectories( Path.Combine( Environment.GetFolderPath( Environment.SpecialFolder.ProgramFiles ), "Siemens" ), "NX *", false, false );
					// Keeps only names made of exactly two space-separated tokens whose second
					// token parses as a decimal, then sorts by that number in descending order.
					// The comparison is numeric, so "12" ranks above "9.5" even though text order
					// would put it lower.
					var orderedNxSubDir = nxDir
						.Select( d => new { d, tokens = d.Name.Split( new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries ) } )
						.Where( a => a.tokens.Length == 2 )
						.Select( a => new { a, ver = TryGetNumber( a.tokens[1] ) } )
						.Where( a => a.ver.HasValue )
						.OrderByDescending( a => a.ver )
						.Select( a => a.a.d ).ToList();

					var firstOrDefault = orderedNxSubDir.FirstOrDefault();
					if( firstOrDefault != null )
					{
						nxBaseDirectory = firstOrDefault.FullName;
					}
				}
				catch( Exception ex )
				{
					// A failed search is only written to the console; nxBaseDirectory keeps
					// whatever value it already had.
					Console.WriteLine( "Unable to autodetect nxBaseDirectory:  " + ex.Message );
				}
			}
		}

		/// <summary>
		/// decimal.TryParse without a format provider uses the current culture, so the accepted
		/// decimal separator depends on the machine's settings.
		/// </summary>
		private static decimal? TryGetNumber( string token )
		{
			if( decimal.TryParse( token, out decimal ver ) )
			{
				return ver;
			}

			return null;
		}

		/// <summary>
		/// Replaces the JT importer's whole suppressed-attribute list with these six names; the ref
		/// parameter itself is never reassigned.
		/// </summary>
		private static void AssignSuppressedAttributesForJtImport( ref IJtFileFormat jtFileFormat )
		{
            // assign some default attribute suppressions:
            List<string> list = new List<string>( new string[] {
				            "Angular",
				            "Chordal",
				            "JT_PROP_MEASUREMENT_UNITS",
				            "PMI_TYPE_TABLE",
				            "SegLength",
				            "SUBNODE"
			            } );
			jtFileFormat.GetJtImportOptions().SuppressedAttributeNamesList = list;
		}

		/// <summary>
		/// Configures the shared JT format's import options from the NX preferences, clears its
		/// named options, applies the attribute suppressions and then reads the file into
		/// cadDocument. If no JT format is available, it returns Success = false with an error
		/// message.
		/// </summary>
		private static IOutputArgs ReadNXGeneratedJTFile(string jtFileName, ICadDocument cadDocument, int importActionId, NXAdvancedFileFormatImportPreferences importPreferences, ProgressTracker progressTracker)
		{
			IOutputArgs outputArgs = new CoreOutputArgs { Success = false };

			var jtFileFormat = CoreToolkitFactory.Instance.GetFormat( EFactoryTypes.JtFileFormat ) as IJtFileFormat;
			if( jtFileFormat != null )
			{
				JtImportOptions jtImportOptions = jtFileFormat.GetJtImportOptions();
				jtImportOptions.ClientFormatType = EClientFormatType.NX;
				jtImportOptions.ImportPmiScope = importPreferences.PmiImportScope;
				jtImportOptions.ImportSupplementalGeometryScope = importPreferences.SupplementalGeometryImportScope;
				jtImportOptions.ImportAttributesScope = importPreferences.AttributeImportScope;
				jtImportOptions.IsPidReliable = true;
				jtImportOptions.NXAdvancedMergeBodies = importPreferences.MergeBodies;	// Needed to match geometry to MBR.
                var meshArrayChoice = importPreferences.HeavyWeightMeshSections; // Set to heavyweight mesh arrays if true!
                // Heavyweight mesh sections are obtained by having the JT reader expand instances
                // as copies.
                jtImportOptions.NxAdvancedExpandInstancesAsCopies = meshArrayChoice ? true : false;
				jtImportOptions.FilterShownInViews = importPreferences.ImportFilterShownInViews;
				// An empty ListDictionary resets any named options left over from an earlier read
				// before this one starts.
				jtFileFormat.SetNamedOptions(new ListDictionary());

				AssignSuppressedAttributesForJtImport(ref jtFileFormat);

				outputArgs = jtFileFormat.ReadDocument(jtFileName, ref cadDocument, importActionId, progressTracker);
			}
			else
			{
				outputArgs.ErrorMessage = @"Could not get temp file format.";
			}

			return outputArgs;
		}

		/// <summary>
		/// Loads a Parasolid file and builds one CAD part per kernel part, keyed by the integer
		/// read from the part's "UG2/LINK_INFORMATION" attribute. Parts that fail to build are
		/// removed from the product again. Each kernel part is deleted once handled, and the root
		/// assembly is deleted in the finally block. Any exception, including Dictionary.Add
		/// throwing on a repeated link value, ends the loop with a logged warning, and the parts
		/// mapped so far are still returned.
		/// </summary>
		private IEnumerable<KeyValuePair<int, ICadPart>> ReadParasolidFileAndGenerateBrepData(ICadDocument cadDocument, string psFilePath)
		{
			IKernelAssembly rootAssembly = null;
			ICadKernel cadKernel = Toolkits.Kernel.GetSingletonCadKernelCreateIfNeeded();
			Dictionary<int, ICadPart> partLinkInfoToCadPartMap = new Dictionary<int, ICadPart>();
			try
			{
				// Disjoint bodies stay separate and wireframes are skipped, so each kernel part
				// maps to one CAD part carrying only solid or sheet geometry.
				var psImportOptions = new ImportOptions
				{
					CombineDisjointBodies = false,
					IgnoreWireframes = true,
					ImportAttributesScope = EScope.Selected,
					ImportSupplementalGeometryScope = EScope.Selected
				};
				var partIdList = ReadParasolidFile(psFilePath, cadKernel, out rootAssembly, psImportOptions);
				if( partIdList != null )
				{
					foreach( int psPartId in partIdList )
					{
						IKernelPart pkPart = cadKernel.GetFactory().CreateKernelPart( cadKernel, new KernelId( psPartId ) );
						int partLinkInfo = pkPart.GetIdAttributeFromPsTag( pkPart.BrepId, "UG2/LINK_INFORMATION" );

						var cadPart = cadDocument.GetProduct().CreateCadPart();
						if( BuildCadPart( cadKernel, pkPart, cadPart, psImportOptions ) )
						{
							partLinkInfoToCadPartMap.Add( partLinkInfo, cadPart );
						}
						else
						{
							cadDocument.GetProduct().RemovePart( cadPart );
						}

						cadKernel.DeleteEntity( psPartId );
					}
				}
			}
			catch( Exception exception )
			{
				logger.Log( LogLevel.Warning , "An exception occurred while reading Parasolid data." );
			}
			finally
			{
				if( rootAssembly != null )
				{
					cadKernel.DeleteRootAssembly( rootAssembly );
				}
			}
			
			return partLinkInfoToCadPartMap;
		}

		/// <summary>
		/// Returns null when the load fails or yields no root assembly. Otherwise it collects the
		/// part ids first, then deletes every assembly instance and assembly entity so that only
		/// the parts remain in the kernel session.
		/// </summary>
		private static ArrayList ReadParasolidFile(string psFilePath, ICadKernel kernel, out IKernelAssembly rootAssembly, ImportOptions psImportOptions)
		{
			var result = kernel.LoadFile(psFilePath, EInteropFormats.Parasolid, psImportOptions, out rootAssembly );
			if (rootAssembly == null || !result.Success)
			{
				return null;
			}
			var partIds = rootAssembly.GetAllPartIds();
			foreach( int instanceId in rootAssembly.GetAllAssemblyInstanceIds() )
			{
				kernel.DeleteEntity( instanceId );
			}
			foreach( int assemblyId in rootAssembly.GetAllAssemblyIds() )
			{
				kernel.DeleteEntity( assemblyId );
			}

			return partIds;
		}

		/// <summary>
		/// On a failed geometry transfer the part is quarantined and false is returned, which tells
		/// the caller to remove it from the product.
		/// </summary>
		private static bool BuildCadPart(ICadKernel kernel, IKernelPart pkPart, ICadPart cadPart, ImportOptions psImportOptions)
		{
			try
			{
				PsUtility.TransferPartGeometry( pkPart, cadPart, psImportOptions, true );
				return true;
			}
			catch( Exception exception )
			{
				PsUtility.TidySessionAndQuarantinePart( cadPart, exception, kernel );
				return false;
			}
		}
		
		/// <summary>
		/// Hosts this object (single instance per ServiceBehavior) at a net.pipe address that
		/// includes the current process id, so separate processes get separate addresses. Message
		/// size, buffer and reader quotas are set to their maximums, with a ten-minute receive
		/// timeout. Any failure aborts the host and returns false.
		/// </summary>
		private bool StartRemoteTranslationService()
		{			
			try
			{
				Uri baseAddress = new Uri( "net.pipe://localhost/NXAdvanced/" + Process.GetCurrentProcess().Id.ToString( CultureInfo.InvariantCulture ) + "/" );
				host = new ServiceHost( this, baseAddress );
				NetNamedPipeBinding namedPipeBinding = new NetNamedPipeBinding{ MaxReceivedMessageSize = int.MaxValue, ReaderQuotas = XmlDictionaryReaderQuotas.Max, ReceiveTimeout = TimeSpan.FromMinutes( 10 ), MaxBufferSize = int.MaxValue};
				host.AddServiceEndpoint(typeof(INXAdvancedFormatService), namedPipeBinding, @"CoreNXOpenTranslatorService");
				host.Open();
			}
			catch( Exception )
			{
				host.Abort();
				return false;
			}
			return true;
		}

		/// <summary>
		/// Handles only instances whose Id is above highestInstanceId. It strips the Selmevex id
		/// attribute from each instance and from its referenced assembly or part, then reads and
		/// removes the CAD id attribute. The (uint) cast requires that attribute to hold a boxed
		/// uint.
		/// </summary>
		private void PopulateCadIdToInstanceMap(ICadDocument cadDocument, DynamicAttributeId cadIdAttributeId, DynamicAttributeId selmevexIdAttributeId, int highestInstanceId)
		{
			foreach( var cadInstance in cadDocument.GetProduct().Instances.Where( inst => inst.Id > highestInstanceId ) )
			{
				cadInstance.RemoveImportedAttribute( selmevexIdAttributeId );
				object val = cadInstance.GetImportedAttributeValue( cadIdAttributeId );
				cadInstance.RemoveImportedAttribute( cadIdAttributeId );

				if( cadInstance.ReferencedAssembly != null )
				{
					cadInstance.ReferencedAssembly.RemoveImportedAttribute( selmevexIdAttributeId );
				}
				if( cadInstance.ReferencedPart != null )
				{
					cadInstance.ReferencedPart.RemoveImportedAttribute( selmevexIdAttributeId );
				}

				if( val != null )
				{
					cadIdToInstancesMap[ (uint)val ] = cadInstance;
				}
			}
		}

		/// <summary>
		/// Returns 0 for "no id". Inside "(...)" forms, the digits between the last comma and
		/// "(pid)" are used; for example "x,42(pid)" gives commaIndex 1 and pidIndex 4, so
		/// Substring(2, 2) is "42". A string with "(" but no "(pid)" gives 0. A string without "("
		/// is parsed whole, and any parse failure, including a negative or overflowing value, gives
		/// 0.
		/// </summary>
		private static uint GetCadIdFromSourceCadId(string sourceCadId)
		{
			if( string.IsNullOrEmpty( sourceCadId ) )
			{
				return 0;
			}

			string dashTagID;
			if( sourceCadId.Contains( "(" ) )
			{
				int commaIndex = sourceCadId.LastIndexOf( ',' );
				int pidIndex = sourceCadId.IndexOf( "(pid)", StringComparison.InvariantCulture );
				if( pidIndex < 0 )
				{
					return 0;
				}

				dashTagID = sourceCadId.Substring( commaIndex + 1, pidIndex - commaIndex - 1 );
			}
			else
			{
				dashTagID = sourceCadId;
			}

			uint cadId = 0;
			try
			{
				cadId = uint.Parse( dashTagID );
			}
			catch //Invalid dash tag id
			{
				cadId = 0;
			}
			return cadId;
		}

		/// <summary>
		/// Prefers the CAD id attribute. Without it, unnamed annotations are skipped, and named
		/// ones fall back to their source CAD id, with 0 meaning skip. Each kept annotation is
		/// appended under its id and stamped with that id as "__CAD_STABLE_UID".
		/// </summary>
		private void PopulateCadIdToPmiMap(ICadDocument cadDocument, DynamicAttributeId cadIdAttributeId, int highestGdtId)
		{
			foreach( var cadGdtAnnotation in cadDocument.GetProduct().GdtAnnotations.Where( s => s.Id > highestGdtId ) )
			{
				object val = cadGdtAnnotation.GetImportedAttributeValue( cadIdAttributeId );
				cadGdtAnnotation.RemoveImportedAttribute( cadIdAttributeId );
				if( val == null )
				{
					if( string.IsNullOrEmpty( cadGdtAnnotation.Name ) )
					{
						continue;
					}
					uint cadId = GetCadIdFromSourceCadId( cadGdtAnnotation.SourceCadId );
					val = cadId;
					if( cadId == 0 )
					{
						continue;
					}
				}

				uint cadGdtAnnotationCadId = (uint)val;
				if( !cadIdToPmiMap.TryGetValue( cadGdtAnnotationCadId, out List<ICadGdtAnnotation> cadGdtAnnotations ) )
				{
					cadGdtAnnotations = new List<ICadGdtAnnotation>();
					cadIdToPmiMap.Add( cadGdtAnnotationCadId, cadGdtAnnotations );
				}
				cadGdtAnnotations.Add( cadGdtAnnotation );

				cadGdtAnnotation.AddImportedAttributeValue( "__CAD_STABLE_UID", cadGdtAnnotationCadId );
			}
		}

		/// <summary>
		/// For components recorded as having PMI without ids, an annotation on the owning assembly
		/// or associated part is given the recorded pmiId when its Name equals the index in
		/// parentheses; for example pmiIndex 3 matches the name "(3)". Components absent from
		/// cadIdToInstancesMap are skipped, so that map must already be filled.
		/// </summary>
		private void PopulateMissingPmiIds(ICadDocument cadDocument, int highestPartId )
		{
			if( componentIdToMissingPmiIdsMap == null )
			{
				return;
			}

			foreach( var kvp in componentIdToMissingPmiIdsMap )
			{
				if( cadIdToInstancesMap.TryGetValue( kvp.Key, out var cadInstance ) )
				{
					// An instance without an assembly is looked up by its associated part; a
					// null lookup result skips the component.
					var owningComponent = (ICadDagComponent)cadInstance.ReferencedAssembly ?? GetAssociatedCadPart( cadDocument, highestPartId, kvp.Key );
					if( owningComponent == null )
					{
						continue;
					}
					foreach( var pmiWithMissingIdInfo in kvp.Value )
					{
						string stringToMatch = "(" + pmiWithMissingIdInfo.pmiIndex + ")";
						foreach( var cadGdtAnnotation in owningComponent.GdtAnnotations.Where( anno => anno.Name == stringToMatch ) )
						{
							uint cadId = pmiWithMissingIdInfo.pmiId;
							if( !cadIdToPmiMap.TryGetValue( cadId, out List<ICadGdtAnnotation> cadGdtAnnotations ) )
							{
								cadGdtAnnotations = new List<ICadGdtAnnotation> { cadGdtAnnotation };
								cadIdToPmiMap.Add( cadId, cadGdtAnnotations );
							}
							else
							{
								cadGdtAnnotations.Add( cadGdtAnnotation );
							}

							cadGdtAnnotation.AddImportedAttributeValue( "__CAD_STABLE_UID", cadId );
						}
					}
				}
			}
		}

		/// <summary>
		/// Only geometry above highestSupplGeometryId is handled. A plane with neither an attribute
		/// nor a usable source id is kept under CAD id 0.
		/// </summary>
		private void PopulateCadIdToSupplGeomMap(ICadDocument cadDocument, DynamicAttributeId cadIdAttributeId, int highestSupplGeometryId)
		{
			foreach( var cadSupplementalGeometry in cadDocument.GetProduct().SupplementalGeometry.Where( s => s.Id > highestSupplGeometryId ) )
			{
				object val = cadSupplementalGeometry.GetImportedAttributeValue( cadIdAttributeId );
				cadSupplementalGeometry.RemoveImportedAttribute( cadIdAttributeId );
				uint supplGeomCadId = 0;
				// Geometry with no CAD id attribute falls back to its source id. When that gives no
				// id (0), it is skipped, unless it is a plane.
				if (val == null)
				{
					if ( !string.IsNullOrEmpty( cadSupplementalGeometry.SourceCadId ) )
					{
						supplGeomCadId = GetCadIdFromSourceCadId( cadSupplementalGeometry.SourceCadId );

					}
					if( supplGeomCadId == 0 && cadSupplementalGeometry.SupplementalGeometryType != SupplementalGeometryType.NX_PLANE )
					{	// Center mark named Center_Marks on NX_PLANE types shouldn't be screened out.  The rest that have no Cad ID are.
						continue;
					}
				}
				else
				{
					supplGeomCadId = (uint)val;
				}

				// A new id becomes its own group. An id already recorded, for example as a
				// primitive-group entity of earlier geometry, joins that existing group instead.
				if( !cadIdToGroupIdMap.TryGetValue( supplGeomCadId, out uint groupId ) )
				{
					groupId = supplGeomCadId;
					cadIdToGroupIdMap.Add( supplGeomCadId, groupId );
				}

				cadSupplementalGeometry.AddImportedAttributeValue( "__CAD_STABLE_UID", groupId );
				AddSupplementalGeometryToCache( groupId, supplGeomCadId, cadSupplementalGeometry );
			}
		}

		/// <summary>
		/// Files the geometry under its group and CAD id. Each primitive-group entity id of its
		/// visual representation is then mapped to the same group, if not already mapped, and also
		/// lists this geometry. Finally the geometry's own id is recorded for the group if it is
		/// still missing.
		/// </summary>
		private void AddSupplementalGeometryToCache( uint groupId, uint supplGeomCadId, ICadSupplementalGeometry supplementalGeometry )
		{
			if( !groupIdToCadIdToSupplGeomMap.TryGetValue( groupId, out var map ) )
			{
				var list = new List<ICadSupplementalGeometry>() { supplementalGeometry };
				map = new Dictionary<uint, List<ICadSupplementalGeometry>>() { { supplGeomCadId, list } };
				groupIdToCadIdToSupplGeomMap.Add( groupId, map );
			}
			else if( !map.TryGetValue( supplGeomCadId, out var currentList ) )
			{
				map.Add( supplGeomCadId, new List<ICadSupplementalGeometry>() { supplementalGeometry } );
			}
			else
			{
				currentList.Add( supplementalGeometry );
			}

			if( supplementalGeometry.VisualRepresentation != null )
			{
				foreach( var primGroup in supplementalGeometry.VisualRepresentation.PrimitiveGroups )
				{
					uint entityId = primGroup.EntityId;
					if( !cadIdToGroupIdMap.ContainsKey(entityId ))
					{
						cadIdToGroupIdMap.Add( entityId, groupId );
					}

					if( !groupIdToCadIdToSupplGeomMap.TryGetValue( groupId, out var cadIdToSupplGeomMap ) )
					{
						cadIdToSupplGeomMap = new Dictionary<uint, List<ICadSupplementalGeometry>>();
						groupIdToCadIdToSupplGeomMap.Add( groupId, cadIdToSupplGeomMap );
					}
					if( !cadIdToSupplGeomMap.TryGetValue( entityId, out var supplGeomList ) )
					{
						supplGeomList = new List<ICadSupplementalGeometry>();
						cadIdToSupplGeomMap.Add( entityId, supplGeomList );
					}
					// Stops the same geometry being listed twice when several primitive groups
					// share an entity id, or when an entity id equals supplGeomCadId, which the
					// first step already filled.
					if( !supplGeomList.Contains( supplementalGeometry ) )
					{
						supplGeomList.Add( supplementalGeometry );
					}
				}
			}

			if( !cadIdToGroupIdMap.ContainsKey(supplGeomCadId ))
			{
				cadIdToGroupIdMap.Add( supplGeomCadId, groupId );
			}
		}
	}
}
