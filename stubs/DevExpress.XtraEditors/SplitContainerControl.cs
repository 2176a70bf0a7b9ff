// Stand-in for the vendor editors library's split container (DevExpress.XtraEditors.SplitContainerControl):
// a plain split container whose SplitterPosition is the first panel's width.
using System.Windows.Forms;

namespace DevExpress.XtraEditors
{
    /// <summary>
    /// Two panels side by side with a movable splitter.
    /// </summary>
    public class SplitContainerControl : SplitContainer
    {
        public int SplitterPosition
        {
            get { return SplitterDistance; }
            set { SplitterDistance = value; }
        }
    }
}
