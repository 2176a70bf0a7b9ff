/*
 * Hosts a WPF settings control inside a WinForms dialog and connects the view model's button
 * callbacks to file dialogs. Changes to the output file, template file, attach and embed flags and
 * the item list re-run validation. Validation updates help labels and bad flags, then recomputes
 * IsOk. Files can also be added by dragging them onto the hosted control. OK closes the dialog
 * with DialogResult.OK and Escape closes it with Cancel.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Forms.Integration;

namespace Selmevex.Core.Solidworks.Addin
{
	public partial class PdfSettingsForm : Form
	{
		private readonly PdfSettingsValidator validator = new PdfSettingsValidator();
		/// <summary>
		/// Owns the view model; the ViewModel property reads through this control, so all wiring in
		/// the constructor targets this instance.
		/// </summary>
		private readonly PdfSettingsControl pdfSettingsControl = new PdfSettingsControl
		{
			ViewModel = new PdfSettingsViewModel()
		};

		private const string GoodOutputFileLabel = "Please choose the location and file name for the PDF file.";
		private const string GoodTemplateFileLabel = "Please choose the file that will be used as the template for creating the PDF.";
		private const string GoodExternalContentLabel = "Use this to include additional files in the published PDF.";

		public PdfSettingsForm()
		{
			InitializeComponent();
			pdfSettingsControl.AllowDrop = true;
			pdfSettingsControl.DragOver += HandleDragOver;
			pdfSettingsControl.Drop += HandleDragDrop;
			externalFileControlHost.Child = pdfSettingsControl;

			ViewModel.OutputFileHelpLabel = GoodOutputFileLabel;
			ViewModel.TemplateFileHelpLabel = GoodTemplateFileLabel;
			ViewModel.ExternalContentHelpLabel = GoodExternalContentLabel;
			ViewModel.HandleOkButton = () =>
			{
				DialogResult = DialogResult.OK;
				Close();
			};
			ViewModel.HandleOutputFileButton = () =>
			{
				ViewModel.OutputFile = SafeSelectFile(outputFileDialog, ViewModel.OutputFile);
			};
			ViewModel.HandleTemplateFileButton = () =>
			{
				ViewModel.TemplateFile = SafeSelectFile(templateFileDialog, ViewModel.TemplateFile);
			};
			ViewModel.HandleExternalFileButton = () =>
			{
				var path = SafeSelectFile(externalFileDialog, "");
				// Keeps a cancelled or nonexistent selection out of the item list.
				if (File.Exists(path))
					ViewModel.Items.Add(new PdfSettingsViewModel.FileItem(path));
			};

			ViewModel.PropertyChanged += HandlePropertyChanged;
			// Adding or removing items can change whether an attach or embed choice is required,
			// so every list change re-runs the OK check.
			ViewModel.Items.ListChanged += (sender, e) => { EnableOk(); };
		}

		private void HandlePropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			switch (e.PropertyName)
			{
				case nameof(PdfSettingsViewModel.OutputFile):
					ValidateOutputFile();
					break;
				case nameof(PdfSettingsViewModel.TemplateFile):
					ValidateTemplateFile();
					break;
				case nameof(PdfSettingsViewModel.IsExpanded):
					Expand();
					break;
				case nameof(PdfSettingsViewModel.Attach):
				case nameof(PdfSettingsViewModel.Embed):
					EnableOk();
					break;
			}
		}

		private void EnableOk()
		{
			// External content is acceptable when there are no items or a mode is chosen; for
			// example, two items with Attach and Embed both false mark it bad and force IsOk
			// false.
			var externalContent = ViewModel.Items.Count == 0 || ViewModel.Attach || ViewModel.Embed;
			ViewModel.IsExternalContentBad = !externalContent;
			ViewModel.ExternalContentHelpLabel = externalContent ? GoodExternalContentLabel : "Please specify whether to attach this content to the PDF or embed it within the PDF.";
			ViewModel.IsOk = !ViewModel.IsOutputFileBad && !ViewModel.IsTemplateFileBad && externalContent;
		}

		private void ValidateOutputFile()
		{
			string help;
			// The validator returns false with a help message when the path is invalid; that
			// message is shown only in that case.
			ViewModel.IsOutputFileBad = !validator.ValidateOutputFile(ViewModel.OutputFile, out help);
			ViewModel.OutputFileHelpLabel = ViewModel.IsOutputFileBad ? help : GoodOutputFileLabel;
			EnableOk();
		}

		private void ValidateTemplateFile()
		{
			string help;
			ViewModel.IsTemplateFileBad = !validator.ValidateTemplateFile(ViewModel.TemplateFile, out help);
			ViewModel.TemplateFileHelpLabel = ViewModel.IsTemplateFileBad ? help : GoodTemplateFileLabel;
			EnableOk();
		}

		/// <summary>
		/// Shows the dialog starting from the current path, retrying with simpler start settings if
		/// showing fails, and returns the chosen file or the unchanged current value.
		/// </summary>
		private static string SafeSelectFile(FileDialog dialog, string currentValue)
		{
			try
			{
				try
				{
					// For example, C:\out\a.pdf starts the dialog in C:\out with a.pdf prefilled;
					// if splitting the path throws, the raw value is used as the file name.
					dialog.InitialDirectory = Path.GetDirectoryName(currentValue);
					dialog.FileName = Path.GetFileName(currentValue);
				}
				catch (Exception)
				{
					dialog.FileName = currentValue;
				}

				if (dialog.ShowDialog() == DialogResult.OK)
					return dialog.FileName;
			}
			catch (InvalidOperationException)
			{
				try
				{
					dialog.FileName = null;
					dialog.InitialDirectory = currentValue;
					if (dialog.ShowDialog() == DialogResult.OK)
						return dialog.FileName;
				}
				catch (Exception)
				{
					dialog.InitialDirectory = null;
					if (dialog.ShowDialog() == DialogResult.OK)
						return dialog.FileName;
				}
			}

			// Reached on cancel, so the caller's property keeps its previous value.
			return currentValue;
		}

		public PdfSettingsViewModel ViewModel { get { return pdfSettingsControl.ViewModel; } }

		protected override bool ProcessDialogKey(Keys keyData)
		{
			if (keyData == Keys.Escape)
			{
				DialogResult = DialogResult.Cancel;
				Close();
			}

			// The base handling still runs after an Escape close.
			return base.ProcessDialogKey(keyData);
		}

		private void Expand()
		{
		}

		protected void HandleDragOver(object sender, System.Windows.DragEventArgs dragEventArgs)
		{
			// Only file-list data gets the Copy effect; anything else shows as not droppable.
			if (dragEventArgs.Data.GetDataPresent(System.Windows.DataFormats.FileDrop))
				dragEventArgs.Effects = System.Windows.DragDropEffects.Copy;
			else
				dragEventArgs.Effects = System.Windows.DragDropEffects.None;
		}

		protected void HandleDragDrop(object sender, System.Windows.DragEventArgs dragEventArgs)
		{
			System.Windows.IDataObject obj = dragEventArgs.Data;
			if (obj.GetDataPresent(System.Windows.DataFormats.FileDrop))
			{
				this.Focus();
				// Dropped paths are added as given, without the existence check the browse button
				// applies.
				ViewModel.IsExpanded = true;
				var files = (string[])obj.GetData(System.Windows.DataFormats.FileDrop);
				foreach (var file in files)
					ViewModel.Items.Add(new PdfSettingsViewModel.FileItem(file));
			}
		}
	}
}
