/*
 * A modal list dialog that lets the user pick one item from a bound list and reports the choice
 * through an event. A caller binds the list with SetDataSource and shows the form with Display,
 * which blocks. OK is enabled only while a row is selected; clicking it raises SelectionCompleted,
 * and SelectedItem then returns the chosen entry. OK itself does not close the dialog: it closes
 * when Close is called through IEntitySelectionView, or when Cancel or Escape is used via
 * CancelButton.
 */
using System;
using System.Windows.Forms;
using Selmevex.Core.Workstation.Controllers;
using System.ComponentModel;
using Selmevex.Core.Workstation.Interfaces;

namespace Selmevex.Core.Workstation
{
	public class EntitySelectionForm : Form, IEntitySelectionView
	{
		/// <summary>
		/// Raised only from the OK click handler, and only when something has subscribed.
		/// </summary>
		public event EventHandler<EventArgs> SelectionCompleted;

		private System.ComponentModel.IContainer components;
		private System.Windows.Forms.Button okBtn;
		private System.Windows.Forms.Button cancelBtn;
		private ListBox entityList;

		public EntitySelectionForm()
		{
			this.InitializeComponent();
			// Starts disabled because nothing is selected yet; the SelectedIndexChanged handler
			// turns it on once a row is picked.
			okBtn.Enabled = false;
			this.entityList.SelectedIndexChanged += new EventHandler(entityList_SelectedIndexChanged);
		}

		private void entityList_SelectedIndexChanged(object sender, EventArgs e)
		{
			// SelectedIndex is -1 when nothing is selected, so OK stays off for an empty list or a
			// cleared selection.
			okBtn.Enabled = entityList.SelectedIndex > -1;
		}

		public EntitySelectionController.EntitySelectionItem SelectedItem
		{
			// Indexes the bound IBindingList at the selected row, so it needs a data source and a
			// selection, because index -1 is out of range. Since OK is enabled only while a row is
			// selected, a selection exists whenever SelectionCompleted fires.
			get { return (EntitySelectionController.EntitySelectionItem)((IBindingList)entityList.DataSource)[entityList.SelectedIndex]; }
			// IndexOf returns -1 for an item not in the list; that clears the selection and,
			// through the change handler, disables OK.
			set { this.entityList.SelectedIndex = ((IBindingList)entityList.DataSource).IndexOf(value); }
		}

        void IEntitySelectionView.Close()
        {
            // Inside this explicit interface member, this.Close() binds to Form.Close rather than
            // back to this member, so there is no recursion.
            this.Close();
        }

        public void SetDataSource(IBindingList dataSource)
        {
            // Replaces any previously bound list. SelectedItem reads from this same object, so it
            // must implement IBindingList.
            this.entityList.DataSource = dataSource;
        }

		public void Display()
		{
			// Blocks until the form closes and discards the DialogResult, so a caller learns of a
			// choice only through SelectionCompleted.
			this.ShowDialog();
		}

		private void okBtn_Click(object sender, EventArgs e)
		{
			// Skips raising the event when nothing has subscribed. OK has no DialogResult, so the
			// dialog stays open after this.
			if (SelectionCompleted != null)
			{
				SelectionCompleted(this, new EventArgs());
			}
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		/// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
		protected override void Dispose(bool disposing)
		{
			// The container is disposed only on the explicit Dispose path, not during
			// finalization.
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		#region Windows Form Designer generated code

		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.okBtn = new System.Windows.Forms.Button();
			this.cancelBtn = new System.Windows.Forms.Button();
			this.entityList = new System.Windows.Forms.ListBox();
			this.SuspendLayout();
			// 
			// okButton
			// 
			this.okBtn.Anchor = (System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right);
			this.okBtn.Location = new System.Drawing.Point(203, 403);
			this.okBtn.Name = "okButton";
			this.okBtn.Size = new System.Drawing.Size(75, 23);
			this.okBtn.TabIndex = 1;
			this.okBtn.Text = "OK";
			this.okBtn.UseVisualStyleBackColor = true;
			this.okBtn.Click += new System.EventHandler(this.okBtn_Click);
			// 
			// cancelButton
			// 
			this.cancelBtn.Anchor = (System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right);
			this.cancelBtn.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.cancelBtn.Location = new System.Drawing.Point(284, 403);
			this.cancelBtn.Name = "cancelButton";
			this.cancelBtn.Size = new System.Drawing.Size(75, 23);
			this.cancelBtn.TabIndex = 2;
			this.cancelBtn.Text = "Cancel";
			this.cancelBtn.UseVisualStyleBackColor = true;
			// 
			// listBox1
			// 
			this.entityList.Anchor = (((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right);
			this.entityList.FormattingEnabled = true;
			this.entityList.Location = new System.Drawing.Point(0, 0);
			this.entityList.Name = "listBox1";
			this.entityList.Size = new System.Drawing.Size(371, 394);
			this.entityList.TabIndex = 3;
			// 
			// EntitySelectionForm
			// 
			this.AcceptButton = this.okBtn;
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.AutoSize = true;
			this.CancelButton = this.cancelBtn;
			this.ClientSize = new System.Drawing.Size(371, 438);
			this.Controls.Add(this.entityList);
			this.Controls.Add(this.cancelBtn);
			this.Controls.Add(this.okBtn);
			this.MinimumSize = new System.Drawing.Size(376, 206);
			this.Name = "EntitySelectionForm";
			this.ShowIcon = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "Please select a part or assembly";
			this.ResumeLayout(false);

		}
		#endregion
	}
}
