/*
 * Abstracts a modal dialog: bound data, show, result and close.
 */
namespace Selmevex.Core.Workstation
{
    public interface IMBEWebPublishingWindow
    {
        object DataContext { get; set; }

        bool? DialogResult { get; set; }
        bool? ShowDialog();
        void Close();
    }
}
