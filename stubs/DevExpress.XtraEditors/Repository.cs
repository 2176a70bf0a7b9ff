// Stand-in for the vendor editors library's repository items (DevExpress.XtraEditors.Repository):
// editor settings that grids, trees and property grids hand to their cells. Only the members the
// Windows Forms controls of Selmevex.Core.Component.UI.Implementation.CommonControls call.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using DevExpress.XtraEditors.Controls;

namespace DevExpress.XtraEditors.Repository
{
    /// <summary>
    /// The settings of one cell editor. A bare item gives its cells no editor.
    /// </summary>
    public class RepositoryItem : Component, ISupportInitialize
    {
        public event EventHandler EditValueChanged;

        public string Name { get; set; }

        public bool AutoHeight { get; set; }

        public void BeginInit()
        {
        }

        public void EndInit()
        {
        }

        /// <summary>
        /// Raised by the host cell when the user changes the value in an editor of this item.
        /// </summary>
        public void RaiseEditValueChanged(object sender)
        {
            if (EditValueChanged != null)
            {
                EditValueChanged(sender ?? this, EventArgs.Empty);
            }
        }
    }

    /// <summary>
    /// A check box cell.
    /// </summary>
    public class RepositoryItemCheckEdit : RepositoryItem
    {
    }

    /// <summary>
    /// A text cell; PasswordChar masks what it shows.
    /// </summary>
    public class RepositoryItemTextEdit : RepositoryItem
    {
        public char PasswordChar { get; set; }
    }

    /// <summary>
    /// A colour cell with a palette of custom colours.
    /// </summary>
    public class RepositoryItemColorEdit : RepositoryItem
    {
        public RepositoryItemColorEdit()
        {
            Buttons = new EditorButtonCollection();
            CustomColors = new Color[0];
        }

        public EditorButtonCollection Buttons { get; private set; }

        public bool ShowSystemColors { get; set; }

        public bool ShowWebColors { get; set; }

        public Color[] CustomColors { get; set; }
    }

    /// <summary>
    /// A slider cell.
    /// </summary>
    public class RepositoryItemTrackBar : RepositoryItem
    {
        public event EventHandler ValueChanged;

        public BorderStyles BorderStyle { get; set; }

        public int Minimum { get; set; }

        public int Maximum { get; set; }

        public int TickFrequency { get; set; }

        public TickStyle TickStyle { get; set; }
    }

    /// <summary>
    /// A picture cell; NullText shows where there is no picture.
    /// </summary>
    public class RepositoryItemPictureEdit : RepositoryItem
    {
        public string NullText { get; set; }
    }

    /// <summary>
    /// The editors a grid or tree holds.
    /// </summary>
    public class RepositoryItemCollection : List<RepositoryItem>
    {
    }
}
