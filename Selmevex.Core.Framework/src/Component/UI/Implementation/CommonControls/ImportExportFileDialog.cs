using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Selmevex.Core.Component.UI.Interfaces.DataObjects;
using Selmevex.Core.Framework.Utility;

namespace Selmevex.Core.Component.UI.Implementation.CommonControls
{
    /// <summary>
    /// The file dialog of an import, export, open or save: the system open or save dialog with the
    /// formats' filter; the filter entry the user picked tells which format to use.
    /// </summary>
    public class ImportExportFileDialog : IFileImportExportView
    {
        private int filterIndex = 1;

        /// <summary>Asks for the settings of the chosen format (raised by the hosting view).</summary>
        public event EventHandler ShowSettings;

        public FileDirection Direction { get; set; }

        public string DefaultDirectoryLocation { get; set; }

        /// <summary>The file type filter, pairs of "Name (*.ext)|*.ext".</summary>
        public string FileNameFilter { get; set; }

        public string[] FullPaths { get; set; } = new string[0];

        /// <summary>The popular name of the format to preselect in the filter.</summary>
        public string FormatPopularName { get; set; }

        /// <summary>Whether several files may be chosen (open and import only).</summary>
        public bool MultiSelect { get; set; }

        /// <summary>Whether GetInformationFromUser opens the browse dialog straight away.</summary>
        public bool BrowseOnShow { get; set; }

        /// <summary>The description of the filter entry in use, e.g. "Name (*.ext)".</summary>
        public string SelectedFileTypeEntry
        {
            get
            {
                var entries = FilterEntries();
                return filterIndex >= 1 && filterIndex <= entries.Length ? entries[filterIndex - 1] : null;
            }
        }

        /// <summary>
        /// Selects the given filter entry; with null, the entry of the format's popular name, else the
        /// one whose pattern matches the extension of the first file.
        /// </summary>
        public void InitializeFilterIndex(string fileTypeEntry)
        {
            var entries = FilterEntries();
            var patterns = FilterPatterns();
            var index = fileTypeEntry != null ? Array.IndexOf(entries, fileTypeEntry) : -1;
            if (index < 0 && fileTypeEntry == null && !string.IsNullOrEmpty(FormatPopularName))
            {
                index = Array.FindIndex(entries, e => e.StartsWith(FormatPopularName + " (", StringComparison.OrdinalIgnoreCase));
            }
            if (index < 0 && fileTypeEntry == null && FullPaths != null && FullPaths.Length > 0 && !string.IsNullOrEmpty(FullPaths[0]))
            {
                var extension = Path.GetExtension(FullPaths[0]);
                index = Array.FindIndex(patterns, p => p.Split(';').Any(x => string.Equals(Path.GetExtension(x.Trim()), extension, StringComparison.OrdinalIgnoreCase)));
            }
            filterIndex = index >= 0 ? index + 1 : 1;
        }

        /// <summary>Opens the browse dialog when BrowseOnShow is set; OK when the user chose a file.</summary>
        public ImportExportChoice GetInformationFromUser(object owner)
        {
            if (!BrowseOnShow)
            {
                return FullPaths != null && FullPaths.Length > 0 && !string.IsNullOrEmpty(FullPaths[0]) ? ImportExportChoice.OK : ImportExportChoice.Cancel;
            }
            return DoFileBrowseDialog(owner as IWin32Window) ? ImportExportChoice.OK : ImportExportChoice.Cancel;
        }

        /// <summary>Shows the open or save dialog; true with FullPaths and the filter entry set when the user chose.</summary>
        public bool DoFileBrowseDialog()
        {
            return DoFileBrowseDialog(null);
        }

        public void ShowError(string errorMessage)
        {
            MessageBox.Show(errorMessage, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        private bool DoFileBrowseDialog(IWin32Window owner)
        {
            if (filterIndex == 1)
            {
                InitializeFilterIndex(null);
            }
            var opening = Direction == FileDirection.Import || Direction == FileDirection.Open;
            FileDialog dialog = opening ? new OpenFileDialog { Multiselect = MultiSelect, CheckFileExists = true } : new SaveFileDialog { OverwritePrompt = true };
            using (dialog)
            {
                dialog.Filter = FileNameFilter ?? string.Empty;
                dialog.FilterIndex = filterIndex;
                var first = FullPaths != null && FullPaths.Length > 0 ? FullPaths[0] : null;
                if (!string.IsNullOrEmpty(first))
                {
                    dialog.FileName = Path.GetFileName(first);
                    var directory = Path.GetDirectoryName(first);
                    dialog.InitialDirectory = string.IsNullOrEmpty(directory) ? DefaultDirectoryLocation : directory;
                }
                else
                {
                    dialog.InitialDirectory = DefaultDirectoryLocation;
                }
                if (dialog.ShowDialog(owner) != DialogResult.OK)
                {
                    return false;
                }
                FullPaths = dialog.FileNames;
                filterIndex = dialog.FilterIndex;
                return true;
            }
        }

        private string[] FilterEntries()
        {
            var parts = (FileNameFilter ?? string.Empty).Split('|');
            return Enumerable.Range(0, parts.Length / 2).Select(i => parts[2 * i]).ToArray();
        }

        private string[] FilterPatterns()
        {
            var parts = (FileNameFilter ?? string.Empty).Split('|');
            return Enumerable.Range(0, parts.Length / 2).Select(i => parts[2 * i + 1]).ToArray();
        }
    }
}
