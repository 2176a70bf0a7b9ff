/*
 * Sets up the importer's shared static state, along with helpers that read or end external
 * processes, map toolkit status codes to names, define user import preferences and give the
 * format's identity. A file is accepted only by content: OnCanHandleImportFile calls IsProE, which
 * checks the first text line. CreateImportPreferences builds a preferences object whose
 * constructor applies the saved ShowAdvancedOptions value to the advanced property list.
 * SetNamedOptions runs the base handling first and then copies two mesh values into the import
 * options. The collections declared here are static, so every instance and every import in the
 * process reads and writes the same ones.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Configuration;
using Selmevex.Core.Component.Render.TextRendererManaged;
using Selmevex.Core.Framework;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Formats;
using Selmevex.Core.Framework.Kernel;
using Selmevex.Core.Framework.Preferences;
using Selmevex.Core.Framework.Primitives;
using Selmevex.Core.Framework.Utility;
using Selmevex.Core.Framework.Utility.Math;
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Management;
using System.Reflection;
using System.ComponentModel;
using System.IO;

#pragma warning disable 618, 1591, 0618, 0219

namespace Selmevex.Core.Component.Cad.Implementation.Formats
{
    public partial class ProEngineerAdvancedFileFormat : CadFileFormat
    {
        /// <summary>
        /// Built by plain concatenation, so the temp directory path must already end with a
        /// separator; otherwise "ProETemp\" is joined onto its last folder name. The trailing
        /// backslash lets later names be appended the same way.
        /// </summary>
        private static readonly string TempFolderPath = ApplicationInfo.GetSelmevexCoreTempDirectoryPath() + @"ProETemp\";
        private static readonly string ToolkitExeLocation = CoreFileUtility.GetFormatPath();
        /// <summary>
        /// Each collection from here on is static readonly. The reference never changes, but the
        /// contents are shared by every instance and every import, so whatever one import adds
        /// stays visible to the next unless something clears it.
        /// </summary>
        private static readonly Dictionary<ICadGdtAnnotation, List<int>> Annotation2Gtols = new Dictionary<ICadGdtAnnotation, List<int>>();
        private static readonly Dictionary<string, List<string>> PartName2PathsDictionary = new Dictionary<string, List<string>>();
        private static readonly Dictionary<string, List<string>> AssyName2PathsDictionary = new Dictionary<string, List<string>>();
        private static readonly List<string> CombinedStateViewNameList = new List<string>();
        private static readonly Dictionary<int, BBox> ComponentId2GeometryBboxDictionary = new Dictionary<int, BBox>();
        private static readonly Dictionary<int, BBox> ComponentId2GeomPlusGdtBboxDictionary = new Dictionary<int, BBox>();
        private static readonly Dictionary<string, string> ExplodeNameDictionary = new Dictionary<string, string>();
        private static readonly List<ExplodeLineInfo> ExplodeLines = new List<ExplodeLineInfo>();
        private static readonly List<ICadSupplementalGeometry> CandidateCosmeticTextLines = new List<ICadSupplementalGeometry>();
        private static readonly Dictionary<string, List<ValbezaComponentInfo>> OwnerNameToComponentsMap =
            new Dictionary<string, List<ValbezaComponentInfo>>();
        private static readonly List<CreatedComponent> AllCreatedComponents = new List<CreatedComponent>();
        private static readonly Dictionary<ICadGdtAnnotation, List<INamedView>> Annotation2ViewsMap = new Dictionary<ICadGdtAnnotation, List<INamedView>>();

        private static readonly Dictionary<string, List<ICadInstance>> ValbezaFeatureIdPath2ToInstancesMap = new Dictionary<string, List<ICadInstance>>();

        private static readonly List<ICadInstance> BulkItems = new List<ICadInstance>();
        /// <summary>
        /// Two-level map: the outer key is a component id and the inner key a curve id. A lookup
        /// needs the outer entry to exist before the inner map can be read.
        /// </summary>
        private static readonly Dictionary<int, Dictionary<int, ICadSupplementalGeometry>> ComponentId2CurveId2SuppGeomCurveMap = new Dictionary<int, Dictionary<int, ICadSupplementalGeometry>>();        
        private static readonly Dictionary<int, List<ICadSupplementalGeometry>> ValbezaFeatureId2SuppGeomMap = new Dictionary<int, List<ICadSupplementalGeometry>>();

        /// <summary>
        /// Same two-level shape as the curve map, with a quilt id as the inner key.
        /// </summary>
        private static readonly Dictionary<int, Dictionary<int, ICadSupplementalGeometry>> ComponentId2QuiltId2SuppGeomMap = new Dictionary<int, Dictionary<int, ICadSupplementalGeometry>>();
        private static readonly Dictionary<int, ICadSupplementalGeometry> QuiltFacePid2SuppGeomMap = new Dictionary<int, ICadSupplementalGeometry>();
        private static readonly Dictionary<ICadSupplementalGeometry, bool> SupplementalGeometryIsHidden = new Dictionary<ICadSupplementalGeometry, bool>();
        private static readonly List<BlankLayer> BlankNamedLayers = new List<BlankLayer>();
        /// <summary>
        /// Tables keyed first by named view. The annotation table's inner key is an int, while the
        /// supplemental geometry table's inner key is the geometry object itself.
        /// </summary>
        private static readonly Dictionary<INamedView, Dictionary<int, bool>> AnnotationElemIsSuppressedInView = new Dictionary<INamedView, Dictionary<int, bool>>();
        private static readonly Dictionary<INamedView, Dictionary<ICadSupplementalGeometry, bool>> SupplementalGeometryIsSuppressedInView = new Dictionary<INamedView, Dictionary<ICadSupplementalGeometry, bool>>();
        private static readonly Dictionary<ICadInstance, int> Instance2FeatureIdMap = new Dictionary<ICadInstance, int>();
        private static readonly List<int> PartBodyFacePidOffsets = new List<int>();
        private static readonly List<int> CurvesEmbeddedInEnvelope = new List<int>();
        /// <summary>
        /// Values pair an int id with a GD&amp;T type through ValbezaReferenceId rather than
        /// storing the id alone.
        /// </summary>
        private static readonly Dictionary<ICadGdtAnnotation, ValbezaReferenceId> WhereIsMyVisualRep = new Dictionary<ICadGdtAnnotation, ValbezaReferenceId>();
        /// <summary>
        /// Immutable pair of a reference id and its GD&amp;T type. Both are set only in the
        /// constructor and exposed through getters only, so a stored pair cannot change afterwards.
        /// </summary>
        private class ValbezaReferenceId
        {
            public ValbezaReferenceId(int id, ProGdtType gdtType)
            {
                RefId = id;
                RefGdtType = gdtType;
            }

            public int RefId { get; }
            public ProGdtType RefGdtType { get; }
        }

        /// <summary>
        /// Mutable group of supplemental geometry lines with two end coordinates and a consumed
        /// flag. The fields are public and unchecked: lines starts as null until assigned, and
        /// consumed starts false.
        /// </summary>
        private class CandidateLineGroup
        {
            public List<ICadSupplementalGeometry> lines;
            public ImmutablePrimitiveCoord end1;
            public ImmutablePrimitiveCoord end2;
            public bool consumed;
        }

        /// <summary>
        /// Pairs a component path with a transform matrix. As a struct it is copied on every
        /// assignment, and default(CompTransform) has a null path.
        /// </summary>
        private struct CompTransform
        {
            public CompTransform(string path, Matrix4x4 matrix)
            {
                Compath = path;
                Transform = matrix;
            }

            public string Compath { get; }
            public Matrix4x4 Transform { get; }
        }

        /// <summary>
        /// Because it is static, one renderer instance is shared by the whole class.
        /// </summary>
        private static readonly TextRendererManaged TextRenderer = new TextRendererManaged();
        /// <summary>
        /// These two fields are static but not readonly. A change made at runtime therefore applies
        /// to every instance.
        /// </summary>
        private static int maxStartupRetries = 2;
        private static int retryDelaySeconds = 10;

        private static string GetLogFileName(string basePath, string cadFilePath)
        {
            // Only the last extension is removed. For example, "C:\models\gear.prt.3" becomes
            // "gear.prt_Selmevex.log" inside basePath.
            return Path.Combine(basePath, Path.GetFileNameWithoutExtension(cadFilePath) + "_Selmevex.log");
        }

        /// <summary>
        /// Writes the id of every process named "xtop" on the machine to the console without
        /// touching those processes. It then passes the translator's id to ProcessUtility to end
        /// that process's children. The cast to uint makes a negative id wrap; for example, -1
        /// becomes 4294967295.
        /// </summary>
        static void KillXTopProcess(int translatorProcessId)
        {
            foreach (var process in Process.GetProcessesByName("xtop"))
            {
                Console.WriteLine($"Found lingering xtop process: {process.Id}");
            }
            ProcessUtility.KillChildProcessesIfRunning((uint)translatorProcessId);
        }

        /// <summary>
        /// Only inspects a process and starts or ends nothing. It returns true when the process's
        /// command line can be read and contains "-g:no_graphics". A null or empty command line, or
        /// any exception, gives false.
        /// </summary>
        private static bool KillProEProcessesIfRunning(int xTopProcessId)
        {
            try
            {
                var commandLine = GetCommandLine(xTopProcessId);
                // The pattern holds no regex metacharacters, so this works as a plain substring
                // test on the command line.
                if (!string.IsNullOrEmpty(commandLine) && Regex.IsMatch(commandLine, "-g:no_graphics"))
                {
                    return true; // parametric is running.
                }
            }
            catch
            {
            }
            return false;
        }

        /// <summary>
        /// Queries WMI's Win32_Process class for the CommandLine of one process id. If no process
        /// matches, the empty string set at the start is returned. If several objects came back,
        /// the last one would win. Any exception is swallowed, and the value read so far is
        /// returned.
        /// </summary>
        private static string GetCommandLine(int processId)
        {
            var result = string.Empty;
            try
            {
                var query = $"select CommandLine from Win32_Process where ProcessId ='{processId}'";
                var scope = new ManagementScope(@"root\cimv2")
                {
                    Options =
                    {
                        Impersonation = ImpersonationLevel.Impersonate
                    }
                };
                scope.Connect();
                using (var managementObjectSearcher = new ManagementObjectSearcher(query))
                {
                    foreach (ManagementObject managementObject in managementObjectSearcher.Get())
                    {
                        // The cast lets a null property value through, so the result can be null
                        // rather than empty. The caller guards against this with
                        // string.IsNullOrEmpty.
                        result = (string)managementObject["CommandLine"];
                        // Each returned object is disposed as soon as its value has been read.
                        managementObject.Dispose();
                    }
                }
            }
            catch (Exception)
            {
            }
            return result;
        }

        /// <summary>
        /// Maps a toolkit integer status to its symbolic name for messages; for example, -40 yields
        /// "PRO_TK_NO_LICENSE". Only 0 through -65 and -88 through -99 are listed. Any other code,
        /// such as -70 or any positive value, returns an empty string, so callers cannot count on
        /// getting a name.
        /// </summary>
        private static string GetProError(int value)
        {
            switch (value)
            {
                case 0:
                    return "PRO_TK_NO_ERROR";
                case -1:
                    return "PRO_TK_GENERAL_ERROR";
                case -2:
                    return "PRO_TK_BAD_INPUTS";
                case -3:
                    return "PRO_TK_USER_ABORT";
                case -4:
                    return "PRO_TK_E_NOT_FOUND";
                case -5:
                    return "PRO_TK_E_FOUND";
                case -6:
                    return "PRO_TK_LINE_TOO_LONG";
                case -7:
                    return "PRO_TK_CONTINUE";
                case -8:
                    return "PRO_TK_BAD_CONTEXT";
                case -9:
                    return "PRO_TK_NOT_IMPLEMENTED";
                case -10:
                    return "PRO_TK_OUT_OF_MEMORY";
                case -11:
                    return "PRO_TK_COMM_ERROR";
                case -12:
                    return "PRO_TK_NO_CHANGE";
                case -13:
                    return "PRO_TK_SUPP_PARENTS";
                case -14:
                    return "PRO_TK_PICK_ABOVE";
                case -15:
                    return "PRO_TK_INVALID_DIR";
                case -16:
                    return "PRO_TK_INVALID_FILE";
                case -17:
                    return "PRO_TK_CANT_WRITE";
                case -18:
                    return "PRO_TK_INVALID_TYPE";
                case -19:
                    return "PRO_TK_INVALID_PTR";
                case -20:
                    return "PRO_TK_UNAV_SEC";
                case -21:
                    return "PRO_TK_INVALID_MATRIX";
                case -22:
                    return "PRO_TK_INVALID_NAME";
                case -23:
                    return "PRO_TK_NOT_EXIST";
                case -24:
                    return "PRO_TK_CANT_OPEN";
                case -25:
                    return "PRO_TK_ABORT";
                case -26:
                    return "PRO_TK_NOT_VALID";
                case -27:
                    return "PRO_TK_INVALID_ITEM";
                case -28:
                    return "PRO_TK_MSG_NOT_FOUND";
                case -29:
                    return "PRO_TK_MSG_NO_TRANS";
                case -30:
                    return "PRO_TK_MSG_FMT_ERROR";
                case -31:
                    return "PRO_TK_MSG_USER_QUIT";
                case -32:
                    return "PRO_TK_MSG_TOO_LONG";
                case -33:
                    return "PRO_TK_CANT_ACCESS";
                case -34:
                    return "PRO_TK_OBSOLETE_FUNC";
                case -35:
                    return "PRO_TK_NO_COORD_SYSTEM";
                case -36:
                    return "PRO_TK_E_AMBIGUOUS";
                case -37:
                    return "PRO_TK_E_DEADLOCK";
                case -38:
                    return "PRO_TK_E_BUSY";
                case -39:
                    return "PRO_TK_E_IN_USE";
                case -40:
                    return "PRO_TK_NO_LICENSE";
                case -41:
                    return "PRO_TK_BSPL_UNSUITABLE_DEGREE";
                case -42:
                    return "PRO_TK_BSPL_NON_STD_END_KNOTS";
                case -43:
                    return "PRO_TK_BSPL_MULTI_INNER_KNOTS";
                case -44:
                    return "PRO_TK_BAD_SRF_CRV";
                case -45:
                    return "PRO_TK_EMPTY";
                case -46:
                    return "PRO_TK_BAD_DIM_ATTACH";
                case -47:
                    return "PRO_TK_NOT_DISPLAYED";
                case -48:
                    return "PRO_TK_CANT_MODIFY";
                case -49:
                    return "PRO_TK_CHECKOUT_CONFLICT";
                case -50:
                    return "PRO_TK_CRE_VIEW_BAD_SHEET";
                case -51:
                    return "PRO_TK_CRE_VIEW_BAD_MODEL";
                case -52:
                    return "PRO_TK_CRE_VIEW_BAD_PARENT";
                case -53:
                    return "PRO_TK_CRE_VIEW_BAD_TYPE";
                case -54:
                    return "PRO_TK_CRE_VIEW_BAD_EXPLODE";
                case -55:
                    return "PRO_TK_UNATTACHED_FEATS";
                case -56:
                    return "PRO_TK_REGEN_AGAIN";
                case -57:
                    return "PRO_TK_DWGCREATE_ERRORS";
                case -58:
                    return "PRO_TK_UNSUPPORTED";
                case -59:
                    return "PRO_TK_NO_PERMISSION";
                case -60:
                    return "PRO_TK_AUTHENTICATION_FAILURE";
                case -61:
                    return "PRO_TK_OUTDATED";
                case -62:
                    return "PRO_TK_INCOMPLETE";
                case -63:
                    return "PRO_TK_CHECK_OMITTED";
                case -64:
                    return "PRO_TK_MAX_LIMIT_REACHED";
                case -65:
                    return "PRO_TK_OUT_OF_RANGE";
                case -88:
                    return "PRO_TK_APP_CREO_BARRED";
                case -89:
                    return "PRO_TK_APP_TOO_OLD";
                case -90:
                    return "PRO_TK_APP_BAD_DATAPATH";
                case -91:
                    return "PRO_TK_APP_BAD_ENCODING";
                case -92:
                    return "PRO_TK_APP_NO_LICENSE";
                case -93:
                    return "PRO_TK_APP_XS_CALLBACKS";
                case -94:
                    return "PRO_TK_APP_STARTUP_FAIL";
                case -95:
                    return "PRO_TK_APP_INIT_FAIL";
                case -96:
                    return "PRO_TK_APP_VERSION_MISMATCH";
                case -97:
                    return "PRO_TK_APP_COMM_FAILURE";
                case -98:
                    return "PRO_TK_APP_NEW_VERSION";
                case -99:
                    return "PRO_TK_APP_UNLOCK";
                default:
                    return "";
            }
        }

        [Obfuscation(Exclude = true)]
        private partial class ProEngineerAdvancedFileFormatImportPreferences : CoreApplicationSettings
        {
            /// <summary>
            /// These keys appear only in the PreferenceKey attributes. The indexer below stores
            /// values under the property names instead, such as "FamilyInstanceName".
            /// </summary>
            const string FamilyInstanceNameKey = "Selmevex.Core.CadAdapter.ProEngineerAdvanced.FamilyInstanceName";
            const string SimplifiedRepNameKey = "Selmevex.Core.CadAdapter.ProEngineerAdvanced.SimplifiedRepName";
            const string MeshChordHeightKey = "Selmevex.Core.CadAdapter.ProEngineerAdvanced.MeshChordHeight";
            const string MeshAngleControlKey = "Selmevex.Core.CadAdapter.ProEngineerAdvanced.MeshAngleControl";
            const string PmiImportScopeKey = "Selmevex.Core.CadAdapter.ProEngineerAdvanced.PmiScope";
            const string AttributeImportScopeKey = "Selmevex.Core.CadAdapter.Import.AttributesScope";
            const string SupplementalGeometryImportScopeKey = "Selmevex.Core.CadAdapter.Import.SupplementalGeometryScope";
            const string ShowAdvancedOptionsKey = "Selmevex.Core.CadAdapter.ProEngineerAdvanced.ShowAdvancedOptions";

            [Selmevex.Core.Framework.Preferences.PreferenceKey(FamilyInstanceNameKey)]
            [Category("Creo Parametric Advanced MBD Import Preferences")]
            [DisplayName("Specify a named instance from a family table")]
            [Description("The system will import the named instance from the family table. Leave the name blank and the system will prompt the user during import to choose a particular name from all instances found in the model's family table. If the user types in a name that cannot be found in the family table, the name in this field is appended with the text '(Not Found)' and the generic is imported. If a model does not contain any family table instances, this field is ignored and marked 'N/A'")]
            [DefaultSettingValue("")]
            [UserScopedSetting]
            [Browsable(true)]
            public string FamilyInstanceName
            {
                get { return (string)this["FamilyInstanceName"]; }
                set { this["FamilyInstanceName"] = value; }
            }

            [Selmevex.Core.Framework.Preferences.PreferenceKey(SimplifiedRepNameKey)]
            [Category("Creo Parametric Advanced MBD Import Preferences")]
            [DisplayName("Specify a named simplified rep")]
            [Description("The system will import the named simplified rep. Leave the name blank and the system will import the default simplified rep. Enter 'Default Envelope Rep' to import the default envelope rep.")]
            [DefaultSettingValue("")]
            [UserScopedSetting]
            [Browsable(true)]
            public string SimplifiedRepName
            {
                get { return (string)this["SimplifiedRepName"]; }
                set { this["SimplifiedRepName"] = value; }
            }

            /// <summary>
            /// Passes the stored ShowAdvancedOptions value to ChangeAdvancedBrowsableState during
            /// construction. The advanced property list is thus handled with the saved value before
            /// anyone toggles the option.
            /// </summary>
            public ProEngineerAdvancedFileFormatImportPreferences()
            {
                ChangeAdvancedBrowsableState(ShowAdvancedOptions);
            }

            /// <summary>
            /// Sends the same flag for each advanced property, grouped as filtering, tessellation
            /// and display settings. The properties are named by strings, so renaming a property
            /// without updating its entry here leaves the old name in this list.
            /// </summary>
            private void ChangeAdvancedBrowsableState(bool value)
            {
                ChangeBrowsableState("PmiImportScope", value);
                ChangeBrowsableState("AttributeImportScope", value);
                ChangeBrowsableState("PreserveImportedAttributeNames", value);
                ChangeBrowsableState("SupplementalGeometryImportScope", value);

                ChangeBrowsableState("MeshChordHeight", value);
                ChangeBrowsableState("MeshAngleControl", value);
                ChangeBrowsableState("ImportQuilts", value);

                ChangeBrowsableState("DisplayDatumAxes", value);
                ChangeBrowsableState("DisplayDatumPlanes", value);
                ChangeBrowsableState("DisplayDatumPoints", value);
                ChangeBrowsableState("DisplayDatumCsys", value);
                ChangeBrowsableState("DisplayQuilts", value);
                ChangeBrowsableState("DisplayCurves", value);
            }

            /// <summary>
            /// RefreshProperties.All tells a property grid to re-query every property when this
            /// value changes. That lets the browsable changes made in the setter appear at once.
            /// </summary>
            [Selmevex.Core.Framework.Preferences.PreferenceKey(ShowAdvancedOptionsKey)]
            [Category("More Import Options")]
            [DisplayName("Show advanced options")]
            [Description("Show advanced options.")]
            [DefaultSettingValue("false")]
            [UserScopedSetting]
            [RefreshProperties(RefreshProperties.All)]
            [Browsable(true)]
            public bool ShowAdvancedOptions
            {
                get { return (bool)this["ShowAdvancedOptions"]; }
                set
                {
                    // The value is stored first and then passed to the advanced list, so the
                    // stored setting and the list handling always use the same flag.
                    this["ShowAdvancedOptions"] = value;
                    ChangeAdvancedBrowsableState(value);
                }
            }
            
            [Selmevex.Core.Framework.Preferences.PreferenceKey(MeshChordHeightKey)]
            [Category("More Import Options: Tessellated Brep Control Preferences")]
            [DisplayName("Tessellation Chord Height")]
            [Description("Specifies the maximum chord height in millimeters.")]
            [DefaultSettingValue("0.2")]
            [UserScopedSetting]
            [Browsable(false)]
            public double MeshChordHeight
            {
                // Unboxing needs a stored double here; a value of a different type throws
                // InvalidCastException.
                get { return (double)this["MeshChordHeight"]; }
                set { this["MeshChordHeight"] = value; }
            }

            [Selmevex.Core.Framework.Preferences.PreferenceKey(MeshAngleControlKey)]
            [Category("More Import Options: Tessellated Brep Control Preferences")]
            [DisplayName("Tessellation Angle Control")]
            [Description("Regulates the amount of additional improvement provided along curves with small radii. The range is 0.0 to 1.0 where 0 results in no additional improvement.")]
            [DefaultSettingValue("0.5")]
            [UserScopedSetting]
            [Browsable(false)]
            public double MeshAngleControl
            {
                // The 0.0 to 1.0 range is only described, not enforced. This setter does not
                // clamp, so 1.5 would be stored as is.
                get { return (double)this["MeshAngleControl"]; }
                set { this["MeshAngleControl"] = value; }
            }

            /// <summary>
            /// This key is written inline instead of through a constant like the ones above, so a
            /// key change has to be made here directly.
            /// </summary>
            [Selmevex.Core.Framework.Preferences.PreferenceKey("Selmevex.Core.CadAdapter.ProEngineerAdvanced.ImportQuilts")]
            [Category("More Import Options: Filtering")]
            [DisplayName("Import Quilts")]
            [Description("If checked, quilt surfaces will be imported as supplemental geometry.")]
            [DefaultSettingValue("false")]
            [UserScopedSetting]
            [Browsable(false)]
            public bool ImportQuilts
            {
                get { return (bool)this["ImportQuilts"]; }
                set { this["ImportQuilts"] = value; }
            }

            [Selmevex.Core.Framework.Preferences.PreferenceKey(PmiImportScopeKey)]
            [Category("More Import Options: Filtering")]
            [DisplayName("Import GD&T")]
            [Description("Specifies how to import GD&T data. None means no GD&T is imported. TopLevel means GD&T that resides at the top level component. All means GD&T from all components. DisplayedInViews (recommended) means all top level notes and any GD&T annotations that are displayed in the top level combined state views.")]
            [DefaultSettingValue("DisplayedInViews")]
            [UserScopedSetting]
            [Browsable(false)]
            public EPmiScope PmiImportScope
            {
                // The default is given as the enum member name "DisplayedInViews". Renaming that
                // member of EPmiScope would leave the default text without a matching member.
                get { return (EPmiScope)this["PmiImportScope"]; }
                set { this["PmiImportScope"] = value; }
            }

            [Selmevex.Core.Framework.Preferences.PreferenceKey(AttributeImportScopeKey)]
            [Category("More Import Options: Filtering")]
            [DisplayName("Import Attributes")]
            [Description("Specifies whether to import attributes data from top level component or all components or none.")]
            [DefaultSettingValue("All")]
            [UserScopedSetting]
            [Browsable(false)]
            public EScope AttributeImportScope
            {
                // Same enum-name default pattern as above, here with "All" for EScope.
                get { return (EScope)this["AttributeImportScope"]; }
                set { this["AttributeImportScope"] = value; }
            }

            [Selmevex.Core.Framework.Preferences.PreferenceKey("Selmevex.Core.CadAdapter.Import.PreserveImportedAttributeNames")]
            [Category("More Import Options: Filtering")]
            [DisplayName("Preserve Top-Level Attribute Names")]
            [Description("Enable this option to preserve the names of imported top-level attributes if child components contain attributes of the same name and a different attribute type. In an assembly, components may have attributes that share the same name but may have different data types due to attribute schema changes over the lifecycle of a product where an attribute data type may be changed from (for example) Float to String. This option is disabled by default.")]
            [DefaultSettingValue("false")]
            [UserScopedSetting]
            [Browsable(false)]
            public bool PreserveImportedAttributeNames
            {
                get { return (bool)this["PreserveImportedAttributeNames"]; }
                set { this["PreserveImportedAttributeNames"] = value; }
            }

            [Selmevex.Core.Framework.Preferences.PreferenceKey(SupplementalGeometryImportScopeKey)]
            [Category("More Import Options: Filtering")]
            [DisplayName("Import Supplemental Geometry")]
            [Description("Specifies whether to import supplemental geometry data (e.g. datum planes, coord systems) from top level component or all components or none.")]
            [DefaultSettingValue("TopLevel")]
            [UserScopedSetting]
            [Browsable(false)]
            public EScope SupplementalGeometryImportScope
            {
                // Unlike attribute import, this scope defaults to "TopLevel".
                get { return (EScope)this["SupplementalGeometryImportScope"]; }
                set { this["SupplementalGeometryImportScope"] = value; }
            }

            [Selmevex.Core.Framework.Preferences.PreferenceKey("Selmevex.Core.CadAdapter.ProEngineerAdvanced.DisplayDatumAxes")]
            [Category("More Import Options: Supplemental Geometry Default Display Preferences")]
            [DisplayName("Display Datum Axes")]
            [Description("This setting defines the default display state for datum axes in combined views. The default may be overridden by Layer States or the Detail Tree.")]
            [DefaultSettingValue("false")]
            [UserScopedSetting]
            [Browsable(false)]
            public bool DisplayDatumAxes
            {
                // The display defaults for axes, planes and points all start false and are plain
                // boolean reads of the stored setting.
                get { return (bool)this["DisplayDatumAxes"]; }
                set { this["DisplayDatumAxes"] = value; }
            }

            [Selmevex.Core.Framework.Preferences.PreferenceKey("Selmevex.Core.CadAdapter.ProEngineerAdvanced.DisplayDatumPlanes")]
            [Category("More Import Options: Supplemental Geometry Default Display Preferences")]
            [DisplayName("Display Datum Planes")]
            [Description("This setting defines the default display state for datum planes in combined views. The default may be overridden by Layer States.")]
            [DefaultSettingValue("false")]
            [UserScopedSetting]
            [Browsable(false)]
            public bool DisplayDatumPlanes
            {
                get { return (bool)this["DisplayDatumPlanes"]; }
                set { this["DisplayDatumPlanes"] = value; }
            }

            [Selmevex.Core.Framework.Preferences.PreferenceKey("Selmevex.Core.CadAdapter.ProEngineerAdvanced.DisplayDatumPoints")]
            [Category("More Import Options: Supplemental Geometry Default Display Preferences")]
            [DisplayName("Display Datum Points")]
            [Description("This setting defines the default display state for datum points in combined views. The default may be overridden by Layer States.")]
            [DefaultSettingValue("false")]
            [UserScopedSetting]
            [Browsable(false)]
            public bool DisplayDatumPoints
            {
                get { return (bool)this["DisplayDatumPoints"]; }
                set { this["DisplayDatumPoints"] = value; }
            }
        }

        /// <summary>
        /// The trailing wildcard lets numbered file versions such as "gear.prt.3" match, as well as
        /// plain ".prt" and ".asm" names.
        /// </summary>
        public override string[] GetImportSupportedFileExtensions()
        {
            return new[] { ".prt*", ".asm*" };
        }

        public override string GetPopularName()
        {
            return "Creo Parametric Advanced MBD";
        }

        public override sealed int ReadBit
        {
            get { return 56; }
        }

        public override sealed int WriteBit
        {
            get { return 512; }
        }

        /// <summary>
        /// Calls ReadSettingsFromConfigurationFile only while ProEngineerInstallPath is null or
        /// empty. It then returns whatever the property holds after that call, which can still be
        /// null or empty.
        /// </summary>
        public static string GetProEngineerInstallPath()
        {
            if (string.IsNullOrEmpty(ProEngineerInstallPath) || string.IsNullOrEmpty(ProEngineerInstallPath))
                ReadSettingsFromConfigurationFile();

            return ProEngineerInstallPath;
        }

        /// <summary>
        /// Static auto-property that any caller can set. No validation is done here.
        /// </summary>
        public static string ParametricExePath { get; set; }

        /// <summary>
        /// Returns this instance's randomFolderPath as is; nothing is created or checked here.
        /// </summary>
        public string GetRandomFolder()
        {
            return randomFolderPath;
        }

        public static string ProEngineerInstallPath { get; set; }

        /// <summary>
        /// Determines whether format can handle specified file.
        /// </summary>
        /// <param name="fileName">The full file name.</param>
        /// <returns>True if format can handle file, else false.</returns>
        protected override bool OnCanHandleImportFile(string fileName)
        {
            // Whether a file can be handled is decided by its content through IsProE, not by its
            // extension.
            return IsProE(fileName);
        }

        /// <summary>
        /// Opens the specified .part/.prt file, and returns true
        /// if it can be identified to be from ProE
        /// </summary>
        private static bool IsProE(string fileName)
        {
            // Reads only the first line as text and accepts the file when that line starts with
            // "#UGC". For example, "#UGC:2 ASSEMBLY" passes, while "#UG" fails the length check. A
            // missing or unreadable file writes its stack trace to the console and gives false, so
            // no exception reaches the caller.
            var bIsProE = false;
            try
            {
                using (var sr = File.OpenText(fileName))
                {
                    //read the header.
                    var header = sr.ReadLine();
                    // ReadLine returns null for an empty file, which leaves the result false.
                    if (header != null)
                    {
                        // A length above 3 guarantees that indexes 0 to 3 exist. A header of
                        // exactly "#UGC" has length 4 and passes.
                        if (header.Length > 3)
                            bIsProE = ((header[0] == '#') && (header[1] == 'U') && (header[2] == 'G') && (header[3] == 'C'));
                    }
                }
            }
            catch (Exception e)
            {
                Console.Out.WriteLine(e.StackTrace);
            }

            return bIsProE;
        }

        /// <summary>
        /// Creates the ImportPreferences instance for this file format.
        /// </summary>
        /// <returns>ImportPreferences instance.</returns>
        protected override ICoreApplicationSettings CreateImportPreferences()
        {
            // Each call builds a new preferences object, and its constructor applies the saved
            // ShowAdvancedOptions value.
            return new ProEngineerAdvancedFileFormatImportPreferences();
        }

        /// <summary>
        /// Sets optional parameters (used at API level).
        /// </summary>
        /// <param name="optionSettings">Package containing the name and value of an option to possibly set.</param>
        /// <returns>An object with the status of the operation and any messages.</returns>
        public override IOutputArgs SetNamedOptions(ListDictionary optionSettings)
        {
            // The base options are applied first. A failed base result is returned unchanged, and
            // the mesh keys are not read at all.
            var baseResult = base.SetNamedOptions(optionSettings);
            if (!baseResult.Success)
                return baseResult;

            // The two mesh values below are written into the object returned here, not into the
            // preferences class.
            var importSettings = GetImportOptions();

            // The key repeats the preference key string as a literal. The value must be a boxed
            // double: the direct cast throws for a boxed int such as 1 or for a string such as
            // "0.2". An absent or null key leaves the setting untouched.
            if (optionSettings["Selmevex.Core.CadAdapter.ProEngineerAdvanced.MeshChordHeight"] != null)
            {
                importSettings.MeshChordHeightInMm = (double)optionSettings["Selmevex.Core.CadAdapter.ProEngineerAdvanced.MeshChordHeight"];
                // Success was already true after the base check, so this assignment only keeps it
                // true.
                baseResult.Success = true;
            }

            // Same contract as the chord height: a boxed double is required and an absent key is
            // skipped. The value is not checked against the 0.0 to 1.0 range.
            if (optionSettings["Selmevex.Core.CadAdapter.ProEngineerAdvanced.MeshAngleControl"] != null)
            {
                importSettings.MeshAngleControl = (double)optionSettings["Selmevex.Core.CadAdapter.ProEngineerAdvanced.MeshAngleControl"];
                baseResult.Success = true;
            }

            // Returns the base result object itself, along with any messages the base call put on
            // it.
            return baseResult;
        }
    }
}
