/*
 * Describes one PDF section: its id, display name, whether it is special, and Attach and Embed
 * flags that raise PropertyChanged only when their value actually changes.
 */
namespace Selmevex.Core.Solidworks.Addin
{
	using System.Collections.Generic;
	using System.ComponentModel;
	using Core.Framework.Formats;

	public class SectionDetails : INotifyPropertyChanged
	{
		private readonly bool isSpecial;
		private readonly string name;
		private readonly PdfSectionId sectionId;
		private bool attach;
		private bool embed;

		/// <summary>
		/// Chains to the four-argument constructor with attach false and embed true, which sets
		/// isSpecial to false, and then sets it to true. The body runs after the chained
		/// constructor, so this order is what makes the flag keep its true value.
		/// </summary>
		public SectionDetails(PdfSectionId sectionId, string name)
			: this(sectionId, name, false, true)
		{
			this.isSpecial = true;
		}

		public SectionDetails(PdfSectionId sectionId, string name, bool attach, bool embed)
		{
			this.sectionId = sectionId;
			this.name = name;
			this.attach = attach;
			this.embed = embed;
			this.isSpecial = false;
		}

		public PdfSectionId SectionId
		{
			get { return sectionId; }
		}

		public bool IsSpecial
		{
			get { return isSpecial; }
		}

		public string Name
		{
			get { return name; }
		}

		public bool Embed
		{
			get { return embed; }
			set
			{
				if (embed == value)
					return;
				embed = value;
				FirePropertyChanged("Embed");
			}
		}

		public bool Attach
		{
			get { return attach; }
			set
			{
				if (attach == value)
					return;

				attach = value;
				FirePropertyChanged("Attach");
			}
		}

		public List<string> FileNames { get; set; }

		#region INotifyPropertyChanged Members

		public event PropertyChangedEventHandler PropertyChanged;

		public void FirePropertyChanged(string propertyName)
		{
			if (PropertyChanged != null)
				PropertyChanged.Invoke(this, new PropertyChangedEventArgs(propertyName));
		}

		#endregion
	}
}
