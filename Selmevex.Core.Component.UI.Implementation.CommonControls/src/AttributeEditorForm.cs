/*
 * Implements the attribute editor view as a Windows Forms dialog. It has a data connector
 * drop-down and a DevExpress grid of AttributeRow objects, where each check-box column marks an
 * object type the attribute applies to. The owner fills the drop-down with AddDataConnector, sets
 * DataSource and listens to the two events, which fire when the connector selection changes or
 * Settings is clicked. Whether a cell can be edited is decided per row by reading "Can" properties
 * of AttributeRow through reflection. CommandContainer must be set before a button bound with
 * BindAddUpdateCommand or BindRemoveCommand is clicked, because the click runs the command through
 * it and then closes the form.
 */
using System;
using System.Windows.Forms;
using System.ComponentModel;
using DevExpress.XtraGrid.Views.Grid;
using DevExpress.XtraGrid.Views.Grid.ViewInfo;
using DevExpress.XtraGrid.Views.Base;
using Selmevex.Core.Component.UI.Interfaces.DataObjects;
using DevExpress.XtraEditors.Repository;
using Selmevex.Core.Framework.CommandSets;
using Selmevex.Core.Component.UI.Implementation.CommonControls.PropertyGrid;
using Selmevex.Core.Framework;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.DynamicObjectModel;
using Selmevex.Core.Framework.Preferences;
using System.Drawing;
using System.Reflection;

namespace Selmevex.Core.Component.UI.Implementation.CommonControls
{
    public partial class AttributeEditorForm : Form, IAttributeEditorView
    {
        public event EventHandler<EventArgs> DataConnectorSelectionChanged;
        public event EventHandler<EventArgs> ShowSettings;
        /// <summary>
        /// Placeholder editor with no check box. CustomRowCellEdit swaps it in for cells that
        /// IsCellEditable rejects, so those cells show nothing to tick.
        /// </summary>
        RepositoryItem emptyEditor = new RepositoryItem();
        public AttributeEditorForm()
        {
            // Must run first, because all of the wiring below refers to controls that
            // InitializeComponent creates.
            this.InitializeComponent();
            this.dataConnectorCombo.SelectedIndexChanged += new System.EventHandler(this.dataConnectorCombo_SelectedIndexChanged);
            this.repositoryItemCheckEdit1.EditValueChanged += new EventHandler(AttributeEditorForm_EditValueChanged);
            // The placeholder has to be in the grid's repository before CustomRowCellEdit can
            // assign it to cells.
            this.gridControl1.RepositoryItems.Add(emptyEditor);
            this.gridView1.CustomRowCellEdit += new CustomRowCellEditEventHandler(gridView1_CustomRowCellEdit);
            this.gridView1.CustomDrawCell += gridView1_CustomDrawCell;
            this.gridView1.CellValueChanged += new CellValueChangedEventHandler(gridView1_CellValueChanged);
            this.gridView1.MouseMove += gridView1_MouseMove;
            // Replaces the designer's fixed captions with the display names of the standard
            // dynamic object types.
            workspaceColumn.Caption = StandardDynamicObjectTypes.WorkspaceType.DisplayName;
            componentColumn.Caption = StandardDynamicObjectTypes.ComponentType.DisplayName;
            instanceColumn.Caption = StandardDynamicObjectTypes.InstanceType.DisplayName;
            occurrenceColumn.Caption = StandardDynamicObjectTypes.OccurrenceType.DisplayName;
            componentOccurrenceColumn.Caption = StandardDynamicObjectTypes.ComponentOccurrenceType.DisplayName;
            pmiColumn.Caption = StandardDynamicObjectTypes.GdtType.DisplayName;
            supColumn.Caption = StandardDynamicObjectTypes.SupplementalGeometryType.DisplayName;
            viewColumn.Caption = StandardDynamicObjectTypes.ViewType.DisplayName;
        }

        /// <summary>
        /// Focuses and selects the row under the mouse pointer, so the highlighted row follows the
        /// mouse without a click.
        /// </summary>
        void gridView1_MouseMove(object sender, MouseEventArgs e)
        {
            GridHitInfo info = gridView1.CalcHitInfo(e.Location);
            if (info.HitTest == GridHitTest.Row)
            {
                gridView1.FocusedRowHandle = info.RowHandle;
                gridView1.SelectRow(info.RowHandle);
            }
        }

        void gridView1_CellValueChanged(object sender, CellValueChangedEventArgs e)
        {
            // Repaints the view so the duplicate colouring from CustomDrawCell reflects the new
            // value, then posts the active editor's value to the row.
            gridView1.Invalidate();
            gridView1.PostEditor();
        }

        /// <summary>
        /// Rows whose AttributeRow reports IsDuplicate are drawn white on red, and all other rows
        /// black on white. The view's focused-cell colours are set to the same pair, so a focused
        /// cell keeps the row's colouring instead of the grid's default focus colours.
        /// </summary>
        void gridView1_CustomDrawCell(object sender, RowCellCustomDrawEventArgs e)
        {
            var attributeRow = gridView1.GetRow(e.RowHandle) as AttributeRow;
            // Handles with no AttributeRow behind them keep the grid's default look.
            if (attributeRow == null)
            {
                return;
            }
            if (attributeRow.IsDuplicate)
            {
                e.Appearance.BackColor = Color.Red;
                e.Appearance.ForeColor = Color.White;
                gridView1.Appearance.FocusedCell.BackColor = Color.Red;
                gridView1.Appearance.FocusedCell.ForeColor = Color.White;
				gridView1.Appearance.FocusedCell.Options.UseBackColor = true;
				gridView1.Appearance.FocusedCell.Options.UseForeColor = true;
            }
            else
            {
				e.Appearance.BackColor = Color.White;
				e.Appearance.ForeColor = Color.Black;
				gridView1.Appearance.FocusedCell.BackColor = Color.White;
				gridView1.Appearance.FocusedCell.ForeColor = Color.Black;
				gridView1.Appearance.FocusedCell.Options.UseBackColor = true;
				gridView1.Appearance.FocusedCell.Options.UseForeColor = true;
			}
		}

		/// <summary>
		/// Shows the given settings object in a PropertyGridForm. It returns the form's
		/// OkToApplyChanges after GetUserInput, which tells the caller whether to keep the edits.
		/// </summary>
		public bool UpdateSettings(ICoreApplicationSettings settings)
		{
			PropertyGridForm pgForm = new PropertyGridForm();
			pgForm.Title = "Data Connector Settings";
			pgForm.DataSource = settings;
			pgForm.GetUserInput();
			return pgForm.OkToApplyChanges;
		}

		/// <summary>
		/// The grid calls this for each cell. A rejected cell gets the placeholder editor, and
		/// every other cell keeps the column's check-box editor.
		/// </summary>
		void gridView1_CustomRowCellEdit(object sender, CustomRowCellEditEventArgs e)
		{
            if (!this.IsCellEditable(e.RowHandle, e.Column.FieldName))
			{
				e.RepositoryItem = this.emptyEditor;
			}
		}

		private bool IsCellEditable(int rowHandle, string fieldName)
		{
			AttributeRow attributeRow = gridView1.GetRow(rowHandle) as AttributeRow;
			// For example, the field "ApplyToGdt" looks up the property "CanApplyToGdt".
			string getterName = "Can" + fieldName;
			if (typeof(AttributeRow).GetProperty(getterName) == null)
			{
				// A column without a matching "Can" property, such as the attribute name column,
				// is treated as editable.
				return true;
			}
			// Reads the property from this row through reflection. The cast requires the property
			// to return bool.
			return (bool)typeof(AttributeRow).InvokeMember(getterName, BindingFlags.GetProperty, null, attributeRow, null);  
		}

		void AttributeEditorForm_EditValueChanged(object sender, EventArgs e)
        {
			// Posts the check-box value at once, so the bound row changes while the editor is
			// still open, and then repaints the view.
			gridView1.PostEditor();
			gridView1.Invalidate();
        }

		public string SelectedDataConnector
		{
			// The items are the strings added by AddDataConnector. Setting a string selects the
			// matching item, which raises SelectedIndexChanged and therefore
			// DataConnectorSelectionChanged.
			get { return (string)this.dataConnectorCombo.SelectedItem; }
			set {  this.dataConnectorCombo.SelectedItem = value; }
		}

		public bool CanEditDataConnectorSettings
		{
			get { return this.dataConnectorSettingsButton.Enabled; }
			set { this.dataConnectorSettingsButton.Enabled = value; }
		}

		public bool CanChangeDataConnectorSelection
		{
			get { return this.dataConnectorCombo.Enabled; }
			set { this.dataConnectorCombo.Enabled = value; }
		}

		public BindingList<AttributeRow> DataSource
		{
			// A direct cast, so it expects the data source to have been set as a
			// BindingList<AttributeRow> through this property.
			get { return (BindingList<AttributeRow>)this.gridControl1.DataSource; }
			set { this.gridControl1.DataSource = value; }
		}

        IScriptDocument commandContainer = null;
        public IScriptDocument CommandContainer
        {
            get
            {
                return this.commandContainer;
            }

            set
            {
                this.commandContainer = value;
            }
        }

        /// <summary>
        /// Ties the given property of the button (Enabled or Visible) to the command's CanExecute
        /// through a proxy. Existing bindings are cleared first so the property is not bound twice.
        /// A click executes the command by its instance name on commandContainer, and Cleanup then
        /// closes the form.
        /// </summary>
        private void CreateControlBinding(Control button, ICommand command, string property)
        {
            var proxy = this.CreateBindingProxy(button, command);
            button.DataBindings.Clear();
            button.DataBindings.Add(property, proxy, "CanExecute");
            button.Click += (e, i) =>
            {
                this.commandContainer.ExecuteCommand(command.InstanceName, null);
                this.Cleanup();
            };
        }

        private ThreadSafeCommandProxy CreateBindingProxy(IBindableComponent component, ICommand command)
        {
            // The proxy is given the component when it is a Control, and the OK button otherwise.
            return new ThreadSafeCommandProxy(component as Control ?? this.okButton, command);
        }

        public void BindRemoveCommand(ICommand command)
        {
            // The Remove button is shown only while the command can execute.
            this.CreateControlBinding(this.removeButton, command, "Visible");
        }

        public void BindAddUpdateCommand(ICommand command)
        {
            // OK is enabled only while the command can execute.
            this.CreateControlBinding(this.okButton, command, "Enabled");
        }

        /// <summary>
        /// Clears the command bindings on both buttons before closing, so the proxies stop driving
        /// them.
        /// </summary>
        private void Cleanup()
        {
            this.okButton.DataBindings.Clear();
            this.removeButton.DataBindings.Clear();
            this.Close();
        }

        private void dataConnectorCombo_SelectedIndexChanged(object sender, System.EventArgs e)
        {
			// Carries no data; handlers read SelectedDataConnector to learn the new choice.
			if (this.DataConnectorSelectionChanged != null)
			{
				this.DataConnectorSelectionChanged(this, new EventArgs());
			}
        }

        public void AddDataConnector(string connectorDisplayName)
        {
            this.dataConnectorCombo.Items.Add(connectorDisplayName);
        }

		private void dataConnectorSettingsButton_Click(object sender, EventArgs e)
		{
            if (this.ShowSettings != null)
            {
                // Raised with a null sender and null arguments, so handlers must not rely on
                // either.
                this.ShowSettings(null, null);
            }
		}
    }
}
