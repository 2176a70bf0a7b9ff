using SolidWorks.Interop.sldworks;

namespace Selmevex.Core.Solidworks.Addin
{
    public partial class DocView
    {
        /// <summary>
        /// Attaches the view's drawing events and its mouse's events, and takes the document the
        /// view shows (the part, or the assembly's root component) for picking.
        /// </summary>
        public bool AttachEventHandlers()
        {
            swModel = (ModelDoc2)iSwApp.ActiveDoc;
            pDoc = swModel as PartDoc;
            rootComponent = pDoc == null && swModel is IAssemblyDoc
                ? swModel.ConfigurationManager.ActiveConfiguration.GetRootComponent3(true)
                : null;

            mView.DestroyNotify2 += OnDestroy;
            mView.RepaintNotify += OnRepaint;
            mView.BufferSwapNotify += OnBufferSwap;

            mouse = mView.GetMouse();
            mouse.MouseLBtnDownNotify += OnMouseLBtnDown;
            mouse.MouseLBtnUpNotify += OnMouseLBtnUp;
            mouse.MouseSelectNotify += OnMouseSelectNotify;
            return true;
        }

        /// <summary>
        /// Detaches what AttachEventHandlers attached and tells the document's handler.
        /// </summary>
        public bool DetachEventHandlers()
        {
            mView.DestroyNotify2 -= OnDestroy;
            mView.RepaintNotify -= OnRepaint;
            mView.BufferSwapNotify -= OnBufferSwap;
            if (mouse != null)
            {
                mouse.MouseLBtnDownNotify -= OnMouseLBtnDown;
                mouse.MouseLBtnUpNotify -= OnMouseLBtnUp;
                mouse.MouseSelectNotify -= OnMouseSelectNotify;
            }
            parent.DetachModelViewEventHandler(mView);
            return true;
        }
    }
}
