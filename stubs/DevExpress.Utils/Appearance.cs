// Stand-in for the vendor utility library's cell appearance (DevExpress.Utils.AppearanceObject and
// its options); only the members the Windows Forms controls of Selmevex.Core.Component.UI.Implementation.CommonControls call.
using System.Drawing;
using System.Drawing.Drawing2D;

namespace DevExpress.Utils
{
    /// <summary>
    /// Colours, font and text layout of one painted element.
    /// </summary>
    public class AppearanceObject
    {
        public AppearanceObject()
        {
            Options = new AppearanceOptions();
            TextOptions = new TextOptions();
        }

        public Color BackColor { get; set; }

        public Color BackColor2 { get; set; }

        public Color ForeColor { get; set; }

        public Font Font { get; set; }

        public LinearGradientMode GradientMode { get; set; }

        public AppearanceOptions Options { get; private set; }

        public TextOptions TextOptions { get; private set; }
    }

    /// <summary>
    /// Which appearance values override the painter's defaults.
    /// </summary>
    public class AppearanceOptions
    {
        public bool UseBackColor { get; set; }

        public bool UseForeColor { get; set; }

        public bool UseTextOptions { get; set; }
    }

    /// <summary>
    /// Text alignment and wrapping of an appearance.
    /// </summary>
    public class TextOptions
    {
        public HorzAlignment HAlignment { get; set; }

        public WordWrap WordWrap { get; set; }
    }

    public enum HorzAlignment
    {
        Default,
        Far
    }

    public enum WordWrap
    {
        Default,
        Wrap
    }

    /// <summary>
    /// The appearances of the focused cell and row of a grid or tree.
    /// </summary>
    public class ViewAppearances
    {
        public ViewAppearances()
        {
            FocusedCell = new AppearanceObject();
            FocusedRow = new AppearanceObject();
            HeaderPanel = new AppearanceObject();
        }

        public AppearanceObject FocusedCell { get; private set; }

        public AppearanceObject FocusedRow { get; private set; }

        public AppearanceObject HeaderPanel { get; private set; }
    }
}
