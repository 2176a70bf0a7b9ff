/*
 * Defines a button contract that can take part in data binding, with a click event and settable
 * caption, tooltip text and border color.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Selmevex.Core.Component.UI.Implementation.CommonControls
{
    public interface ISelmevexBindableButton : IBindableComponent
    {
        event EventHandler Click;
        string Text { get; set; }
        string ToolTipText { get; set; }
        System.Drawing.Color BorderColor { get; set; }
    }
}
