/*
 * Wraps a DevExpress property grid with a read-only description pane below it and swaps in custom
 * cell editors. Booleans and colors get check and color editors by type. Per row, a masked text
 * editor or a track bar is chosen from attributes on the selected object's member. Focusing a row
 * copies its property description into the pane. The color editor's custom colors are loaded from
 * CustomColorSingleton and saved back to it, so they carry over between grids.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.ComponentModel;
using System.Drawing;

using System.Windows.Forms;

using Selmevex.Core.Framework.Utility;

using DevExpress.LookAndFeel;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraVerticalGrid.Events;
using DevExpress.XtraVerticalGrid.Rows;
using DevExpress.XtraEditors.Repository;
using DevExpress.XtraVerticalGrid;

namespace Selmevex.Core.Component.UI.Implementation.CommonControls.PropertyGrid
{
    public class SelmevexPropertyGridControl : UserControl
    {
        private IContainer components;
        private PropertyGridControl propertyGridControl1;
        private RepositoryItemCheckEdit boolEdit;
        private RepositoryItemColorEdit colorEdit;
        private RepositoryItemTextEdit passwordEdit;
        private MemoEdit memoEdit1;
        private RepositoryItemTrackBar trackBarEdit;

        public SelmevexPropertyGridControl()
        {
            InitializeComponent();
            propertyGridControl1.CustomRecordCellEdit += propertyGridControl1_CustomRecordCellEdit;
            propertyGridControl1.GotFocus += propertyGridControl1_GotFocus;
            propertyGridControl1.FocusedRowChanged += propertyGridControl1_FocusedRowChanged;
            colorEdit.EditValueChanged += colorEdit_EditValueChanged;
            this.trackBarEdit.ValueChanged += trackBarEdit_ValueChanged;
        }
        void trackBarEdit_ValueChanged(object sender, System.EventArgs e)
        {
            // Posting on every value change writes the slider position into the object while
            // dragging, and the repaint shows it at once.
            propertyGridControl1.PostEditor();
            this.propertyGridControl1.Invalidate();
        }
        void propertyGridControl1_FocusedRowChanged(object sender, FocusedRowChangedEventArgs e)
        {
            memoEdit1.Text = GetPropertyDescription(e.Row);
        }

        /// <summary>
        /// Returns an empty string for a null row or a row with no property descriptor, so the pane
        /// is cleared rather than left stale.
        /// </summary>
        private string GetPropertyDescription(BaseRow row)
        {
            if(row == null)
                return string.Empty;

            var pdc = propertyGridControl1.GetPropertyDescriptor(row);
            if(pdc != null)
                return pdc.Description;
            return string.Empty;
        }

        void propertyGridControl1_GotFocus(object sender, System.EventArgs e)
        {
            // Reloads the shared colors on each focus, so colors added in another grid appear
            // here.
            colorEdit.CustomColors = CustomColorSingleton.CustomColors;
        }

        void colorEdit_EditValueChanged(object sender, System.EventArgs e)
        {
            CustomColorSingleton.CustomColors = colorEdit.CustomColors;
        }

        void propertyGridControl1_CustomRecordCellEdit(object sender, GetCustomRowCellEditEventArgs e)
        {
            // Runs per row. Nothing changes when no single object is selected or the type has no
            // member with the row's field name, and only the first matching member's attributes
            // count.
            var pgc = sender as PropertyGridControl;
            if(pgc.SelectedObject == null)
                return;

            var members = pgc.SelectedObject.GetType().GetMember(e.Row.Properties.FieldName);
            if(members.Length == 0)
                return;
            
            var pass = ((PasswordPropertyTextAttribute)Attribute.GetCustomAttribute(members[0], typeof(PasswordPropertyTextAttribute)));
            // The password attribute wins over the range attribute. When neither applies, the
            // grid's own editor stays, including the bool and Color defaults.
            if(pass != null && pass.Password)
            {
                e.RepositoryItem = passwordEdit;
            }
            else
            {
                var zeroToOneHundred = (ZeroToOneHundredAttribute)Attribute.GetCustomAttribute(members[0], typeof(ZeroToOneHundredAttribute));
                if(zeroToOneHundred != default(ZeroToOneHundredAttribute))
                {
                    e.RepositoryItem = trackBarEdit;
                }
            }
        }

        public void AutoFit()
        {
            this.propertyGridControl1.BestFit();
        }

        /// <summary>
        /// Assigning also best-fits the columns; SelectedObjects below does not.
        /// </summary>
        public object SelectedObject
        {
            set
            {
                this.propertyGridControl1.SelectedObject = value;
                AutoFit();
            }
            get
            {
                return this.propertyGridControl1.SelectedObject;
            }
        }

        public object[] SelectedObjects 
        {
            set
            {
                this.propertyGridControl1.SelectedObjects = value;
            }
            get
            {
                return this.propertyGridControl1.SelectedObjects;
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.propertyGridControl1 = new PropertyGridControl();
            this.boolEdit = new RepositoryItemCheckEdit();
            this.colorEdit = new RepositoryItemColorEdit();
            this.passwordEdit = new RepositoryItemTextEdit();
            this.trackBarEdit = new RepositoryItemTrackBar();
            this.memoEdit1 = new MemoEdit();
            ((ISupportInitialize)(this.propertyGridControl1)).BeginInit();
            ((ISupportInitialize)(this.boolEdit)).BeginInit();
            ((ISupportInitialize)(this.colorEdit)).BeginInit();
            ((ISupportInitialize)(this.passwordEdit)).BeginInit();
            ((ISupportInitialize)(this.trackBarEdit)).BeginInit();
            ((ISupportInitialize)(this.memoEdit1.Properties)).BeginInit();
            this.SuspendLayout();
            // 
            // propertyGridControl1
            // 
            this.propertyGridControl1.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            this.propertyGridControl1.Appearance.FocusedCell.BackColor = Color.LightGray;
            this.propertyGridControl1.Appearance.FocusedCell.ForeColor = Color.Black;
            this.propertyGridControl1.Appearance.FocusedCell.Options.UseBackColor = true;
            this.propertyGridControl1.Appearance.FocusedCell.Options.UseForeColor = true;
            this.propertyGridControl1.Appearance.FocusedRow.BackColor = Color.LightGray;
            this.propertyGridControl1.Appearance.FocusedRow.ForeColor = Color.Black;
            this.propertyGridControl1.Appearance.FocusedRow.Options.UseBackColor = true;
            this.propertyGridControl1.Appearance.FocusedRow.Options.UseForeColor = true;
            this.propertyGridControl1.AutoGenerateRows = true;
            this.propertyGridControl1.DefaultEditors.AddRange(new DefaultEditor[] {
                new DefaultEditor(typeof(bool), this.boolEdit),
                new DefaultEditor(typeof(Color), this.colorEdit)});
            this.propertyGridControl1.Location = new Point(0, 0);
            this.propertyGridControl1.LookAndFeel.Style = LookAndFeelStyle.Flat;
            this.propertyGridControl1.LookAndFeel.UseDefaultLookAndFeel = false;
            this.propertyGridControl1.LookAndFeel.UseWindowsXPTheme = true;
            this.propertyGridControl1.Name = "propertyGridControl1";
            this.propertyGridControl1.RepositoryItems.AddRange(new RepositoryItem[] {
                this.boolEdit,
                this.colorEdit,
                this.passwordEdit,
                this.trackBarEdit});
            this.propertyGridControl1.ShowButtonMode = ShowButtonModeEnum.ShowAlways;
            this.propertyGridControl1.Size = new Size(397, 376);
            this.propertyGridControl1.TabIndex = 0;
            // 
            // boolEdit
            // 
            this.boolEdit.AutoHeight = false;
            this.boolEdit.Name = "boolEdit";
            // 
            // colorEdit
            // 
            this.colorEdit.AutoHeight = false;
            this.colorEdit.Buttons.AddRange(new EditorButton[] {
                new EditorButton(ButtonPredefines.Combo)});
            this.colorEdit.Name = "colorEdit";
            this.colorEdit.ShowSystemColors = false;
            this.colorEdit.ShowWebColors = false;
            // 
            // passwordEdit
            // 
            this.passwordEdit.AutoHeight = false;
            this.passwordEdit.Name = "passwordEdit";
            this.passwordEdit.PasswordChar = '*';
            // 
            // trackBarEdit
            // 
            this.trackBarEdit.BorderStyle = BorderStyles.NoBorder;
            this.trackBarEdit.Maximum = 100;
            this.trackBarEdit.Name = "trackBarEdit";
            this.trackBarEdit.TickFrequency = 10;
            this.trackBarEdit.TickStyle = TickStyle.None;
            // 
            // memoEdit1
            // 
            this.memoEdit1.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            this.memoEdit1.Location = new Point(0, 382);
            this.memoEdit1.Name = "memoEdit1";
            this.memoEdit1.Properties.ReadOnly = true;
            this.memoEdit1.Properties.ScrollBars = ScrollBars.None;
            this.memoEdit1.Size = new Size(397, 64);
            this.memoEdit1.TabIndex = 1;
            // 
            // SelmevexPropertyGridControl
            // 
            this.BackColor = Color.Transparent;
            this.Controls.Add(this.memoEdit1);
            this.Controls.Add(this.propertyGridControl1);
            this.Name = "SelmevexPropertyGridControl";
            this.Size = new Size(397, 446);
            ((ISupportInitialize)(this.propertyGridControl1)).EndInit();
            ((ISupportInitialize)(this.boolEdit)).EndInit();
            ((ISupportInitialize)(this.colorEdit)).EndInit();
            ((ISupportInitialize)(this.passwordEdit)).EndInit();
            ((ISupportInitialize)(this.trackBarEdit)).EndInit();
            ((ISupportInitialize)(this.memoEdit1.Properties)).EndInit();
            this.ResumeLayout(false);
        }
    }
}
