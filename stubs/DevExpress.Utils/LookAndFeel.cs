// Stand-in for the vendor utility library's look-and-feel settings (DevExpress.LookAndFeel); only
// the members the designer code of Selmevex.Core.Component.UI.Implementation.CommonControls sets. Painting here always uses the plain system style.
namespace DevExpress.LookAndFeel
{
    public enum LookAndFeelStyle
    {
        Flat,
        Office2003
    }

    /// <summary>
    /// The paint style a control asks for.
    /// </summary>
    public class UserLookAndFeel
    {
        public string SkinName { get; set; }

        public LookAndFeelStyle Style { get; set; }

        public bool UseDefaultLookAndFeel { get; set; }

        public bool UseWindowsXPTheme { get; set; }
    }
}
