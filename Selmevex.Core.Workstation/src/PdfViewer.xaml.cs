namespace Selmevex.Core.Workstation
{
    using System;
    using System.IO;
    using System.Windows;
    using Microsoft.Win32;

    /// <summary>
    /// Shows a PDF document given as bytes in the system's browser control, through a temporary
    /// copy that is deleted when the window closes.
    /// </summary>
    public partial class PdfViewer : Window
    {
        private readonly byte[] pdfData;
        private readonly string tempFileName;

        /// <param name="pdfData">The PDF document.</param>
        /// <param name="readOnly">True hides the button that saves the document to a file.</param>
        public PdfViewer(byte[] pdfData, bool readOnly)
        {
            InitializeComponent();
            this.pdfData = pdfData;
            SaveBar.Visibility = readOnly ? Visibility.Collapsed : Visibility.Visible;
            tempFileName = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".pdf");
            File.WriteAllBytes(tempFileName, pdfData);
            Browser.Navigate(new Uri(tempFileName));
        }

        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new SaveFileDialog { Filter = "PDF files (*.pdf)|*.pdf", DefaultExt = ".pdf" };
            if (dialog.ShowDialog(this) == true)
            {
                File.WriteAllBytes(dialog.FileName, pdfData);
            }
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            Browser.Dispose();
            try
            {
                File.Delete(tempFileName);
            }
            catch (IOException)
            {
                // A browser plug-in still holding the copy leaves it to the temporary folder.
            }
        }
    }
}
