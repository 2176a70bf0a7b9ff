using System;
using Selmevex.Core.Component.UI.Interfaces.DataObjects;

namespace Selmevex.Core.Framework.Utility
{
    /// <summary>The file dialog of an import or export: the files, the filter and the type the user chose.</summary>
    public interface IFileImportExportView
    {
        /// <summary>Whether the dialog opens or saves, imports or exports.</summary>
        FileDirection Direction { get; set; }

        string DefaultDirectoryLocation { get; set; }

        /// <summary>The file type filter (dialog filter syntax).</summary>
        string FileNameFilter { get; set; }

        /// <summary>The chosen files; the first is the one used.</summary>
        string[] FullPaths { get; set; }

        /// <summary>The filter entry (file type) the user chose.</summary>
        string SelectedFileTypeEntry { get; }

        /// <summary>Asks for the settings of the chosen format.</summary>
        event EventHandler ShowSettings;

        /// <summary>Selects the filter entry (null: the one matching the first file).</summary>
        void InitializeFilterIndex(string fileTypeEntry);

        /// <summary>Shows the dialog; OK when the user chose a file.</summary>
        ImportExportChoice GetInformationFromUser(object owner);

        void ShowError(string errorMessage);
    }
}
