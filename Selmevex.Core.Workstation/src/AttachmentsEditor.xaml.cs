/*
 * Dialog that edits a publication's list of attached files. ChooseAttachments copies the given
 * files into an observable collection bound to the list, the Add and Remove buttons edit that
 * collection, and OK closes with a true result so that a new FileAttachments is built from it.
 */
namespace Selmevex.Core.Workstation
{
    using System.Collections.ObjectModel;
    using System.Windows;
    using Selmevex.Core.Framework.Utility;

    /// <summary>
    /// Lets the user add and remove the files attached to a publication.
    /// </summary>
    public partial class AttachmentsEditor : Window
    {
        private readonly ObservableCollection<string> files = new ObservableCollection<string>();

        public AttachmentsEditor()
        {
            InitializeComponent();
            FilesList.ItemsSource = files;
        }

        /// <summary>Shows the dialog on the given files; the edited list on OK, the given one otherwise.</summary>
        public FileAttachments ChooseAttachments(FileAttachments attachments)
        {
            // Cleared so that the list starts with exactly the given files.
            files.Clear();
            foreach (var file in attachments.Files)
            {
                files.Add(file);
            }
            // Cancel or closing the window returns the passed object itself, unchanged.
            return ShowDialog() == true ? new FileAttachments(files, true) : attachments;
        }

        private void AddButton_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new Microsoft.Win32.OpenFileDialog { Multiselect = true };
            if (dialog.ShowDialog(this) == true)
            {
                foreach (var name in dialog.FileNames)
                {
                    // Skips a path already in the list; the match is an exact, case-sensitive
                    // string comparison.
                    if (!files.Contains(name))
                    {
                        files.Add(name);
                    }
                }
            }
        }

        private void RemoveButton_Click(object sender, RoutedEventArgs e)
        {
            // Removes only the one selected item, and does nothing when no item is selected.
            if (FilesList.SelectedItem is string file)
            {
                files.Remove(file);
            }
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult on a modal WPF window closes it, and ShowDialog then returns
            // true.
            DialogResult = true;
        }
    }
}
