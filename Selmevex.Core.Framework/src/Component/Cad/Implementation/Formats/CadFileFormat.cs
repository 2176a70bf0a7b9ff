using System;
using System.Collections;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Selmevex.Core.Framework.Connectors;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Formats;
using Selmevex.Core.Framework.Kernel;
using Selmevex.Core.Framework.Licensing;
using Selmevex.Core.Framework.Preferences;
using Selmevex.Core.Framework.Utility;
using Selmevex.Core.Framework.Utility.Math;

namespace Selmevex.Core.Component.Cad.Implementation.Formats
{
    /// <summary>
    /// Base of the CAD format adapters. A format names its file extensions, licence bits and
    /// settings, and implements <see cref="OnReadDocument"/> and <see cref="OnWriteDocument"/>;
    /// this class does the rest of <see cref="ICadFileFormat"/>: the document to read into,
    /// extension matching, the licence checks, the generic recipe options and the hand-over to
    /// out-of-process translators.
    /// </summary>
    public abstract class CadFileFormat : ICadFileFormat
    {
        /// <summary>
        /// The out-of-process translator that <see cref="ReadInteropFile"/> and
        /// <see cref="WriteInteropFile"/> run, looked up in the root folder.
        /// </summary>
        private const string InteropTranslatorName = "CoreTranslator.exe";

        private const string ImportKeyPrefix = "Selmevex.Core.CadAdapter.Import.";
        private const string ExportKeyPrefix = "Selmevex.Core.CadAdapter.Export.";

        private readonly ImportOptions importOptions = new ImportOptions();
        private readonly ExportOptions exportOptions = new ExportOptions();

        private ICoreApplicationSettings importPreferences;
        private ICoreApplicationSettings exportPreferences;

        /// <summary>
        /// The settings of the current recipe step: the user's settings with the step's options
        /// applied by <see cref="SetNamedOptions"/>. Null until options are set.
        /// </summary>
        private ICoreApplicationSettings stepImportPreferences;
        private ICoreApplicationSettings stepExportPreferences;

        public abstract FormatId Id { get; }

        public abstract string GetPopularName();

        /// <summary>
        /// The licence bits needed to read this format.
        /// </summary>
        public abstract int ReadBit { get; }

        /// <summary>
        /// The licence bits needed to write this format.
        /// </summary>
        public abstract int WriteBit { get; }

        public bool ReadLicensed => CoreLicenseManager.AreBitsEnabled(ReadBit);

        public bool WriteLicensed => CoreLicenseManager.AreBitsEnabled(WriteBit);

        public bool PerformMinimalRead { get; set; }

        /// <summary>
        /// Options the last read settled on (e.g. the family instance it chose) that the import
        /// step should keep; null when there are none. Cleared at the start of each read.
        /// </summary>
        public ICommandOptions OptionsToCopyBackToCommandArgs { get; protected set; }

        /// <summary>
        /// The user's import settings of this format, created on first use; null when it has none.
        /// </summary>
        public ICoreApplicationSettings ImportPreferences => importPreferences ?? (importPreferences = CreateImportPreferences());

        public ICoreApplicationSettings ExportPreferences => exportPreferences ?? (exportPreferences = CreateExportPreferences());

        /// <summary>
        /// The extensions (with the dot, e.g. ".jt") this format reads; a trailing '*' allows
        /// more characters after it. None by default.
        /// </summary>
        public virtual string[] GetImportSupportedFileExtensions()
        {
            return new string[0];
        }

        public virtual string[] GetExportSupportedFileExtensions()
        {
            return new string[0];
        }

        /// <summary>
        /// The <see cref="EFormatGroupType"/> bits of this format: a 3D CAD format for import and
        /// export unless the format says otherwise.
        /// </summary>
        public virtual uint GetFormatGroupType()
        {
            return (uint)ProductFormatType.CoreCADFormat;
        }

        /// <summary>
        /// One file per step unless the format reads or writes several files in one step.
        /// </summary>
        public virtual bool SupportsMultipleFiles()
        {
            return false;
        }

        /// <summary>
        /// Whether what the format needs besides its licence (a translator, a host program) is
        /// installed.
        /// </summary>
        public virtual bool IsReadyForUse()
        {
            return true;
        }

        public virtual ImportOptions GetImportOptions()
        {
            return importOptions;
        }

        public virtual ExportOptions GetExportOptions()
        {
            return exportOptions;
        }

        protected virtual ICoreApplicationSettings CreateImportPreferences()
        {
            return null;
        }

        protected virtual ICoreApplicationSettings CreateExportPreferences()
        {
            return null;
        }

        /// <summary>
        /// Whether the name ends in one of the import extensions and, when the file exists, the
        /// format accepts its content.
        /// </summary>
        public bool CanHandleImportFile(string fileName)
        {
            if (!MatchesExtension(fileName, GetImportSupportedFileExtensions()))
            {
                return false;
            }
            return !File.Exists(fileName) || OnCanHandleImportFile(fileName);
        }

        public bool CanHandleExportFile(string fileName)
        {
            return MatchesExtension(fileName, GetExportSupportedFileExtensions());
        }

        /// <summary>
        /// Checks the content of an existing file whose extension matched; accepts it by default.
        /// </summary>
        protected virtual bool OnCanHandleImportFile(string fileName)
        {
            return true;
        }

        /// <summary>
        /// Applies the options of a recipe step: the generic ones to the import and export
        /// options, and every keyed one to this step's copy of the settings that the next read or
        /// write gets. A value that does not fit its option fails the result and names the key.
        /// </summary>
        public virtual IOutputArgs SetNamedOptions(ListDictionary optionSettings)
        {
            IOutputArgs result = CoreOutputArgs.Succeed();
            if (optionSettings == null)
            {
                return result;
            }

            var args = new ListDictionaryOptions(optionSettings);
            stepImportPreferences = CreateImportPreferences();
            PreferenceOptionMapper.SetPreferencesFromOptions(args, stepImportPreferences);
            stepExportPreferences = CreateExportPreferences();
            PreferenceOptionMapper.SetPreferencesFromOptions(args, stepExportPreferences);

            ImportOptions import = GetImportOptions();
            if (import != null)
            {
                ApplyOption<EScope>(optionSettings, ImportKeyPrefix + "PmiScope", value => import.ImportPmiScope = value, result);
                ApplyOption<EScope>(optionSettings, ImportKeyPrefix + "AttributesScope", value => import.ImportAttributesScope = value, result);
                ApplyOption<EScope>(optionSettings, ImportKeyPrefix + "SupplementalGeometryScope", value => import.ImportSupplementalGeometryScope = value, result);
                ApplyOption<bool>(optionSettings, ImportKeyPrefix + "FitViewsToVisibleGDT", value => import.FitViewsToVisibleGDT = value, result);
                ApplyOption<bool>(optionSettings, ImportKeyPrefix + "IgnoreWireframes", value => import.IgnoreWireframes = value, result);
                ApplyOption<bool>(optionSettings, ImportKeyPrefix + "CombineDisjointBodies", value => import.CombineDisjointBodies = value, result);
                ApplyOption<bool>(optionSettings, ImportKeyPrefix + "DeleteComponentsWithEmptyReferenceSets", value => import.DeleteComponentsWithEmptyReferenceSets = value, result);
                ApplyDefaultPartColor(optionSettings, import, result);
            }

            ExportOptions export = GetExportOptions();
            if (export != null)
            {
                ApplyOption<bool>(optionSettings, ExportKeyPrefix + "ConcealNames", value => export.ConcealNames = value, result);
                ApplyOption<bool>(optionSettings, ExportKeyPrefix + "ConcealColors", value => export.ConcealColors = value, result);
            }
            return result;
        }

        /// <summary>
        /// Reads the file into the document (a new one when it is null) through
        /// <see cref="OnReadDocument"/>. An exception of the reader is returned as a failure.
        /// </summary>
        public IOutputArgs ReadDocument(string fileName, ref ICadDocument cadDocument, int importActionId, ProgressTracker progressTracker)
        {
            OptionsToCopyBackToCommandArgs = null;
            if (cadDocument == null)
            {
                cadDocument = new CadDocument();
            }

            ICoreApplicationSettings preferences = stepImportPreferences ?? ImportPreferences;
            try
            {
                return OnReadDocument(fileName, cadDocument, importActionId, preferences, progressTracker ?? new ProgressTracker())
                       ?? CoreOutputArgs.Fail(GetPopularName() + " returned no result for " + fileName);
            }
            catch (Exception e) when (!(e is OutOfMemoryException))
            {
                return CoreOutputArgs.Fail(string.Format(CultureInfo.CurrentCulture, "Reading '{0}' as {1} failed: {2}", fileName, GetPopularName(), e.Message));
            }
        }

        /// <summary>
        /// Writes the document to the file through <see cref="OnWriteDocument"/>; an exception of
        /// the writer is returned as a failure.
        /// </summary>
        public IOutputArgs WriteDocument(string fileName, ICadDocument cadDocument, int exportActionId, ProgressTracker progressTracker, ref string documentId)
        {
            if (cadDocument == null)
            {
                return CoreOutputArgs.Fail("No CAD document to write to " + fileName);
            }

            ICoreApplicationSettings preferences = stepExportPreferences ?? ExportPreferences;
            try
            {
                IOutputArgs result = OnWriteDocument(fileName, cadDocument, preferences, exportActionId, progressTracker ?? new ProgressTracker(), out string writtenId);
                documentId = writtenId;
                return result ?? CoreOutputArgs.Fail(GetPopularName() + " returned no result for " + fileName);
            }
            catch (Exception e) when (!(e is OutOfMemoryException))
            {
                return CoreOutputArgs.Fail(string.Format(CultureInfo.CurrentCulture, "Writing '{0}' as {1} failed: {2}", fileName, GetPopularName(), e.Message));
            }
        }

        /// <summary>
        /// Reads the file into the document. Formats that cannot read leave the default, which
        /// says so.
        /// </summary>
        protected virtual IOutputArgs OnReadDocument(string fileName, ICadDocument cadDocument, int importActionId, ICoreApplicationSettings importPreferences, ProgressTracker progressTracker)
        {
            return CoreOutputArgs.Fail(GetPopularName() + " files cannot be read.");
        }

        protected virtual IOutputArgs OnWriteDocument(string fileName, ICadDocument cadDocument, ICoreApplicationSettings exportPreferences, int exportActionId, ProgressTracker progressTracker, out string documentId)
        {
            documentId = null;
            return CoreOutputArgs.Fail(GetPopularName() + " files cannot be written.");
        }

        /// <summary>
        /// Reads the file named by the connector into a new CAD document; null and a message
        /// when that fails.
        /// </summary>
        public virtual IDocument RetrieveDocument(IDataConnector dataConnector, out string errorMessage)
        {
            errorMessage = string.Empty;
            ICadDocument cadDocument = null;
            IOutputArgs result = ReadDocument(dataConnector?.FilePath, ref cadDocument, 0, new ProgressTracker());
            if (!result.Success)
            {
                errorMessage = result.ErrorMessage;
                return null;
            }
            return cadDocument;
        }

        public virtual bool SaveDocument(object document, IDataConnector dataConnector, ProgressTracker progressTracker)
        {
            string documentId = null;
            return document is ICadDocument cadDocument
                   && WriteDocument(dataConnector?.FilePath, cadDocument, 0, progressTracker, ref documentId).Success;
        }

        /// <summary>
        /// Fresh import settings holding the options of the step, for a settings editor.
        /// </summary>
        public ICoreApplicationSettings GetApplicationSettingsFromImportOptions(IArgsWithOptions args)
        {
            ICoreApplicationSettings settings = CreateImportPreferences();
            PreferenceOptionMapper.SetPreferencesFromOptions(args, settings);
            return settings;
        }

        public ICoreApplicationSettings GetApplicationSettingsFromExportOptions(IArgsWithOptions args)
        {
            ICoreApplicationSettings settings = CreateExportPreferences();
            PreferenceOptionMapper.SetPreferencesFromOptions(args, settings);
            return settings;
        }

        /// <summary>
        /// Stores the keyed settings as options of the step.
        /// </summary>
        public void SetImportOptionsFromApplicationSettings(IArgsWithOptions args, ICoreApplicationSettings settings)
        {
            PreferenceOptionMapper.SetOptionsFromPreferences(args, settings);
        }

        public void SetExportOptionsFromApplicationSettings(IArgsWithOptions args, ICoreApplicationSettings settings)
        {
            PreferenceOptionMapper.SetOptionsFromPreferences(args, settings);
        }

        /// <summary>
        /// Reads a file through the out-of-process translator: it writes what it read to a
        /// temporary .cgx file, which is appended to the document with the given import action.
        /// </summary>
        protected IOutputArgs ReadInteropFile(string fileName, EInteropFormats interopFormat, ICadDocument cadDocument, int importActionId)
        {
            string cgxFile = Path.Combine(Path.GetTempPath(), "interop_" + Guid.NewGuid().ToString("N") + ".cgx");
            try
            {
                IOutputArgs run = RunInteropTranslator("-read", interopFormat, fileName, cgxFile,
                    "-actionId", importActionId.ToString(CultureInfo.InvariantCulture),
                    "-highestId", cadDocument.HighestAllocatedId.ToString(CultureInfo.InvariantCulture));
                if (!run.Success)
                {
                    return run;
                }

                ICgxFileFormat cgxFormat = GetCgxFormat(out IOutputArgs missing);
                if (cgxFormat == null)
                {
                    return missing;
                }
                var translated = cgxFormat.RetrieveDocument(new CoreFileConnector(cgxFile, null), out string error) as ICadDocument;
                if (translated == null)
                {
                    return CoreOutputArgs.Fail(error);
                }
                if (translated.GetProduct().RootAssembly != null)
                {
                    cadDocument.AppendAssemblyToProduct(translated.GetProduct().RootAssembly, translated.HighestAllocatedId);
                    foreach (ImportExportReport report in translated.ImportExportReports)
                    {
                        cadDocument.AddImportExportReport(report);
                    }
                }
                return CoreOutputArgs.Succeed();
            }
            finally
            {
                File.Delete(cgxFile);
            }
        }

        /// <summary>
        /// Writes the document through the out-of-process translator, which is handed the
        /// document as a temporary .cgx file.
        /// </summary>
        protected IOutputArgs WriteInteropFile(string fileName, ICadDocument cadDocument, EInteropFormats interopFormat, ProgressTracker progressTracker)
        {
            ICgxFileFormat cgxFormat = GetCgxFormat(out IOutputArgs missing);
            if (cgxFormat == null)
            {
                return missing;
            }

            string cgxFile = Path.Combine(Path.GetTempPath(), "interop_" + Guid.NewGuid().ToString("N") + ".cgx");
            try
            {
                if (!cgxFormat.SaveDocument(cadDocument, new CoreFileConnector(cgxFile, progressTracker), progressTracker))
                {
                    return CoreOutputArgs.Fail("The document could not be handed to the translator: " + cgxFile);
                }
                return RunInteropTranslator("-write", interopFormat, cgxFile, fileName);
            }
            finally
            {
                File.Delete(cgxFile);
            }
        }

        private IOutputArgs RunInteropTranslator(string direction, EInteropFormats interopFormat, string inputFile, string outputFile, params string[] extraArguments)
        {
            string translator = Path.Combine(CoreFileUtility.GetRootPath(), InteropTranslatorName);
            if (!File.Exists(translator))
            {
                return CoreOutputArgs.Fail(string.Format(CultureInfo.CurrentCulture,
                    "The translator for {0} files ({1}) is not installed in '{2}'.", interopFormat, InteropTranslatorName, CoreFileUtility.GetRootPath()));
            }

            string arguments = string.Join(" ", new[] { direction, interopFormat.ToString(), "-formatId", Quote(Id.ToString()), "-in", Quote(inputFile), "-out", Quote(outputFile) }
                .Concat(extraArguments.Select(Quote)));
            bool onMono = Type.GetType("Mono.Runtime") != null;
            var startInfo = new System.Diagnostics.ProcessStartInfo(onMono ? "mono" : translator, onMono ? Quote(translator) + " " + arguments : arguments)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardError = true
            };

            using (var process = System.Diagnostics.Process.Start(startInfo))
            {
                string errors = process.StandardError.ReadToEnd();
                process.WaitForExit();
                return process.ExitCode == 0
                    ? CoreOutputArgs.Succeed()
                    : CoreOutputArgs.Fail(string.Format(CultureInfo.CurrentCulture, "The {0} translator failed (exit code {1}). {2}", interopFormat, process.ExitCode, errors.Trim()));
            }
        }

        private static ICgxFileFormat GetCgxFormat(out IOutputArgs missing)
        {
            var cgxFormat = Framework.Factory.CoreToolkitFactory.Instance.GetFormat(Framework.Factory.EFactoryTypes.CgxFileFormat) as ICgxFileFormat;
            missing = cgxFormat == null ? CoreOutputArgs.Fail("CGX format is not available for the translator hand-over.") : null;
            return cgxFormat;
        }

        private static string Quote(string text)
        {
            return "\"" + (text ?? string.Empty).Replace("\"", "\\\"") + "\"";
        }

        /// <summary>
        /// Whether the name ends in one of the extensions, ignoring case; a '*' in an extension
        /// stands for any characters.
        /// </summary>
        internal static bool MatchesExtension(string fileName, string[] extensions)
        {
            if (string.IsNullOrEmpty(fileName) || extensions == null)
            {
                return false;
            }

            string name = Path.GetFileName(fileName);
            foreach (string extension in extensions.Where(e => !string.IsNullOrEmpty(e)))
            {
                string pattern = "^.+" + Regex.Escape(extension).Replace("\\*", ".*") + "$";
                if (Regex.IsMatch(name, pattern, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Sets an option when the step has it, converted as the preference mapper converts; a
        /// value that does not convert fails the result with the key and leaves the option.
        /// </summary>
        private static void ApplyOption<T>(ListDictionary optionSettings, string key, Action<T> setter, IOutputArgs result)
        {
            object value = optionSettings[key];
            if (value == null)
            {
                return;
            }

            if (PreferenceOptionMapper.TryConvert(value, typeof(T), out object converted))
            {
                setter((T)converted);
            }
            else
            {
                result.Success = false;
                result.ErrorMessage = string.Format(CultureInfo.InvariantCulture, "{0} has bad setting: {1}", key, value);
            }
        }

        /// <summary>
        /// The default part colour comes as three options, ".R", ".G" and ".B" (0 to 1); it is set
        /// only when all three are given.
        /// </summary>
        private static void ApplyDefaultPartColor(ListDictionary optionSettings, ImportOptions import, IOutputArgs result)
        {
            string key = ImportKeyPrefix + "DefaultPartColor";
            float[] rgb = new float[3];
            string[] channels = { ".R", ".G", ".B" };
            for (int i = 0; i < channels.Length; i++)
            {
                object value = optionSettings[key + channels[i]];
                if (value == null)
                {
                    return;
                }
                if (!PreferenceOptionMapper.TryConvert(value, typeof(float), out object channel))
                {
                    result.Success = false;
                    result.ErrorMessage = string.Format(CultureInfo.InvariantCulture, "{0}{1} has bad setting: {2}", key, channels[i], value);
                    return;
                }
                rgb[i] = (float)channel;
            }
            import.DefaultPartColor = new Color4f(rgb[0], rgb[1], rgb[2]);
        }

        /// <summary>
        /// Reads the colour, line font and width a translator sends for a curve: "color" as
        /// "r,g,b" (0 to 1, or 0 to 255 when any channel is above 1), "font" as a
        /// <see cref="LineFont"/> name and "width" as a number. A missing or unreadable entry keeps
        /// its default (the default part colour, continuous, 1).
        /// </summary>
        protected static void AssignColorFontWidthToPrimitiveGroup(System.Collections.Generic.IDictionary<string, string> cfw, out Color4f color, out LineFont font, out float width)
        {
            color = Color4f.DefaultColor;
            font = LineFont.Continuous;
            width = 1f;
            if (cfw == null)
            {
                return;
            }

            if (cfw.TryGetValue("color", out string colorText) && !string.IsNullOrWhiteSpace(colorText))
            {
                string[] parts = colorText.Split(new[] { ',', ' ', ';' }, StringSplitOptions.RemoveEmptyEntries);
                float[] rgb = new float[3];
                bool read = parts.Length >= 3;
                for (int i = 0; read && i < 3; i++)
                {
                    read = float.TryParse(parts[i], NumberStyles.Float, CultureInfo.InvariantCulture, out rgb[i]) && rgb[i] >= 0f;
                }
                if (read)
                {
                    float scale = rgb.Any(c => c > 1f) ? 255f : 1f;
                    color = new Color4f(Math.Min(rgb[0] / scale, 1f), Math.Min(rgb[1] / scale, 1f), Math.Min(rgb[2] / scale, 1f));
                }
            }

            if (cfw.TryGetValue("font", out string fontText) && Enum.TryParse(fontText, true, out LineFont readFont) && Enum.IsDefined(typeof(LineFont), readFont))
            {
                font = readFont;
            }

            if (cfw.TryGetValue("width", out string widthText) && float.TryParse(widthText, NumberStyles.Float, CultureInfo.InvariantCulture, out float readWidth) && readWidth > 0f)
            {
                width = readWidth;
            }
        }

        /// <summary>
        /// The options of a step, as given to <see cref="SetNamedOptions"/>, seen as the
        /// arguments the preference mapper reads.
        /// </summary>
        private sealed class ListDictionaryOptions : IArgsWithOptions
        {
            private readonly ListDictionary options;

            public ListDictionaryOptions(ListDictionary options)
            {
                this.options = options;
            }

            public int OptionsCount => options.Count;

            public object GetOption(string key) => options[key];

            public void SetOption(string key, object value) => options[key] = value;

            public bool HasOption(string key) => options.Contains(key);

            public void RemoveOption(string key) => options.Remove(key);

            public ListDictionary GetOptionsListDictionary() => options;
        }
    }
}
