namespace Selmevex.Core.Workstation
{
  using System;
  using System.Collections.Generic;
  using System.IO;
  using System.Linq;
  using System.Reflection;
  using Selmevex.Core.Component.UI.Implementation.CommonControls;
  using Selmevex.Core.Component.UI.Interfaces.DataObjects;
  using Selmevex.Core.Framework.CommandSets;
  using Selmevex.Core.Framework.Factory;
  using Selmevex.Core.Framework.Formats;
  using Selmevex.Core.Framework.Preferences;
  using Selmevex.Core.Framework.Utility;

  /// <summary>
  /// Class manages operation commands parameters functionality
  /// </summary>
  [Obfuscation(Exclude = true)]
  public abstract class ImportExportCommandArgsBuilder : IImportExportCommandArgsBuilder
  {
    /// <summary>
    /// When true, the dialog is skipped and only the options window of the first format is shown,
    /// against a sample file name.
    /// </summary>
    private readonly bool showSettingsOnly;

    private IFileImportExportView view;
    /// <summary>
    /// Holds the preferences returned by the first options window opened during one
    /// BuildNewCommandArgs call, and is reset to null at the start of each call.
    /// </summary>
    private ICoreApplicationSettings originalFormatSettings;

    private readonly IFormat[] formats;

    /// <summary>
    /// Initializes a new instance of the <see cref="ImportExportCommandArgsBuilder" /> class
    /// </summary>
    protected ImportExportCommandArgsBuilder(bool isServerPublishing, bool showSettingsOnly)
    {
      this.showSettingsOnly = showSettingsOnly;

      // Bit 32 of the group type splits server publishing formats from file formats, so each
      // builder sees only one of the two sets, never both.
      var search = isServerPublishing ? 32u : 0u;
      this.formats = CoreToolkitFactory.Instance.GetAllFormats().Where(f => (f.GetFormatGroupType() & 32u) == search).ToArray();
    }

    /// <summary>
    /// get data import/export method
    /// </summary>
    public abstract FileDirection Direction { get; }

    /// <summary>
    /// Gets or sets the view used to obtain information about command arguments.
    /// </summary>
    public IFileImportExportView View
    {
      get => this.view;

      set
      {
        // The old view is unhooked before the swap, so a replaced view can no longer raise
        // ShowSettings into this builder.
        if (this.view != null)
        {
          this.view.ShowSettings -= this.view_ShowSettings;
        }

        this.view = value;

        if (this.view != null)
        {
          // The direction is pushed into every view that is assigned, because ShowSettings later
          // reads it from the view to pick the options window title.
          this.view.Direction = this.Direction;
          this.view.ShowSettings += this.view_ShowSettings;
        }
      }
    }

    /// <summary>
    /// Builds and returns a command arguments based on the sub-classes implementation.
    /// </summary>
    /// <param name="allow3DFormats">if true, includes MBE formats in the current world</param>
    /// <param name="allowNon3DFormats">if true, includes Non MBE formats in the current world</param>
    /// <returns>A <see cref="IImportExportCmdArgs" /> instance.</returns>
    public IImportExportCmdArgs BuildNewCommandArgs(bool allow3DFormats, bool allowNon3DFormats)
    {
      this.originalFormatSettings = null;

      if (this.View == null)
      {
        // A dialog is created only when no view has been assigned, so a view injected earlier is
        // reused across calls.
        this.View = new ImportExportFileDialog { BrowseOnShow = true };
      }

      this.View.DefaultDirectoryLocation = this.DefaultDirectoryLocation;

      // Args are rebuilt on every call, so options chosen in an options window opened from the
      // dialog belong to this call only.
      this.Args = this.CreateFreshArgs();

      IEnumerable<IFormat> validFormats;
      if (allow3DFormats && allowNon3DFormats)
      {
        validFormats = this.formats;
      }
      else if (allow3DFormats)
      {
        // With only 3D formats allowed, a format is kept when bit 8 or bit 16 is set (8 | 16 =
        // 24), which are the same bits GetFileExtensions tests for import and export.
        validFormats = this.formats.Where(f => (f.GetFormatGroupType() & 24u) != 0);
      }
      else if (allowNon3DFormats)
      {
        validFormats = this.formats.Where(f => (f.GetFormatGroupType() & 64u) != 0);
      }
      else
      {
        // With neither kind allowed, the filter holds only the "All files" entry.
        validFormats = new IFormat[0];
      }

      this.View.FileNameFilter = GetFilter(this.Direction, validFormats);

      if (this.showSettingsOnly)
      {
        // This takes the first format of the whole list, not of validFormats, and throws if the
        // list is empty or the format has no export extensions.
        this.View.FullPaths = new[] { "sample" + this.formats.First().GetExportSupportedFileExtensions().First() };
        this.View.InitializeFilterIndex(null);

        // A null result means the options window was cancelled or no format matched the sample
        // name.
        if (!this.ShowSettingsForSelectedFormat())
        {
          return null;
        }

        this.Args.Filename = "MBEWeb";
      }
      else
      {
        // Starting from an empty name keeps the dialog from offering a stale or foreign file name.
        this.View.FullPaths = new[] { string.Empty }; // initialize to empty so we don't default to an exteral or bad filename
        var informationFromUser = this.View.GetInformationFromUser(null);
        if (informationFromUser != ImportExportChoice.OK)
        {
          return null;
        }

        this.Args.Filename = this.View.FullPaths[0];
      }
    
      // A failed match is not fatal: the error is shown and the args go on with
      // FormatId.InvalidId.
      var format = FindMatchingFormat(this.Direction, this.View.FullPaths[0], this.View.SelectedFileTypeEntry, out var errorMessage, this.formats);
      if (!string.IsNullOrEmpty(errorMessage))
      {
        this.View.ShowError(errorMessage);
      }

      this.Args.SpecifiedFormatId = format != null ? format.Id : FormatId.InvalidId;

      try
      {
        // The next dialog opens where this file was picked. Names without a usable directory, such
        // as "MBEWeb", leave the old location in place.
        this.DefaultDirectoryLocation = Path.GetDirectoryName(this.Args.Filename);
      }
      catch (ArgumentException)
      {
        // ignore
      }
      catch (PathTooLongException)
      {
        // ignore
      }

      // Preferences are only added when nothing filled the options first, for example an options
      // window opened from the dialog.
      if (this.Args.OptionsCount == 0)
      {
        this.SetDefaultOptions(this.Args, format);
      }

      return this.Args;
    }

    /// <summary>
    /// Subclasses must add any preferences from format settings to new args
    /// </summary>
    /// <param name="format"></param>
    /// <param name="args"></param>
    protected abstract void AddOptionsFromPreferences(ICadFileFormat format, IImportExportCmdArgs args);

    /// <summary>
    /// Implementing classes to provide format specific implementation of import/export commands
    /// </summary>
    protected abstract IImportExportCmdArgs CreateFreshArgs();

    private void SetDefaultOptions(IImportExportCmdArgs argsToModify, IFormat format)
    {
      if (format is ICadFileFormat cadFileFormat)
      {
        this.AddOptionsFromPreferences(cadFileFormat, argsToModify);
      }
    }

    private void view_ShowSettings(object sender, EventArgs e) => this.ShowSettingsForSelectedFormat();

    private bool ShowSettingsForSelectedFormat()
    {
      // This reads the field and not View, so it runs only after a view has been assigned.
      var targetFormat = FindMatchingFormat(this.Direction, this.view.FullPaths[0], this.view.SelectedFileTypeEntry, out _, this.formats) as ICadFileFormat;
      if (targetFormat == null)
      {
        return false;
      }

      return this.ShowSettings(targetFormat);
    }

    private bool ShowSettings(ICadFileFormat targetFormat)
    {
      var controller = new OptionsController(targetFormat, this.view.Direction);

      // With Save the title reads "<name> Publishing Options"; with Open it reads "<name>
      // Options".
      var extension = this.view.Direction == FileDirection.Save ? " Publishing" : "";
      var newPrefs = controller.UpdateCommandArgs(this.Args, string.Format(System.Globalization.CultureInfo.CurrentCulture, "{0}{1} Options", targetFormat.GetPopularName(), extension));

      if (this.originalFormatSettings == null)
      {
        this.originalFormatSettings = newPrefs;
      }

      return controller.OkToApplyChanges;
    }

    /// <summary>
    /// Adds the default options from the format preferences to the given args
    /// </summary>
    /// <param name="argsToModify">the args to modify</param>
    public void SetDefaultOptions(IImportExportCmdArgs argsToModify)
    {
      // Lookup order: the stored format id first, then the file name, then the first name of a
      // multi-file encoded string.
      string errorMessage = null;
      var fileName = argsToModify.Filename;
      var format = this.formats.FirstOrDefault(f => f.Id == argsToModify.SpecifiedFormatId) as ICadFileFormat;
      if (format == null)
      {
        format = FindMatchingFormat(this.Direction, fileName, null, out errorMessage, this.formats) as ICadFileFormat;
      }

      if(format == null && MultiFilenameHelpers.IsMultiFileEncodedString(argsToModify.Filename))
      {
        var filenames = MultiFilenameHelpers.DecodeMultipleFilenames(argsToModify.Filename);
        format = FindMatchingFormat(this.Direction, filenames[0], null, out errorMessage, this.formats) as ICadFileFormat;
      }

      if (!string.IsNullOrEmpty(errorMessage))
      {
        this.view.ShowError(errorMessage);
      }

      if (format != null)
      {
        this.AddOptionsFromPreferences(format, argsToModify);
      }
    }

    /// <summary>
    /// Method to find format based on method and selection
    /// </summary>
    /// <param name="direction">import or export</param>
    /// <param name="fileName">file name</param>
    /// <param name="selectedFileTypeEntry">selected file type entry</param>
    /// <param name="errorMessage">error message</param>
    /// <param name="formats">formats to match against</param>
    /// <returns>found file fomat</returns>
    public static IFormat FindMatchingFormat(FileDirection direction, string fileName, string selectedFileTypeEntry, out string errorMessage, IEnumerable<IFormat> formats)
    {
      var formatPopularName = string.Empty;
      if (selectedFileTypeEntry != null)
      {
        // A file type entry such as "Name (*.ext)" yields "Name". An entry without " (" is used
        // whole.
        var formatNames = selectedFileTypeEntry.Split(new[] { " (" }, StringSplitOptions.None);
        if (formatNames.Length != 0)
        {
          formatPopularName = formatNames[0];
        }
      }

      errorMessage = string.Empty;

      // A path that names only a folder matches no format and sets no error.
      if (Directory.Exists(fileName) && !File.Exists(fileName))
      {
        return null;
      }

      if (direction == FileDirection.Open)
      {
        return FindMatchingImportFormat(fileName, formatPopularName, out errorMessage, formats);
      }

      // Save command
      return FindMatchingExportFormat(fileName, formatPopularName, formats);
    }

    private static IFormat FindMatchingExportFormat(string fileName, string formatPopularName, IEnumerable<IFormat> formats)
    {
      if (fileName == null)
      {
        return null;
      }

      // The format the user picked takes priority, but only if it accepts the extension. Otherwise
      // the first format that accepts it is used.
      foreach (var format in formats.Where(format => format.GetPopularName() == formatPopularName))
      {
        // If we're trying to save a format with a select file type and
        // that file type supports the user's desired extension, use that format.
        if (format.CanHandleExportFile(fileName))
        {
          return format;
        }
      }

      return formats.FirstOrDefault(format => format.CanHandleExportFile(fileName));
    }

    private static IFormat FindMatchingImportFormat(string fileNameOrEncodedFilenames, string formatPopularName, out string errorMessage, IEnumerable<IFormat> formats)
    {
      errorMessage = string.Empty;

      if (fileNameOrEncodedFilenames == null)
      {
        return null;
      }

      // The keys are the whole messages, so the same failure reported twice is kept once.
      var errors = new Dictionary<string, bool>();
      var filenamesToCheck = MultiFilenameHelpers.IsMultiFileEncodedString(fileNameOrEncodedFilenames)
        ? MultiFilenameHelpers.DecodeMultipleFilenames(fileNameOrEncodedFilenames)
          .Select(fnai => fnai)
        : new[] { fileNameOrEncodedFilenames };

      // Each file is tried in turn and the first hit wins. Within a file the order is: the format
      // picked by the user, then a ready format whose name contains "Advanced", then any other
      // ready format except the generic importer.
      foreach (var fn in filenamesToCheck)
      {
        // if the user has selected a certain file format in the Open dialog,
        // then we need to make way for it to import the file.
        foreach (var format in formats.Where(format => format.GetPopularName() == formatPopularName && SupportsImportFile(fn, format, ref errors)))
        {
          return format;
        }

        foreach (var format in formats.Where(format => format.GetPopularName().Contains("Advanced") && SupportsImportFile(fn, format, ref errors) && IsReadyForUse(format)))
        {
          return format;
        }

        foreach (var format in formats.Where(format => format.Id != FormatIds.GenericFileImportFileFormat && SupportsImportFile(fn, format, ref errors) && IsReadyForUse(format)))
        {
          return format;
        }
      }

      // Build error message from the exceptions thrown in SupportsImportFile
      if (errors.Count > 0)
      {
        // The messages are joined with no separator, since each one already ends with a line
        // break.
        errorMessage = errors.Keys.Aggregate(string.Empty, (current, key) => current + key);
      }

      return null;
    }

    private static bool IsReadyForUse(IFormat format)
    {
      if (!(format is ICadFileFormat cadFormat))
      {
        return false;
      }

      return cadFormat.IsReadyForUse();
    }

    private static bool SupportsImportFile(string fileName, IFormat format, ref Dictionary<string, bool> errors)
    {
      try
      {
        // An exception from a format counts as "cannot handle" and is recorded, so one faulty
        // format never stops the search.
        return format.CanHandleImportFile(fileName);
      }
      catch (Exception ex)
      {
        errors[string.Format("Unable to determine if format '{0}' can handle file '{1}'. {2}\r\n", format.GetPopularName(), fileName, ex.Message)] = true;
      }

      return false;
    }

    #region get filter string method

    /// <summary>
    /// Method gets a filter string
    /// </summary>
    /// <param name="direction">import/export</param>
    /// <param name="formats">The targeted formats</param>
    /// <returns>filter string</returns>
    public static string GetFilter(FileDirection direction, IEnumerable<IFormat> formats)
    {
      // Only the Open direction gets the combined first entry. The text in brackets is fixed, and
      // the pattern after it is built from the real extensions.
      var allImportable = direction == FileDirection.Open ? "All Importable Types (*.x_t;*.pdf;*.jt;...)|" : null;
      var fileExts = new List<KeyValuePair<IFormat, string>>();

      foreach (var format in formats)
      {
        fileExts.AddRange(GetFileExtensions(format, direction).Select(fileExt => new KeyValuePair<IFormat, string>(format, fileExt)));
      }

      fileExts.Sort(CompareFileExtensions);

      var filter = string.Empty;
      foreach (var fileExt in fileExts)
      {
        // Each extension gets its own "Name (*.ext)|*.ext|" pair, so a format with two extensions
        // shows up twice.
        filter += string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0} (*{1})|*{2}|", fileExt.Key.GetPopularName(), fileExt.Value, fileExt.Value);
      }

      if (allImportable != null)
      {
        // Distinct keeps an extension shared by two formats from being listed twice in the
        // combined pattern.
        foreach (var extension in fileExts.Select(p => p.Value).Distinct())
        {
          allImportable += string.Format(System.Globalization.CultureInfo.InvariantCulture, "*{0};", extension);
        }
      }

      filter += "All files (*.*)|*.*";

      // The result looks like "All Importable Types (...)|*.pdf;*.jt;|Name (*.pdf)|*.pdf|...|All
      // files (*.*)|*.*".
      return allImportable == null ? filter : $"{allImportable}|{filter}";
    }

    private static IEnumerable<string> GetFileExtensions(IFormat format, FileDirection direction)
    {
      if (direction == FileDirection.Open)
      {
        // Extensions are listed only for formats that have the import bit (8) or export bit (16)
        // and hold the matching read or write licence.
        if ((format.GetFormatGroupType() & 8u) != 0 && format.ReadLicensed)
        {
          return format.GetImportSupportedFileExtensions();
        }
      }
      else
      {
        if ((format.GetFormatGroupType() & 16u) != 0 && format.WriteLicensed)
        {
          return format.GetExportSupportedFileExtensions();
        }
      }

      return new List<string>();
    }

    /// <summary>
    /// Sort order: .pdf entries first, then the extensions of a single format alphabetically, and
    /// between different formats by popular name, ignoring case.
    /// </summary>
    private static int CompareFileExtensions(KeyValuePair<IFormat, string> x, KeyValuePair<IFormat, string> y)
    {
      // Move pdf file format to the front of the list
      if (x.Value == ".pdf" && y.Value != ".pdf")
      {
        return -1;
      }

      if (y.Value == ".pdf" && x.Value != ".pdf")
      {
        return 1;
      }

      // Don't bother to resolve priority of file extensions
      if (x.Key == y.Key)
      {
        return string.Compare(x.Value, y.Value, StringComparison.OrdinalIgnoreCase);
      }

      // Two formats match for this file extension, we can't properly resolve this currently
      // so just order alphabetically
      return string.Compare(x.Key.GetPopularName(), y.Key.GetPopularName(), StringComparison.OrdinalIgnoreCase);
    }

    #endregion

    /// <summary>
    /// Gets or sets the default directory location.
    /// </summary>
    public string DefaultDirectoryLocation { get; set; }

    private IImportExportCmdArgs Args { get; set; }
  }
}
