// Stand-in for the CAD system's property-manager pages (IPropertyManagerPage2,
// IPropertyManagerPageGroup, IPropertyManagerPageWindowFromHandle): a page an add-in creates with
// its handler (PropertyManagerPage2Handler9), its group boxes and controls; showing and closing it
// calls the handler as the application does.
using System.Collections.Generic;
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
        public SwPropertyManagerPage(string title, int options, PropertyManagerPage2Handler9 handler)
        {
            Title = title;
            Options = options;
            Handler = handler;
        }

        public string Title { get; }
        public int Options { get; }
        public PropertyManagerPage2Handler9 Handler { get; }
        public List<SwPropertyManagerPageGroup> Groups { get; } = new List<SwPropertyManagerPageGroup>();

        /// <summary>Whether the page is shown.</summary>
        public bool Visible { get; private set; }

        /// <summary>How many times the page has been shown.</summary>
        public int ShowCount { get; private set; }

        public object AddGroupBox(int id, string caption, int options)
        {
            var group = new SwPropertyManagerPageGroup(id, caption);
            Groups.Add(group);
            return group;
        }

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
            ShowCount++;
            Handler?.AfterActivation();
            return 0;
        }
    }

    /// <summary>A group box of the stand-in.</summary>
    public class SwPropertyManagerPageGroup : IPropertyManagerPageGroup
    {
        public SwPropertyManagerPageGroup(int id, string caption)
        {
            Id = id;
            Caption = caption;
        }

        public int Id { get; }
        public string Caption { get; }
        public List<object> Controls { get; } = new List<object>();

        /// <summary>Adds a control; the stand-in has the window-from-handle kind (16) only, null for others.</summary>
        public object AddControl(int id, short controlType, string caption, short leftAlign, int options, string tip)
        {
            if (controlType != 16)
            {
                return null;
            }
            var control = new SwPropertyManagerPageWindowFromHandle(id, caption);
            Controls.Add(control);
            return control;
        }
    }

    /// <summary>A window-from-handle control of the stand-in.</summary>
    public class SwPropertyManagerPageWindowFromHandle : IPropertyManagerPageWindowFromHandle
    {
        public SwPropertyManagerPageWindowFromHandle(int id, string caption)
        {
            Id = id;
            Caption = caption;
        }

        public int Id { get; }
        public string Caption { get; }
        public int Height { get; set; }

        /// <summary>The hosted window.</summary>
        public long WindowHandle { get; private set; }

        public bool SetWindowHandle(int handle)
        {
            WindowHandle = handle;
            return handle != 0;
        }

        public bool SetWindowHandlex64(long handle)
        {
            WindowHandle = handle;
            return handle != 0;
        }
    }
}
