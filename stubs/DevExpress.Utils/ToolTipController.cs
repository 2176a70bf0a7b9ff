// Stand-in for the vendor utility library's hint controller (DevExpress.Utils.ToolTipController);
// only the members the tree control calls: a hint shown at the pointer over a plain tool tip.
using System.Windows.Forms;

namespace DevExpress.Utils
{
    /// <summary>
    /// Shows and hides a hint next to the mouse pointer.
    /// </summary>
    public class ToolTipController
    {
        private readonly ToolTip toolTip = new ToolTip();
        private Control shownOn;

        public void ShowHint(string text)
        {
            var form = Form.ActiveForm;
            if (form == null || string.IsNullOrEmpty(text))
            {
                return;
            }
            shownOn = form;
            var point = form.PointToClient(Cursor.Position);
            toolTip.Show(text, form, point.X + 16, point.Y + 16);
        }

        public void HideHint()
        {
            if (shownOn != null)
            {
                toolTip.Hide(shownOn);
                shownOn = null;
            }
        }
    }
}
