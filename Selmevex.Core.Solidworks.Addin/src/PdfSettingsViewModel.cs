/*
 * Holds the state of the PDF settings form for two-way binding, and each setter raises
 * PropertyChanged so the view updates. The button behavior is supplied from outside: the owner
 * assigns Action delegates that PdfSettingsControl invokes on click. The validity flags and help
 * labels are only stored here for the owner to set. Items is the file list that the control's
 * Delete key edits.
 */
namespace Selmevex.Core.Solidworks.Addin
{
	using System;
	using System.Collections.Generic;
	using System.ComponentModel;
	using System.IO;
	using System.Runtime.CompilerServices;

	/// <summary>
	///     Provide a view model for the PDF settings form. This allows the form to include the settings but also the
	///     the operations form items that will be needed later in the process.
	/// </summary>
	public class PdfSettingsViewModel : INotifyPropertyChanged
	{
		public event PropertyChangedEventHandler PropertyChanged;

		public string OutputFile
		{
			get { return outputFile;  }
			set
			{
				outputFile = value;
				OnPropertyChanged("OutputFile");
			}
		}

		public string TemplateFile
		{
			get { return templateFile; }
			set
			{
				templateFile = value;
				OnPropertyChanged("TemplateFile");
			}
		}

		public bool RememberOutputLocation
		{
			get { return rememberOutputLocation; }
			set
			{
				rememberOutputLocation = value;
				OnPropertyChanged("RememberOutputLocation");
			}
		}

		public bool Attach
		{
			get { return attach; }
			set
			{
				attach = value;
				OnPropertyChanged("Attach");
			}
		}
		public bool Embed
		{
			get { return embed; }
			set
			{
				embed = value;
				OnPropertyChanged("Embed");
			}
		}

		public BindingList<FileItem> Items
		{
			get { return items; }
		}

		public FileItem SelectedItem
		{
			get { return selectedItem; }
			set
			{
				selectedItem = value;
				OnPropertyChanged("SelectedItem");
			}
		}

		/// <summary>
		/// Unlike the other setters, this one skips the notification when the value is unchanged,
		/// so the control's visibility handler does not run for an assignment that changes nothing.
		/// </summary>
		public bool IsExpanded
		{
			get { return isExpanded; }
			set
			{
				if (value == isExpanded)
					return;

				isExpanded = value;
				OnPropertyChanged("IsExpanded");

			}
		}

		/// <summary>
		/// Copies the delegate to a local first, so a handler removed on another thread between the
		/// null check and the call cannot lead to a null invocation.
		/// </summary>
		protected virtual void OnPropertyChanged(string propertyName)
		{
			PropertyChangedEventHandler handler = PropertyChanged;
			if (handler != null) handler(this, new PropertyChangedEventArgs(propertyName));
		}

		/// <summary>
		/// With no selection, or a selection that is not in the list, BindingList.Remove returns
		/// false and the list is left unchanged. SelectedItem is not cleared here.
		/// </summary>
		public void RemoveSelectedItem()
		{
			items.Remove(selectedItem);
		}

		/// <summary>
		/// The owner must assign each of these before the form is used, because the control invokes
		/// them directly.
		/// </summary>
		public Action HandleOutputFileButton { get; set; }
		public Action HandleTemplateFileButton { get; set; }
		public Action HandleExternalFileButton { get; set; }
		public Action HandleOkButton { get; set; }

		public bool IsOutputFileBad
		{
			get { return isOutputFileBad; }
			set
			{
				isOutputFileBad = value;
				OnPropertyChanged("IsOutputFileBad");
			}
		}
		public bool IsTemplateFileBad
		{
			get { return isTemplateFileBad; }
			set
			{
				isTemplateFileBad = value;
				OnPropertyChanged("IsTemplateFileBad");
			}
		}
		public bool IsExternalContentBad
		{
			get { return isExternalContentBad; }
			set
			{
				isExternalContentBad = value;
				OnPropertyChanged("IsExternalContentBad");
			}
		}

		public bool IsOk
		{
			get { return isOk; }
			set
			{
				isOk = value;
				OnPropertyChanged("IsOk");
			}
		}

		public string OutputFileHelpLabel
		{
			get { return outputFileHelpLabel; }
			set
			{
				outputFileHelpLabel = value;
				OnPropertyChanged("OutputFileHelpLabel");
			}
		}
		public string TemplateFileHelpLabel
		{
			get { return templateFileHelpLabel; }
			set
			{
				templateFileHelpLabel = value;
				OnPropertyChanged("TemplateFileHelpLabel");
			}
		}
		public string ExternalContentHelpLabel
		{
			get { return externalContentHelpLabel; }
			set
			{
				externalContentHelpLabel = value;
				OnPropertyChanged("ExternalContentHelpLabel");
			}
		}

		private readonly BindingList<FileItem> items = new BindingList<FileItem>();
		private FileItem selectedItem;
		private bool attach;
		private bool embed;
		private string outputFile;
		private string templateFile;
		private bool rememberOutputLocation;
		private bool isExpanded;
		private bool isOutputFileBad;
		private bool isTemplateFileBad;
		private bool isOk;
		private string outputFileHelpLabel;
		private string templateFileHelpLabel;
		private string externalContentHelpLabel;
		private bool isExternalContentBad;
		#region Nested type: FileItem

		/// <summary>
		/// Wraps a full path. ShortName keeps only the last segment through Path.GetFileName, so
		/// dir\notes.pdf gives notes.pdf.
		/// </summary>
		public class FileItem
		{
			private readonly string fileName;

			public FileItem(string fileName)
			{
				this.fileName = fileName;
			}

			public string FileName
			{
				get { return fileName; }
			}

			public string ShortName
			{
				get { return Path.GetFileName(fileName); }
			}
		}

		#endregion
	}
}
