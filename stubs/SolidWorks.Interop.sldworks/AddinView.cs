// Stand-in for the CAD system's model-view events and mouse (ModelView's DestroyNotify2,
// RepaintNotify and BufferSwapNotify; IMouse's button and select notifications). A redraw swaps the
// window's buffers; the stand-in's host plays the user's click on a view (SwMouse.Click).
namespace SolidWorks.Interop.sldworks
{
    public partial interface ModelView
    {
        event DModelViewEvents_DestroyNotify2EventHandler DestroyNotify2;
        event DModelViewEvents_RepaintNotifyEventHandler RepaintNotify;
        event DModelViewEvents_BufferSwapNotifyEventHandler BufferSwapNotify;
        Mouse GetMouse();
    }

    /// <summary>The mouse over a model view.</summary>
    public interface IMouse
    {
    }

    /// <summary>The mouse over a model view (the class interface) with its events.</summary>
    public interface Mouse : IMouse
    {
        event DMouseEvents_MouseLBtnDownNotifyEventHandler MouseLBtnDownNotify;
        event DMouseEvents_MouseLBtnUpNotifyEventHandler MouseLBtnUpNotify;
        event DMouseEvents_MouseSelectNotifyEventHandler MouseSelectNotify;
    }

    public partial class SwModelView
    {
        private SwMouse mouse;

        public event DModelViewEvents_DestroyNotify2EventHandler DestroyNotify2;
        public event DModelViewEvents_RepaintNotifyEventHandler RepaintNotify;
        public event DModelViewEvents_BufferSwapNotifyEventHandler BufferSwapNotify;

        public Mouse GetMouse() => mouse ?? (mouse = new SwMouse(this));

        /// <summary>Draws the window: repaint, then the buffer swap (where add-ins draw over the model).</summary>
        internal void Swap()
        {
            RepaintNotify?.Invoke(0);
            BufferSwapNotify?.Invoke();
        }

        /// <summary>The window closes.</summary>
        internal void Destroyed() => DestroyNotify2?.Invoke(1);
    }

    /// <summary>The mouse of a stand-in view.</summary>
    public class SwMouse : Mouse
    {
        private readonly SwModelView view;

        public SwMouse(SwModelView view)
        {
            this.view = view;
        }

        public event DMouseEvents_MouseLBtnDownNotifyEventHandler MouseLBtnDownNotify;
        public event DMouseEvents_MouseLBtnUpNotifyEventHandler MouseLBtnUpNotify;
        public event DMouseEvents_MouseSelectNotifyEventHandler MouseSelectNotify;

        /// <summary>
        /// The user clicks the left button at a window point (model point x, y, z under it):
        /// button down, the application's selection at the point, button up.
        /// </summary>
        public void Click(int ix, int iy, double x, double y, double z)
        {
            Press(ix, iy, x, y, z);
            Release(ix, iy);
        }

        /// <summary>The user presses the left button: button down, then the application's selection at the point.</summary>
        public void Press(int ix, int iy, double x, double y, double z)
        {
            MouseLBtnDownNotify?.Invoke(ix, iy, 1);
            MouseSelectNotify?.Invoke(ix, iy, x, y, z);
        }

        /// <summary>The user lets the left button go.</summary>
        public void Release(int ix, int iy)
        {
            MouseLBtnUpNotify?.Invoke(ix, iy, 0);
        }
    }
    public partial interface ISectionViewData
    {
        int FirstColor { get; set; }
        bool Redraw { get; set; }
        bool ShowSectionCap { get; set; }
        bool KeepCapColor { get; set; }
    }

    public partial class SwSectionViewData
    {
        /// <summary>The cap colour of the first plane (0xBBGGRR).</summary>
        public int FirstColor { get; set; }

        public bool Redraw { get; set; }

        public bool ShowSectionCap { get; set; }

        public bool KeepCapColor { get; set; }
    }

    public partial interface IModelViewManager
    {
        bool CreateSectionView(SectionViewData sectionViewData);
    }

    public partial class SwModelViewManager
    {
        /// <summary>Sections the model with the data's planes; false without a first plane.</summary>
        public bool CreateSectionView(SectionViewData sectionViewData)
        {
            if (sectionViewData?.FirstPlane == null)
            {
                return false;
            }
            Section = (SwSectionViewData)sectionViewData;
            return true;
        }
    }
}
