/*
 * Resolves the file format for an import or export workspace item, and handles the user's actions
 * on it: editing the format's options, opening the output, browsing for a new file and rewriting
 * stored paths. FindExportFormat is shared by Edit, Open, Browse and UpdateSecondaryPaths. It
 * first tries the format id stored in the item's command args. If that fails, it takes the first
 * ready format whose import or export check accepts the preprocessed filename. A filename field
 * may pack several paths into one encoded string, which MultiFilenameHelpers decodes and
 * re-encodes. UpdateSecondaryPaths copies the args into the format's preference object, walks it
 * with the nested visitor to rewrite filename values through a caller-supplied function, then
 * copies the preferences back into the args.
 */
using System.Linq;

namespace Selmevex.Core.Workstation.Controllers
{
    /// <summary>
    /// Provides a common base class for Import and Export Strategies that deal with files
    /// </summary>
    public abstract class FileStrategy : WorkspaceItemStrategy
    {
        ///<summary>AppController</summary>
        protected readonly Selmevex.Core.Workstation.Interfaces.ICadBaseController AppController;
        /// <summary>
        /// Chooses between the import and export variants everywhere: the filename check in format
        /// lookup, the preference set, the option flags in Edit and the browse dialog's direction.
        /// </summary>
        readonly Selmevex.Core.Component.UI.Interfaces.DataObjects.FileDirection fileDirection;
        /// <summary>
        /// Read only by Browse, which passes it to FindMatchingFormat; FindExportFormat and the
        /// dialog filter query the toolkit factory's format list instead.
        /// </summary>
        readonly System.Collections.Generic.IEnumerable<Selmevex.Core.Framework.Formats.IFormat> allFormats;

        ///<summary>FileStrategy</summary>
        protected FileStrategy(Selmevex.Core.Workstation.Interfaces.ICadBaseController appController, Selmevex.Core.Component.UI.Interfaces.DataObjects.FileDirection fileDirection, Selmevex.Core.Component.UI.Interfaces.DataObjects.WorkspaceItem item, Selmevex.Core.Framework.Documents.Script.ICadScriptDocument recipe, Selmevex.Core.Framework.Documents.IScriptDocument commandContainer, Selmevex.Core.Framework.CommandSets.IUserInputService userInputService, System.Collections.Generic.IEnumerable<Selmevex.Core.Framework.Formats.IFormat> allFormats)
            : base(item, recipe, commandContainer, userInputService)
        {
            this.AppController = appController;
            this.fileDirection = fileDirection;
            this.allFormats = allFormats;
        }

        /// <summary>
        /// Start Options Edit
        /// </summary>
        public override void Edit()
        {
            // The cast assumes the item's CommandArgs implement IImportExportCmdArgs; any other
            // args type throws InvalidCastException here, and the same holds in Open, Browse,
            // PrimaryPath and UpdateSecondaryPaths.
            var args = (Selmevex.Core.Framework.CommandSets.IImportExportCmdArgs)Item.CommandArgs;
            var format = FindExportFormat(args);

            // When neither the stored id nor the filename resolves a format, Edit shows nothing
            // and leaves the args unchanged.
            if (format != null)
            {
                if (format.Id == Selmevex.Core.Framework.Utility.FormatIds.MBEWebFormat)
                {
                    // The MBE web format is edited through its publishing window rather than the
                    // generic options dialog, so its export options are first converted into a
                    // preferences object the window can work on.
                    var mbeWp = (Selmevex.Core.Component.UI.Interfaces.DataObjects.IMBEWebExportPreferences)format.GetApplicationSettingsFromExportOptions(args);

                    MBEWebPublishingViewModel viewModel;
                    bool? userClickedOk;

                    // The window is opened with FinishWithoutPublish and a "Done" button label;
                    // the nullable result is only trusted when it is explicitly true, so a null or
                    // false result leaves the args untouched.
                    viewModel = Selmevex.Core.Workstation.LegacyCommands.PublishToMBEWebCommand.ShowMbeWebPublishingWindow(this.AppController.CadDocument, this.UserInputService, mbeWp, Selmevex.Core.Workstation.LegacyCommands.PublishToMBEWebCommand.DefaultCreateMBEWebExportPreferencesFunc(), Selmevex.Core.Workstation.LegacyCommands.PublishToMBEWebCommand.DefaultCreateWindowFunc(), Selmevex.Core.Workstation.LegacyCommands.PublishToMBEWebCommand.DefaultCreateUploaderFunc(), Selmevex.Core.Workstation.LegacyCommands.PublishToMBEWebCommand.DefaultCreateTimerFunc(), Selmevex.Core.Workstation.LegacyCommands.PublishToMBEWebCommand.FinishWithoutPublish, false, "Done", out userClickedOk);

                    // Dialog was just closed
                    if (userClickedOk.HasValue && userClickedOk.Value)
                    {
                        // The view model is copied into the preferences first, and then the
                        // preferences into the args; reversing the order would write back the
                        // values from before the dialog.
                        Selmevex.Core.Workstation.LegacyCommands.PublishToMBEWebCommand.PutViewModelIntoPreferences(viewModel, mbeWp);

                        format.SetExportOptionsFromApplicationSettings(args, mbeWp);
                    }
                }
                else
                {
                    // Import always reports data as available; for export it is true only when a
                    // document exists and reports that data, so a null CadDocument gives false
                    // through the null-conditional comparison.
                    var edges3D = fileDirection == Selmevex.Core.Component.UI.Interfaces.DataObjects.FileDirection.Import || this.AppController.CadDocument?.Has3DData == true;
                    var edgesNon3D = fileDirection == Selmevex.Core.Component.UI.Interfaces.DataObjects.FileDirection.Import || this.AppController.CadDocument?.HasNon3DData == true;

                    // We want to show the full set of export options for the given format
                    // if the relevant geometry has not yet been loaded/edited
                    Selmevex.Core.Framework.Factory.CoreToolkitFactory.Instance.Is3DDataAvailableForPublishing = edges3D;
                    // These flags live on the shared factory singleton, so they must be set before
                    // the OptionsController is built and run, which is when they can take effect.
                    Selmevex.Core.Framework.Factory.CoreToolkitFactory.Instance.IsNon3dDataAvailableForPublishing = edgesNon3D;

                    var optionsController =
                        new OptionsController(
                            format,
                            fileDirection);

                    // The dialog title joins the item's short name and the format's popular name
                    // with two spaces, e.g. ShortName "Item" and popular name "X" give "Item:  X
                    // Options".
                    optionsController.UpdateCommandArgs(
                        args,
                        string.Format(
                            System.Globalization.CultureInfo.CurrentCulture,
                            "{0}:  {1} Options",
                            Item.ShortName,
                            format.GetPopularName()));

                    // Make sure we don't have these settings saved between undos
                    Selmevex.Core.Framework.Factory.CoreToolkitFactory.Instance.Is3DDataAvailableForPublishing = true;
                    // Both flags are put back to true once the dialog returns, so a later use of
                    // the singleton does not inherit this item's values.
                    Selmevex.Core.Framework.Factory.CoreToolkitFactory.Instance.IsNon3dDataAvailableForPublishing = true;
                }
            }
        }

        /// <summary>
        /// Used for import as well as export despite its name. A stored id that is unknown or not
        /// an ICadFileFormat gives null from the cast and falls through to the filename search; the
        /// result is null when nothing matches.
        /// </summary>
        Selmevex.Core.Framework.Formats.ICadFileFormat FindExportFormat(Selmevex.Core.Framework.CommandSets.IImportExportCmdArgs args)
        {
            var format = Selmevex.Core.Framework.Factory.CoreToolkitFactory.Instance.GetFormat(
                args.SpecifiedFormatId) as Selmevex.Core.Framework.Formats.ICadFileFormat;

            if (format == null)
            {
                // The fallback reads the filename from PreprocessedArgs, not from
                // Item.CommandArgs, so it matches against the processed path.
                var fileName = ((Selmevex.Core.Framework.CommandSets.IImportExportCmdArgs)PreprocessedArgs).Filename;

                format = Selmevex.Core.Framework.Factory.CoreToolkitFactory.Instance.GetAllFormats().OfType<Selmevex.Core.Framework.Formats.ICadFileFormat>().FirstOrDefault(
                        f =>
                        {
                            // A format whose check throws is treated as a non-match so one failing
                            // format cannot stop the search; when several formats match, the order
                            // of GetAllFormats decides the winner.
                            try
                            {
                                if (this.fileDirection == Selmevex.Core.Component.UI.Interfaces.DataObjects.FileDirection.Import)
                                {
                                    return f.CanHandleImportFile(fileName) && f.IsReadyForUse();
                                }

                                return f.CanHandleExportFile(fileName) && f.IsReadyForUse();
                            }
                            catch
                            {
                                return false;
                            }
                        });
            }

            return format;
        }

        /// <summary>
        /// Start File Import or Export
        /// </summary>
        public override void Open()
        {
            var format = FindExportFormat((Selmevex.Core.Framework.CommandSets.IImportExportCmdArgs)Item.CommandArgs);

            var fileName = ((Selmevex.Core.Framework.CommandSets.IImportExportCmdArgs)PreprocessedArgs).Filename;

            // A multi-file string holding exactly one name is treated as that single file. With
            // two or more names the folder of the first is opened; with none, nothing opens.
            if (Selmevex.Core.Framework.Utility.MultiFilenameHelpers.IsMultiFileEncodedString(fileName))
            {
                var filenames = Selmevex.Core.Framework.Utility.MultiFilenameHelpers.DecodeMultipleFilenames(fileName);
                if (filenames.Count == 1)
                {
                    fileName = filenames[0];
                }
                else
                {
                    if (filenames.Count > 0)
                    {
                        this.Open(filenames[0]);    // Request opening a directory containing the first filename.
                    }

                    return;
                }
            }

            // A null format skips this check and takes the common path, which opens the file
            // itself.
            if (format != null
                && (format.Id == Selmevex.Core.Framework.Utility.FormatIds.BmpExportFileFormat
                || format.Id == Selmevex.Core.Framework.Utility.FormatIds.GifExportFileFormat
                || format.Id == Selmevex.Core.Framework.Utility.FormatIds.JpegExportFileFormat
                || format.Id == Selmevex.Core.Framework.Utility.FormatIds.PngExportFileFormat
                || format.Id == Selmevex.Core.Framework.Utility.FormatIds.TiffExportFileFormat
                || format.Id == Selmevex.Core.Framework.Utility.FormatIds.WmvFileFormat))
            {
                // these formats may produce more than one output file,
                // so we always show the containing directory, rather than selecting the file in that directory.
                this.Open(fileName);
                return;
            }

            // The common case
            this.OpenFile(fileName);
        }

        /// <summary>
        /// Opens the folder that contains the given path. ArgumentException and
        /// PathTooLongException from the directory lookup or from OpenFile are swallowed, so an
        /// unusable path opens nothing and raises no error.
        /// </summary>
        private void Open(string fileName)
        {
            try
            {
                OpenFile(System.IO.Path.GetDirectoryName(fileName));
            }
            catch (System.ArgumentException)
            {
            }
            catch (System.IO.PathTooLongException)
            {
            }
        }

        /// <summary>
        /// Request a file browse against this action.
        /// </summary>
        public override void Browse()
        {
            var cmdArgs = (Selmevex.Core.Framework.CommandSets.IImportExportCmdArgs)Item.CommandArgs;

            var format = this.FindExportFormat(cmdArgs);
            // Browse starts from the filename stored in the item's args, unlike Open, which uses
            // the preprocessed filename.
            var encodedFileNames = cmdArgs.Filename;

            var initialFilenames = Selmevex.Core.Framework.Utility.MultiFilenameHelpers.IsMultiFileEncodedString(encodedFileNames)
                ? Selmevex.Core.Framework.Utility.MultiFilenameHelpers.DecodeMultipleFilenames(encodedFileNames)
                : new System.Collections.Generic.List<string> { encodedFileNames };

            // Set when any initial path had to be made absolute. The chosen paths are then turned
            // back into relative ones, so the stored form matches what was there. The lambda sets
            // it while ToArray enumerates.
            bool restoredAnySource = false;
            string[] initialFullPaths = initialFilenames.Select(e =>
                {
                    var r = Selmevex.Core.Framework.Utility.RelativePathHelper.GetAbsolutePath(e, out var restored);
                    if (restored)
                    {
                        restoredAnySource = true;
                    }
                    return r;
                })
                                                .ToArray();

            // With no resolved format the dialog shows no popular name and allows single selection
            // only; multi-select needs a format that supports multiple files.
            var fileDialog = new Selmevex.Core.Component.UI.Implementation.CommonControls.ImportExportFileDialog
            {
                Direction = fileDirection,

                FileNameFilter = ImportExportCommandArgsBuilder.GetFilter(fileDirection, Selmevex.Core.Framework.Factory.CoreToolkitFactory.Instance.GetAllFormats()),
                FullPaths = initialFullPaths,

                FormatPopularName = format?.GetPopularName(),
                MultiSelect = format?.SupportsMultipleFiles() ?? false
            };

            // The args change only when the dialog reports success; a cancelled browse leaves
            // filename, format id and the project-saved variable as they were.
            if (fileDialog.DoFileBrowseDialog())
            {
                string statusMessage;
                // The format is found again from the first chosen path and the file-type entry
                // picked in the dialog, because the user may have switched to a different format.
                format = ImportExportCommandArgsBuilder.FindMatchingFormat(fileDirection, fileDialog.FullPaths[0], fileDialog.SelectedFileTypeEntry, out statusMessage, allFormats) as Selmevex.Core.Framework.Formats.ICadFileFormat;

                var encodedByUser = Selmevex.Core.Framework.Utility.MultiFilenameHelpers.EncodeMultipleFilenamesFromUserText(
                    cmdArgs,
                    Selmevex.Core.Framework.Utility.MultiFilenameHelpers.FormatFilenameTextForUserPresentation(fileDialog.FullPaths.Select(e => restoredAnySource ? Selmevex.Core.Framework.Utility.RelativePathHelper.GetRelativePath(e) : e).ToArray()),
                    encodedFileNames);

                // The user-facing text is re-encoded against the old encoded value, so multi-file
                // args keep their encoded form.
                cmdArgs.Filename = encodedByUser;

                // When no format matched, InvalidId is stored, and later FindExportFormat calls
                // fall back to matching by filename.
                cmdArgs.SpecifiedFormatId = format?.Id ?? Selmevex.Core.Framework.Formats.FormatId.InvalidId;

                if (!string.IsNullOrEmpty(statusMessage))
                {
                    this.UserInputService.ShowErrorMessage(statusMessage);
                }

                // Marks the project as unsaved through a variable on the command container.
                this.CommandContainer.SetVariable("IsProjectSaved", false);
            }
        }

        /// <inheritdoc/>
        public override string PrimaryPath
        {
            // Gets and sets the raw filename field, which may be a multi-file encoded string
            // rather than a single path.
            get => ((Selmevex.Core.Framework.CommandSets.IImportExportCmdArgs)Item.CommandArgs).Filename;

            set => ((Selmevex.Core.Framework.CommandSets.IImportExportCmdArgs)Item.CommandArgs).Filename = value;
        }

        /// <inheritdoc/>
        public override void UpdateSecondaryPaths(System.Func<string, string> pathUpdater)
        {
            var args = (Selmevex.Core.Framework.CommandSets.IImportExportCmdArgs)Item.CommandArgs;
            var format = FindExportFormat(args);

            if (format == null)
            {
                // Without a resolved format there is no preference object to walk, so no secondary
                // paths are rewritten.
                return;
            }

            var options = fileDirection == Selmevex.Core.Component.UI.Interfaces.DataObjects.FileDirection.Import ? format.ImportPreferences : format.ExportPreferences;

            // The preference object is filled from the args before the visit, so the visitor sees
            // the item's current values rather than stale ones.
            Selmevex.Core.Framework.Formats.PreferenceOptionMapper.SetPreferencesFromOptions(args, options);

            // Visit the preference object, updating any filename strings
            options.AcceptVisitor(args.ActionInfo, format.Id, new recipeVisitor(pathUpdater));

            // Put the preference back into the action arguments
            Selmevex.Core.Framework.Formats.PreferenceOptionMapper.SetOptionsFromPreferences(args, options);
        }
        /// <summary>
        /// Rewrites each filename the preference walk reports through the supplied updater; array
        /// and simple preferences that are not filenames are left unchanged.
        /// </summary>
        class recipeVisitor : Selmevex.Core.Framework.CommandSets.IRecipeVisitor
        {
            readonly System.Func<string, string> actionSpecificPathUpdater;

            public recipeVisitor(System.Func<string, string> pathUpdater) => this.actionSpecificPathUpdater = pathUpdater;

            public void VisitImportExportAction(Selmevex.Core.Framework.Utility.ActionInfo aid, Selmevex.Core.Framework.Formats.FormatId id, string fileName, System.Action<string> fileNameSetter)
            {
                // An encoded multi-file value is decoded, each name mapped, and the list encoded
                // again, so the updater only ever receives single paths.
                if (Selmevex.Core.Framework.Utility.MultiFilenameHelpers.IsMultiFileEncodedString(fileName))
                {
                    var encodedUpdatedFileNames = Selmevex.Core.Framework.Utility.MultiFilenameHelpers.EncodeMultipleFilenames(
                        Selmevex.Core.Framework.Utility.MultiFilenameHelpers.DecodeMultipleFilenames(fileName)
                            .Select(e => AdaptFilename(e)).ToList());
                    fileNameSetter(encodedUpdatedFileNames);
                }
                else
                {
                    fileNameSetter(actionSpecificPathUpdater(fileName));
                }
            }
            public void VisitFilenamePreference(Selmevex.Core.Framework.Utility.ActionInfo aid, Selmevex.Core.Framework.Formats.FormatId id, Selmevex.Core.Framework.Preferences.PreferenceKeyAttribute key, string preference, System.Action<string> setFileName)
            {
                setFileName(actionSpecificPathUpdater(preference));
            }

            public void VisitArrayOfFilenamesPreference(Selmevex.Core.Framework.Utility.ActionInfo aid, Selmevex.Core.Framework.Formats.FormatId id, Selmevex.Core.Framework.Preferences.PreferenceKeyAttribute key, System.Collections.Generic.IEnumerable<string> preference, System.Action<System.Collections.Generic.IEnumerable<string>> setFileNames)
            {
                // Embedded PDF attachments take their own adapter so the reserved content name is
                // kept; every other filename array is mapped name by name.
                var updatedFileNames = key == Selmevex.Core.Framework.Utility.SpecialImportExportOptionKeys.PdfEmbeddedFilesKey
                    ? preference.Select(e => AdaptPdfEmbedFilename(e))
                    : preference.Select(e => AdaptFilename(e));
                setFileNames(updatedFileNames);
            }

            /// <summary>
            /// Arrays that are not filenames have nothing to rewrite.
            /// </summary>
            public void VisitArrayPreference(Selmevex.Core.Framework.Utility.ActionInfo aid, Selmevex.Core.Framework.Formats.FormatId id, Selmevex.Core.Framework.Preferences.PreferenceKeyAttribute key, System.Collections.Generic.IEnumerable<string> preference, System.Action<System.Collections.Generic.IEnumerable<string>> setFileNames)
            {

            }
            /// <summary>
            /// Scalar preferences carry no paths, so they are ignored.
            /// </summary>
            public void VisitSimplePreference<A>(Selmevex.Core.Framework.Utility.ActionInfo aid, Selmevex.Core.Framework.Formats.FormatId id, Selmevex.Core.Framework.Preferences.PreferenceKeyAttribute key, A preference, System.Action<A> setter)
            {

            }

            private string AdaptFilename(string name) => actionSpecificPathUpdater(name);

            /// <summary>
            /// The reserved word is returned as it is because it names content rather than a file
            /// path; any other name goes through the updater like a normal filename.
            /// </summary>
            private string AdaptPdfEmbedFilename(string name)
            {
                // PDFEMBED is used to embed attachment in PDF files and, currently, this setting should never be a true full file name
                // but rather the name of the attachment.
                if (name == Selmevex.Core.Framework.Utility.ReservedWords.Pdf3DAndTemplateContentFile)
                {
                    return name;
                }

                return actionSpecificPathUpdater(name);
            }
        }
    }
}
