/*
 * Writes a per-import copy of the tessellation config template, changing or dropping its settings
 * to match the current import options and the NX version number. It also copies option values,
 * forwards logging through a stack of scopes, and declares two comparers and static state shared
 * by every instance. UpdateJtConfigFile copies tessUG.config from the root path into the JT
 * subfolder, rewrites it line by line in memory, and then writes the result over the copy. It
 * reads nxAdvancedImportOptions, which SetNXAdvancedImportOptions fills, so options set after the
 * config is written do not reach that file. BeginLogScope and EndLogScope work as a pair, and each
 * EndLogScope closes the most recently opened scope.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.Extensions.Logging;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Formats;
using Selmevex.Core.Framework.Primitives;
using Selmevex.Core.Framework.Utility;

namespace Selmevex.Core.Component.Cad.Implementation.Formats
{
    public partial class NXAdvancedFormat : CadFileFormat, INXAdvancedFormatService
    {
        /// <summary>
        /// The version number is compared against small thresholds (10, 12) and large ones (1847,
        /// 1899, 1953, 1980) exactly as written. The config output depends only on that number, the
        /// template and the current options.
        /// </summary>
        public void UpdateJtConfigFile(string jtSubFolderPath, double nxVersionNumber, IEnumerable<int> userSpecifiedLayers)
        {
            string preExistingFilename = Path.Combine(CoreFileUtility.GetRootPath(), "tessUG.config");
            string newConfigFilePath = Path.Combine(jtSubFolderPath, "tessUG.config");
            double userNXVersion = nxVersionNumber;

            // The old copy is deleted first because File.Copy without the overwrite flag throws
            // when the target already exists.
            if (File.Exists(newConfigFilePath))
                File.Delete(newConfigFilePath);

            File.Copy(preExistingFilename, newConfigFilePath);
            // Clears attributes the template may carry, such as read-only, so the later delete and
            // rewrite of this copy can succeed.
            File.SetAttributes(newConfigFilePath, FileAttributes.Normal);

            string layerCategoryFilter = this.nxAdvancedImportOptions.LayerCategoryFilter;
            bool checkLayers = false;
            int[] invisibleLayers = null;

            // Layer checking is turned on only when a filter string is set. For example,
            // userSpecifiedLayers {1,5} gives invisibleLayers 2–4 and 6–256, which is 253 entries.
            // userSpecifiedLayers is enumerated only inside this block, and Except throws if it is
            // null while the filter is set.
            if (!string.IsNullOrEmpty(layerCategoryFilter))
            {
                checkLayers = true;
                // Except works like a set operation, so duplicate layer numbers collapse and
                // numbers outside 1..256 have no effect.
                invisibleLayers = Enumerable.Range(1, 256).Except(userSpecifiedLayers).ToArray();
            }

            StringBuilder sb = new StringBuilder();
            using (var sr = File.OpenText(newConfigFilePath))
            {
                string s = String.Empty;
                // Each template line is matched by substring against the branches in order, and
                // the first match wins. Keys tested with a trailing space do not match longer keys
                // that begin with the same text.
                while ((s = sr.ReadLine()) != null)
                {
                    // The whole template line is replaced, so any indentation or trailing text on
                    // it is lost.
                    if (s.Contains("checkLayers "))
                    {
                        sb.Append("checkLayers = ");
                        sb.Append(checkLayers ? "true" : "false");
                        sb.AppendLine();
                    }
                    else if (s.Contains("layerON "))
                    {
                        // layerON is always written as ALL. When filtering, the exclusions go on a
                        // following layerOFF line that lists every unselected layer.
                        sb.Append("\tlayerON = ");
                        sb.Append("\"ALL\"");
                        sb.AppendLine();

                        if (invisibleLayers != null)
                        {
                            sb.Append("\tlayerOFF = ");
                            sb.Append("\"");
                            // The invariant culture keeps each layer number as plain digits
                            // whatever the machine's locale.
                            sb.Append(string.Join(",", Array.ConvertAll(invisibleLayers, l => l.ToString(System.Globalization.CultureInfo.InvariantCulture))));
                            sb.Append("\"");
                            sb.AppendLine();
                        }
                    }
                    else if (s.Contains("activateCsysPMI "))
                    {
                        // Both key names take SupplementalGeometryImportScope. Versions below 1899
                        // keep activateCsysPMI, and later versions write activateDatums instead.
                        if (userNXVersion < 1899)
                        {
                            UpdatePmiPreference(sb, "activateCsysPMI", this.nxAdvancedImportOptions.SupplementalGeometryImportScope);
                        }
                        else
                        {
                            UpdatePmiPreference(sb, "activateDatums", this.nxAdvancedImportOptions.SupplementalGeometryImportScope);
                        }
                    }
                    else if ((s.Contains("processThreads")) &&
                             ((userNXVersion >= 1847 && userNXVersion < 1899) ||
                              userNXVersion >= 1953))
                    {
                        logger?.Log(LogLevel.Debug, " removing line \"" + s + "\" from " + newConfigFilePath + ".");
                    }
                    else if (s.Contains("activateNotePMI "))
                    {
                        UpdatePmiPreference(sb, "activateNotePMI", this.nxAdvancedImportOptions.PmiImportScope);
                    }
                    else if (s.Contains("activateWeldPMI ") || s.Contains("activateWelds"))
                    {
                        // The weld key is renamed by version: activateWeldPMI below 12,
                        // activateWelds below 1953, otherwise IncludeJoinFeatures. Because either
                        // old name matches, the template may use either.
                        if (userNXVersion < 12)
                        {
                            UpdatePmiPreference(sb, "activateWeldPMI", this.nxAdvancedImportOptions.PmiImportScope);
                        }
                        else if (userNXVersion < 1953)
                        {
                            UpdatePmiPreference(sb, "activateWelds", this.nxAdvancedImportOptions.PmiImportScope);
                        }
                        else
                        {
                            UpdatePmiPreference(sb, "IncludeJoinFeatures", this.nxAdvancedImportOptions.PmiImportScope);
                        }
                    }
                    else if (s.Contains("activateMpawPMI "))
                    {
                        UpdatePmiPreference(sb, "activateMpawPMI", this.nxAdvancedImportOptions.PmiImportScope);
                    }
                    else if (s.Contains("activateGDTPMI "))
                    {
                        UpdatePmiPreference(sb, "activateGDTPMI", this.nxAdvancedImportOptions.PmiImportScope);
                    }
                    else if (s.Contains("activateFosPMI "))
                    {
                        UpdatePmiPreference(sb, "activateFosPMI", this.nxAdvancedImportOptions.PmiImportScope);
                    }
                    else if (s.Contains("activateDimPMI "))
                    {
                        UpdatePmiPreference(sb, "activateDimPMI", this.nxAdvancedImportOptions.PmiImportScope);
                    }
                    else if (s.Contains("activateSymbolPMI "))
                    {
                        UpdatePmiPreference(sb, "activateSymbolPMI", this.nxAdvancedImportOptions.PmiImportScope);
                    }
                    else if (s.Contains("activateSupplementalGeomPMI "))
                    {
                        EScope supplementalGeomScope = this.nxAdvancedImportOptions.SupplementalGeometryImportScope;

                        // An Auto supplemental scope takes the PMI scope unless legacy PMI is
                        // disabled. For example, Auto with PmiImportScope X becomes X, but with
                        // DisableTablesAndLegacyPMI true it stays Auto.
                        if (supplementalGeomScope == EScope.Auto && !this.nxAdvancedImportOptions.DisableTablesAndLegacyPMI)
                            supplementalGeomScope = this.nxAdvancedImportOptions.PmiImportScope;

                        UpdatePmiPreference(sb, "activateSupplementalGeomPMI", supplementalGeomScope);
                    }
                    else if (s.Contains("applyPMIRefset "))
                    {
                        // applyPMIRefset is written as true only when the PMI scope is Auto.
                        sb.AppendFormat("{0} = {1}", "applyPMIRefset", this.nxAdvancedImportOptions.PmiImportScope == EScope.Auto ? "true" : "false");
                        sb.AppendLine();
                    }
                    else if (s.Contains("mergeSheets "))
                    {
                        UpdateMergePreference(sb, "mergeSheets", this.nxAdvancedImportOptions.MergeBodies);
                    }
                    else if (s.Contains("mergeSolids "))
                    {
                        UpdateMergePreference(sb, "mergeSolids", this.nxAdvancedImportOptions.MergeBodies);
                    }
                    else if (s.Contains("includeInvisible"))
                    {
                        // The value is inverted: importing only what is shown in views turns
                        // includeInvisible off.
                        UpdateMergePreference(sb, "includeInvisible", !nxAdvancedImportOptions.ImportFilterShownInViews);
                    }
                    else if (s.Contains("JtFileFormat"))
                    {
                        // Versions 1953 and above get format 11, versions 10 and above get 10, and
                        // older versions keep the template line unchanged.
                        if (userNXVersion >= 1953)
                        {
                            // JT Format 11 supported for 1953 and later versions
                            sb.Append("JtFileFormat = \"11\"");
                            sb.AppendLine();
                        }
                        else if (userNXVersion >= 10)
                        {
                            // JT Format 10 supported for NX 10 and later versions
                            sb.Append("JtFileFormat = \"10\"");
                            sb.AppendLine();
                        }
                        else
                        {
                            // default format
                            sb.AppendLine(s);
                        }
                    }
                    else if (s.Contains("processPMIValidationProperties") && userNXVersion >= 1980)
                    {
                        // Only the text after the first '=' is kept, so the line must contain '='.
                        // For example, "processPMIValidationProperties = true" becomes
                        // "getPMIValidationProperties =  true", with the original leading space
                        // kept after the new equals sign.
                        string[] substr = s.Split('=');
                        string addLine = "getPMIValidationProperties = " + substr[1];
                        sb.Append(addLine);
                        sb.AppendLine();
                    }
                    else if (s.Contains("processArrangement") && userNXVersion >= 1980)
                    {
                        // This uses the same renaming as above. Below 1980 the line falls to the
                        // final branch, which drops it below 1847 and copies it unchanged
                        // otherwise.
                        string[] substr = s.Split('=');
                        string addLine = "getArrangement = " + substr[1];
                        sb.Append(addLine);
                        sb.AppendLine();
                    }
                    else
                    {
                        // Below 1847 these keys are dropped. Any other unrecognised line is copied
                        // verbatim, each ending with Environment.NewLine from AppendLine.
                        if (userNXVersion < 1847 &&
                            (s.Contains("activateDraftingAnnotationIn3D") ||
                             s.Contains("activateDatums") ||
                             s.Contains("activateFaceAttributes") ||
                             s.Contains("processThreads") ||
                             s.Contains("applyPMIRefset") ||
                             s.Contains("processArrangement")))
                        {
                            logger?.Log(LogLevel.Debug, " removing line \"" + s + "\" from " + newConfigFilePath + ".");
                        }
                        else
                        {
                            sb.AppendLine(s);
                        }
                    }
                }
            }

            // The file is deleted before OpenWrite because OpenWrite does not truncate. A shorter
            // result written over the existing file would leave the tail of the old text behind.
            File.Delete(newConfigFilePath);
            using (var fs = File.OpenWrite(newConfigFilePath))
            {
                // Encoding.UTF8.GetBytes emits no byte order mark, so the file holds only the text
                // bytes.
                var l_bytes = System.Text.Encoding.UTF8.GetBytes(sb.ToString());
                fs.Write(l_bytes, 0, l_bytes.Length);
            }
        }

        public bool IsAssemblyImport { get; set; }

        /// <summary>
        /// Calls logger directly, unlike the null-conditional calls in UpdateJtConfigFile, so
        /// logger must be set before this is used.
        /// </summary>
        public void Log(LogLevel level, string message)
        {
            logger.Log(level, message);
        }

        /// <summary>
        /// Scopes are pushed so that nested Begin/End calls unwind in reverse order.
        /// </summary>
        public void BeginLogScope(string scopeName)
        {
            this.remoteLogScopes.Push(logger.BeginScope(scopeName));
        }

        public void EndLogScope()
        {
            // Disposing the popped scope ends it in the logger. Each call needs a matching earlier
            // BeginLogScope.
            this.remoteLogScopes.Pop().Dispose();
        }

        /// <summary>
        /// The ref parameters let the writes reach the caller's variables even if these are value
        /// types. Chained assignments give paired properties the same value, for example
        /// FilterShownInViews and ImportFilterShownInViews. ImportVisualizationOnly is always
        /// forced to true, and prefs.ImportLayers becomes LayerCategoryFilter, which is what turns
        /// on layer checking in the config.
        /// </summary>
        public void CopyFromPreferencesToOptions(ref NXAdvancedFileFormatImportPreferences prefs, ref NXAdvancedImportOptions opts)
        {
            opts.ApplyReferenceSetsToAllAssemblyLevels = prefs.ApplyReferenceSetsToAllAssemblyLevels;
            opts.CompressClippingPlaneCaps = prefs.CompressClippingPlaneCaps;
            opts.CrossSectionCapColor = prefs.CrossSectionCapColor;
            opts.DeleteComponentsWithEmptyReferenceSets = prefs.DeleteComponentsWithEmptyReferenceSets;
            opts.DisableTablesAndLegacyPMI = prefs.DisableTablesAndLegacyPMI;
            opts.ImportFilterShownInViews = opts.FilterShownInViews = prefs.ImportFilterShownInViews;
            opts.HeavyWeightMeshSections = prefs.HeavyWeightMeshSections;
            opts.AttributeImportScope =
                opts.ImportAttributesScope = prefs.AttributeImportScope;
            opts.ImportCutViews = prefs.ImportCutViews;
            opts.PmiImportScope =
                opts.ImportPmiScope = prefs.PmiImportScope;
            opts.ImportReferenceSetsOrder = prefs.ImportReferenceSetsOrder;
            opts.SupplementalGeometryImportScope =
                opts.ImportSupplementalGeometryScope = prefs.SupplementalGeometryImportScope;
            opts.CleanControlCharactersFromAttributes = prefs.CleanControlCharactersFromAttributes;
            opts.ImportVisualizationOnly = true;
            opts.IncorporateClippingPlanes = prefs.IncorporateClippingPlanes;
            opts.JoinVertexData = prefs.JoinVertexData;
            opts.LayerCategoryFilter = prefs.ImportLayers;
            opts.MergeBodies = prefs.MergeBodies;
            opts.MeshChordHeight = prefs.MeshChordHeight;
            opts.MeshFacetAngle = prefs.MeshFacetAngle;
            opts.UsePartOccurrenceColor = prefs.UsePartOccurrenceColor;
        }

        /// <summary>
        /// Copies field by field into the existing options object instead of replacing it. The
        /// paired properties set in CopyFromPreferencesToOptions are not copied here:
        /// FilterShownInViews, ImportAttributesScope, ImportPmiScope and
        /// ImportSupplementalGeometryScope. Every option UpdateJtConfigFile reads is covered.
        /// </summary>
        public void SetNXAdvancedImportOptions(ref NXAdvancedImportOptions other)
        {
            this.nxAdvancedImportOptions.ApplyReferenceSetsToAllAssemblyLevels =
                other.ApplyReferenceSetsToAllAssemblyLevels;
            this.nxAdvancedImportOptions.CompressClippingPlaneCaps =
                other.CompressClippingPlaneCaps;
            this.nxAdvancedImportOptions.CrossSectionCapColor =
                other.CrossSectionCapColor;
            this.nxAdvancedImportOptions.DeleteComponentsWithEmptyReferenceSets =
                other.DeleteComponentsWithEmptyReferenceSets;
            this.nxAdvancedImportOptions.DisableTablesAndLegacyPMI =
                other.DisableTablesAndLegacyPMI;
            this.nxAdvancedImportOptions.ImportFilterShownInViews =
                other.ImportFilterShownInViews;
            this.nxAdvancedImportOptions.HeavyWeightMeshSections =
                other.HeavyWeightMeshSections;
            this.nxAdvancedImportOptions.AttributeImportScope =
                other.AttributeImportScope;
            this.nxAdvancedImportOptions.ImportCutViews =
                other.ImportCutViews;
            this.nxAdvancedImportOptions.PmiImportScope =
                other.PmiImportScope;
            this.nxAdvancedImportOptions.ImportReferenceSetsOrder =
                other.ImportReferenceSetsOrder;
            this.nxAdvancedImportOptions.SupplementalGeometryImportScope =
                other.SupplementalGeometryImportScope;
            this.nxAdvancedImportOptions.CleanControlCharactersFromAttributes =
                other.CleanControlCharactersFromAttributes;
            this.nxAdvancedImportOptions.ImportVisualizationOnly =
                other.ImportVisualizationOnly;
            this.nxAdvancedImportOptions.IncorporateClippingPlanes =
                other.IncorporateClippingPlanes;
            this.nxAdvancedImportOptions.JoinVertexData =
                other.JoinVertexData;
            this.nxAdvancedImportOptions.LayerCategoryFilter =
                other.LayerCategoryFilter;
            this.nxAdvancedImportOptions.MergeBodies =
                other.MergeBodies;
            this.nxAdvancedImportOptions.MeshChordHeight =
                other.MeshChordHeight;
            this.nxAdvancedImportOptions.MeshFacetAngle =
                other.MeshFacetAngle;
            this.nxAdvancedImportOptions.UsePartOccurrenceColor =
                other.UsePartOccurrenceColor;
        }
        /// <summary>
        /// The path is built by plain concatenation, so it depends on the temp directory path
        /// ending in a separator. The value is computed once and shared by all instances.
        /// </summary>
        private static readonly string tempFolderPath = ApplicationInfo.GetSelmevexCoreTempDirectoryPath() + @"NXTemp\";
        private static bool debugKeepTempDirectories = false;
        #region Class NXAdvancedFormat

        struct NXViewNameComparer : IComparer<string>
        {
            /// <summary>
            /// Ordinal comparison goes by character code, ignoring culture and case rules, so "Z"
            /// sorts before "a".
            /// </summary>
            public int Compare(string str1, string str2)
            {
                return String.CompareOrdinal(str1, str2);

            }
        }

        public class uintDescendingComparer : IComparer<uint>
        {
            /// <summary>
            /// Reverses the natural order so a sort puts the largest value first; {3,7,5} sorts to
            /// 7,5,3. Explicit comparisons avoid the wraparound that subtracting unsigned values
            /// would cause.
            /// </summary>
            public int Compare(uint x, uint y)
            {
                if (x < y)
                {
                    return 1;
                }
                else if (x > y)
                {
                    return -1;
                }
                return 0;
            }
        }

        /// <summary>
        /// These counters and flag are static, so every instance and import shares them, and
        /// nothing shown here resets them.
        /// </summary>
        static int numReplacements = 0;
        static int numDuplicateFilenames = 0;
        static int numDuplicateDebugFiles =0;
        static bool needToDeleteSupplementalGeometryAfterCompositePMIsAreCreated = false;
      
        /// <summary>
        /// Static lookup tables keyed by annotation, part and view objects. Their contents outlive
        /// any single instance until something clears them.
        /// </summary>
        static Dictionary<ICadGdtAnnotation, List<CoreEntityId>> gdtAnnotationToSavedJtAssociations = new Dictionary<ICadGdtAnnotation, List<CoreEntityId>>();
        static Dictionary<int, HashSet<uint>> PartIdToKnownEdgeCurvePids = new Dictionary<int, HashSet<uint>>();
        static Dictionary<ICadPart, Dictionary<uint, IntPair>> PartToKnownEdgePids = new Dictionary<ICadPart, Dictionary<uint, IntPair>>();
        static Dictionary<ICadPart, Dictionary<uint, IntPair>> PartToKnownFacePids = new Dictionary<ICadPart, Dictionary<uint, IntPair>>();
  
        static Dictionary<INamedView, List<ICadEntity>> ViewToDisplayedEntities = new Dictionary<INamedView, List<ICadEntity>>();
        #endregion
    }
}
