using CefSharp;

namespace Selmevex.Core.Workstation
{
    /// <summary>
    /// Drag handler of the render view's browser. It takes no drag itself, so files dropped on
    /// the 3D view reach the render view's own file-drop event.
    /// </summary>
    public class AcwDragHandler : IDragHandler
    {
    }
}
