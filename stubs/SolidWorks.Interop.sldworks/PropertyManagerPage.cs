// Stand-in for the CAD system's property-manager pages (IPropertyManagerPage2,
// IPropertyManagerPageGroup, IPropertyManagerPageWindowFromHandle): a page an add-in creates with
// its handler (PropertyManagerPage2Handler9), its group boxes and controls; showing and closing it
// calls the handler as the application does.
using SolidWorks.Interop.swpublished;

namespace SolidWorks.Interop.sldworks
{
    /// <summary>A property-manager page.</summary>
    public interface IPropertyManagerPage2
    {
        object AddGroupBox(int id, string caption, int options);
        void Close(bool okay);
        int Show2(int options);
    }

    /// <summary>A group box of a page.</summary>
    public interface IPropertyManagerPageGroup
    {
        object AddControl(int id, short controlType, string caption, short leftAlign, int options, string tip);
    }

    /// <summary>A page control that hosts another window.</summary>
    public interface IPropertyManagerPageWindowFromHandle
    {
        int Height { get; set; }
        bool SetWindowHandle(int handle);
        bool SetWindowHandlex64(long handle);
    }

    /// <summary>A page of the stand-in.</summary>
    public class SwPropertyManagerPage : IPropertyManagerPage2
    {
        public SwPropertyManagerPage(string title, PropertyManagerPage2Handler9 handler)
        {
            Title = title;
            Handler = handler;
        }

        public string Title { get; }
        public PropertyManagerPage2Handler9 Handler { get; }

        /// <summary>Whether the page is shown.</summary>
        public bool Visible { get; private set; }

        public object AddGroupBox(int id, string caption, int options) => new SwPropertyManagerPageGroup();

        /// <summary>Closes a shown page (okay: as by its OK button): the handler hears OnClose and AfterClose.</summary>
        public void Close(bool okay)
        {
            if (!Visible)
            {
                return;
            }
            Handler?.OnClose(okay ? 1 : 2);
            Visible = false;
            Handler?.AfterClose();
        }

        /// <summary>Shows the page; the handler hears AfterActivation. 0 (swPropertyManagerPage_Okay).</summary>
        public int Show2(int options)
        {
            Visible = true;
            Handler?.AfterActivation();
            return 0;
        }
    }

    /// <summary>A group box of the stand-in.</summary>
    public class SwPropertyManagerPageGroup : IPropertyManagerPageGroup
    {
        /// <summary>Adds a control; the stand-in has the window-from-handle kind (16) only, null for others.</summary>
        public object AddControl(int id, short controlType, string caption, short leftAlign, int options, string tip) =>
            controlType == 16 ? new SwPropertyManagerPageWindowFromHandle() : null;
    }

    /// <summary>A window-from-handle control of the stand-in: it hosts any window with a handle.</summary>
    public class SwPropertyManagerPageWindowFromHandle : IPropertyManagerPageWindowFromHandle
    {
        public int Height { get; set; }

        public bool SetWindowHandle(int handle) => handle != 0;

        public bool SetWindowHandlex64(long handle) => handle != 0;
    }
}
