namespace Selmevex.Core.Component.UI.Implementation.CommonControls
{
    partial class AttributeEditorForm
    {
        private System.ComponentModel.IContainer components = null;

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
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(AttributeEditorForm));
            this.cancelButton = new System.Windows.Forms.Button();
            this.okButton = new System.Windows.Forms.Button();
            this.removeButton = new System.Windows.Forms.Button();
            this.label1 = new System.Windows.Forms.Label();
            this.dataConnectorSettingsButton = new System.Windows.Forms.Button();
            this.dataConnectorCombo = new System.Windows.Forms.ComboBox();
            this.gridControl1 = new DevExpress.XtraGrid.GridControl();
            this.gridView1 = new DevExpress.XtraGrid.Views.Grid.GridView();
            this.attributeColumn = new DevExpress.XtraGrid.Columns.GridColumn();
            this.workspaceColumn = new DevExpress.XtraGrid.Columns.GridColumn();
            this.repositoryItemCheckEdit1 = new DevExpress.XtraEditors.Repository.RepositoryItemCheckEdit();
            this.componentColumn = new DevExpress.XtraGrid.Columns.GridColumn();
            this.instanceColumn = new DevExpress.XtraGrid.Columns.GridColumn();
            this.componentOccurrenceColumn = new DevExpress.XtraGrid.Columns.GridColumn();
            this.pmiColumn = new DevExpress.XtraGrid.Columns.GridColumn();
            this.supColumn = new DevExpress.XtraGrid.Columns.GridColumn();
            this.viewColumn = new DevExpress.XtraGrid.Columns.GridColumn();
            this.occurrenceColumn = new DevExpress.XtraGrid.Columns.GridColumn();
            ((System.ComponentModel.ISupportInitialize)(this.gridControl1)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.gridView1)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.repositoryItemCheckEdit1)).BeginInit();
            this.SuspendLayout();
            // 
            // cancelButton
            // 
            this.cancelButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.cancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.cancelButton.Location = new System.Drawing.Point(757, 370);
            this.cancelButton.Name = "cancelButton";
            this.cancelButton.Size = new System.Drawing.Size(70, 23);
            this.cancelButton.TabIndex = 11;
            this.cancelButton.Text = "Cancel";
            this.cancelButton.UseVisualStyleBackColor = true;
            // 
            // okButton
            // 
            this.okButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.okButton.Location = new System.Drawing.Point(681, 370);
            this.okButton.Name = "okButton";
            this.okButton.Size = new System.Drawing.Size(70, 23);
            this.okButton.TabIndex = 10;
            this.okButton.Text = "OK";
            this.okButton.UseVisualStyleBackColor = true;
            // 
            // removeButton
            // 
            this.removeButton.Location = new System.Drawing.Point(466, 18);
            this.removeButton.Name = "removeButton";
            this.removeButton.Size = new System.Drawing.Size(75, 23);
            this.removeButton.TabIndex = 12;
            this.removeButton.Text = "Remove";
            this.removeButton.UseVisualStyleBackColor = true;
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(11, 23);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(85, 13);
            this.label1.TabIndex = 13;
            this.label1.Text = "Data Connector:";
            // 
            // dataConnectorSettingsButton
            // 
            this.dataConnectorSettingsButton.Location = new System.Drawing.Point(385, 18);
            this.dataConnectorSettingsButton.Name = "dataConnectorSettingsButton";
            this.dataConnectorSettingsButton.Size = new System.Drawing.Size(75, 23);
            this.dataConnectorSettingsButton.TabIndex = 15;
            this.dataConnectorSettingsButton.Text = "Settings...";
            this.dataConnectorSettingsButton.UseVisualStyleBackColor = true;
            this.dataConnectorSettingsButton.Click += new System.EventHandler(this.dataConnectorSettingsButton_Click);
            // 
            // dataConnectorCombo
            // 
            this.dataConnectorCombo.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.dataConnectorCombo.FormattingEnabled = true;
            this.dataConnectorCombo.Location = new System.Drawing.Point(107, 19);
            this.dataConnectorCombo.Name = "dataConnectorCombo";
            this.dataConnectorCombo.Size = new System.Drawing.Size(272, 21);
            this.dataConnectorCombo.TabIndex = 14;
            // 
            // gridControl1
            // 
            this.gridControl1.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.gridControl1.Location = new System.Drawing.Point(12, 62);
            this.gridControl1.MainView = this.gridView1;
            this.gridControl1.Name = "gridControl1";
            this.gridControl1.RepositoryItems.AddRange(new DevExpress.XtraEditors.Repository.RepositoryItem[] {
            this.repositoryItemCheckEdit1});
            this.gridControl1.Size = new System.Drawing.Size(815, 302);
            this.gridControl1.TabIndex = 17;
            this.gridControl1.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] {
            this.gridView1});
            // 
            // gridView1
            // 
            this.gridView1.Appearance.HeaderPanel.Options.UseTextOptions = true;
            this.gridView1.Appearance.HeaderPanel.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            this.gridView1.ColumnPanelRowHeight = 40;
            this.gridView1.Columns.AddRange(new DevExpress.XtraGrid.Columns.GridColumn[] {
            this.attributeColumn,
            this.workspaceColumn,
            this.componentColumn,
            this.instanceColumn,
            this.componentOccurrenceColumn,
            this.pmiColumn,
            this.supColumn,
            this.viewColumn,
            this.occurrenceColumn});
            this.gridView1.FocusRectStyle = DevExpress.XtraGrid.Views.Grid.DrawFocusRectStyle.None;
            this.gridView1.GridControl = this.gridControl1;
            this.gridView1.Name = "gridView1";
            this.gridView1.OptionsCustomization.AllowColumnMoving = false;
            this.gridView1.OptionsCustomization.AllowFilter = false;
            this.gridView1.OptionsCustomization.AllowGroup = false;
            this.gridView1.OptionsMenu.EnableColumnMenu = false;
            this.gridView1.OptionsMenu.EnableFooterMenu = false;
            this.gridView1.OptionsMenu.EnableGroupPanelMenu = false;
            this.gridView1.OptionsView.ShowGroupPanel = false;
            this.gridView1.OptionsView.ShowIndicator = false;
            this.gridView1.OptionsView.ShowButtonMode = DevExpress.XtraGrid.Views.Base.ShowButtonModeEnum.ShowAlways;
            this.gridView1.PaintStyleName = "WindowsXP";
            // 
            // attributeColumn
            // 
            this.attributeColumn.Caption = "Attribute";
            this.attributeColumn.FieldName = "AttributeDisplayName";
            this.attributeColumn.Name = "attributeColumn";
            this.attributeColumn.OptionsColumn.AllowEdit = false;
            this.attributeColumn.OptionsColumn.ReadOnly = true;
            this.attributeColumn.Visible = true;
            this.attributeColumn.VisibleIndex = 0;
            this.attributeColumn.Width = 201;
            // 
            // workspaceColumn
            // 
            this.workspaceColumn.Caption = "Workspace";
            this.workspaceColumn.ColumnEdit = this.repositoryItemCheckEdit1;
            this.workspaceColumn.FieldName = "ApplyToWorkspace";
            this.workspaceColumn.Name = "workspaceColumn";
            this.workspaceColumn.UnboundType = DevExpress.Data.UnboundColumnType.Boolean;
            this.workspaceColumn.Visible = true;
            this.workspaceColumn.VisibleIndex = 1;
            // 
            // repositoryItemCheckEdit1
            // 
            this.repositoryItemCheckEdit1.AutoHeight = false;
            this.repositoryItemCheckEdit1.Name = "repositoryItemCheckEdit1";
            // 
            // componentColumn
            // 
            this.componentColumn.Caption = "Component";
            this.componentColumn.ColumnEdit = this.repositoryItemCheckEdit1;
            this.componentColumn.FieldName = "ApplyToComponent";
            this.componentColumn.Name = "componentColumn";
            this.componentColumn.Visible = true;
            this.componentColumn.VisibleIndex = 2;
            // 
            // instanceColumn
            // 
            this.instanceColumn.Caption = "Instance";
            this.instanceColumn.ColumnEdit = this.repositoryItemCheckEdit1;
            this.instanceColumn.FieldName = "ApplyToInstance";
            this.instanceColumn.Name = "instanceColumn";
            this.instanceColumn.Visible = true;
            this.instanceColumn.VisibleIndex = 3;
            // 
            // componentOccurrenceColumn
            // 
            this.componentOccurrenceColumn.Caption = "Component Occurrence";
            this.componentOccurrenceColumn.ColumnEdit = this.repositoryItemCheckEdit1;
            this.componentOccurrenceColumn.FieldName = "ApplyToComponentOccurrence";
            this.componentOccurrenceColumn.Name = "componentOccurrenceColumn";
            this.componentOccurrenceColumn.Visible = true;
            this.componentOccurrenceColumn.VisibleIndex = 4;
            // 
            // pmiColumn
            // 
            this.pmiColumn.Caption = "GD&T";
            this.pmiColumn.ColumnEdit = this.repositoryItemCheckEdit1;
            this.pmiColumn.FieldName = "ApplyToGdt";
            this.pmiColumn.Name = "pmiColumn";
            this.pmiColumn.Visible = true;
            this.pmiColumn.VisibleIndex = 5;
            // 
            // supColumn
            // 
            this.supColumn.Caption = "Supplemental Geometry";
            this.supColumn.ColumnEdit = this.repositoryItemCheckEdit1;
            this.supColumn.FieldName = "ApplyToSup";
            this.supColumn.Name = "supColumn";
            this.supColumn.Visible = true;
            this.supColumn.VisibleIndex = 6;
            // 
            // viewColumn
            // 
            this.viewColumn.Caption = "View";
            this.viewColumn.ColumnEdit = this.repositoryItemCheckEdit1;
            this.viewColumn.FieldName = "ApplyToView";
            this.viewColumn.Name = "viewColumn";
            this.viewColumn.Visible = true;
            this.viewColumn.VisibleIndex = 7;
            // 
            // occurrenceColumn
            // 
            this.occurrenceColumn.Caption = "Entity";
            this.occurrenceColumn.ColumnEdit = this.repositoryItemCheckEdit1;
            this.occurrenceColumn.FieldName = "ApplyToOccurrence";
            this.occurrenceColumn.Name = "occurrenceColumn";
            this.occurrenceColumn.Visible = true;
            this.occurrenceColumn.VisibleIndex = 8;
            // 
            // AttributeEditorForm
            // 
            this.AcceptButton = this.okButton;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.cancelButton;
            this.ClientSize = new System.Drawing.Size(850, 405);
            this.Controls.Add(this.gridControl1);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.dataConnectorSettingsButton);
            this.Controls.Add(this.dataConnectorCombo);
            this.Controls.Add(this.removeButton);
            this.Controls.Add(this.cancelButton);
            this.Controls.Add(this.okButton);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MinimumSize = new System.Drawing.Size(544, 209);
            this.Name = "AttributeEditorForm";
            this.Text = "Import from Data Connector";
            ((System.ComponentModel.ISupportInitialize)(this.gridControl1)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.gridView1)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.repositoryItemCheckEdit1)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private System.Windows.Forms.Button cancelButton;
        private System.Windows.Forms.Button okButton;
        private System.Windows.Forms.Button removeButton;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Button dataConnectorSettingsButton;
        private System.Windows.Forms.ComboBox dataConnectorCombo;
        private DevExpress.XtraGrid.GridControl gridControl1;
        private DevExpress.XtraGrid.Views.Grid.GridView gridView1;
        private DevExpress.XtraGrid.Columns.GridColumn attributeColumn;
        private DevExpress.XtraGrid.Columns.GridColumn componentColumn;
        private DevExpress.XtraGrid.Columns.GridColumn instanceColumn;
        private DevExpress.XtraEditors.Repository.RepositoryItemCheckEdit repositoryItemCheckEdit1;
        private DevExpress.XtraGrid.Columns.GridColumn workspaceColumn;
        private DevExpress.XtraGrid.Columns.GridColumn componentOccurrenceColumn;
        private DevExpress.XtraGrid.Columns.GridColumn occurrenceColumn;
        private DevExpress.XtraGrid.Columns.GridColumn pmiColumn;
        private DevExpress.XtraGrid.Columns.GridColumn supColumn;
        private DevExpress.XtraGrid.Columns.GridColumn viewColumn;
    }
}
