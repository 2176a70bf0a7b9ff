// Stand-in for the vendor's WPF text editor: a plain text box.
using System.Windows.Controls;

namespace DevExpress.Xpf.Editors
{
    /// <summary>Stand-in: a single-line text editor.</summary>
    public class TextEdit : TextBox
    {
    }
}
