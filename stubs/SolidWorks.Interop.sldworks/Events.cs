// Stand-in for the CAD system's event delegates (the DSldWorksEvents_*, DPartDocEvents_*,
// DAssemblyDocEvents_*, DModelViewEvents_* and DMouseEvents_* handlers) that an add-in attaches to
// the application, its documents, their model views and the views' mouse.
namespace SolidWorks.Interop.sldworks
{
    public delegate int DSldWorksEvents_ActiveDocChangeNotifyEventHandler();
    public delegate int DSldWorksEvents_ActiveModelDocChangeNotifyEventHandler();
    public delegate int DSldWorksEvents_DocumentLoadNotify2EventHandler(string docTitle, string docPath);
    public delegate int DSldWorksEvents_CommandOpenPreNotifyEventHandler(int command, int userCommand);
    public delegate int DSldWorksEvents_CommandCloseNotifyEventHandler(int command, int reason);

    public delegate int DPartDocEvents_DestroyNotify2EventHandler(int destroyType);
    public delegate int DPartDocEvents_NewSelectionNotifyEventHandler();
    public delegate int DPartDocEvents_UserSelectionPostNotifyEventHandler();

    public delegate int DAssemblyDocEvents_DestroyNotify2EventHandler(int destroyType);
    public delegate int DAssemblyDocEvents_UserSelectionPostNotifyEventHandler();

    public delegate int DModelViewEvents_DestroyNotify2EventHandler(int destroyType);
    public delegate int DModelViewEvents_RepaintNotifyEventHandler(int repaintType);
    public delegate int DModelViewEvents_BufferSwapNotifyEventHandler();

    public delegate int DMouseEvents_MouseLBtnDownNotifyEventHandler(int x, int y, int wParam);
    public delegate int DMouseEvents_MouseLBtnUpNotifyEventHandler(int x, int y, int wParam);
    public delegate int DMouseEvents_MouseSelectNotifyEventHandler(int ix, int iy, double x, double y, double z);
}
