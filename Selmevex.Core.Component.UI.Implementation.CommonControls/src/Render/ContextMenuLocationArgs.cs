/*
 * Plain position holders, one for a context menu and one for a rich text style editor, with public
 * x and y set once in the constructor.
 */
namespace Selmevex.Core.Component.UI.Implementation.CommonControls.Render
{
    public class ContextMenuLocation
    {
        public int x;
        public int y;

        public ContextMenuLocation(int x, int y)
        {
            this.x = x; 
            this.y = y;
        }
    }

    public class RichTextStyleEditorLocation
    {
        public int x;
        public int y;

        public double devicePixelRatio;

        public RichTextStyleEditorLocation(int x, int y, double devicePixelRatio)
        {
            this.x = x; 
            this.y = y;

            this.devicePixelRatio = devicePixelRatio;
        }
    }
}
