/*
 * Keeps the ordered list of PDF sections shown by ObjectOrderControl and converts it to and from
 * the text stored in the ObjectOrder setting. InitFromString fills the list from that text using
 * the shared SectionDetails instances in sectionMap, and ToString writes the list back in the same
 * format.
 */
namespace Selmevex.Core.Solidworks.Addin
{
	using System.Collections.Generic;
	using System.ComponentModel;
	using System.Globalization;
	using Core.Framework.Formats;

	public class ObjectOrderViewModel : INotifyPropertyChanged
	{
		private readonly BindingList<SectionDetails> objectOrder = new BindingList<SectionDetails>();

		/// <summary>
		/// One instance per section id, which both parsing and the list reuse, so edits made
		/// through the list change these objects. Template is built with the two-argument
		/// constructor and is the only special section.
		/// </summary>
		private readonly Dictionary<PdfSectionId, SectionDetails> sectionMap = new Dictionary<PdfSectionId, SectionDetails>
		{
			{PdfSectionId.TitleBlock, new SectionDetails(PdfSectionId.TitleBlock, "Title Block Table", false, true)},
			{PdfSectionId.Template, new SectionDetails(PdfSectionId.Template, "3D & Template")},
			{PdfSectionId.BomTables, new SectionDetails(PdfSectionId.BomTables, "BOM Tables", false, true)},
			{PdfSectionId.Objects, new SectionDetails(PdfSectionId.Objects, "Objects", false, true)},
			{PdfSectionId.ExternalContent, new SectionDetails(PdfSectionId.ExternalContent, "External Content", false, true)},
		};

		private SectionDetails selectedSection;

		public BindingList<SectionDetails> ObjectOrder
		{
			get { return objectOrder; }
		}

		public SectionDetails SelectedSection
		{
			get { return selectedSection; }
			set
			{
				if (selectedSection == value)
					return;

				selectedSection = value;
				FirePropertyChanged("SelectedSection");
			}
		}

		/// <summary>
		/// Writes each entry as id, Attach and Embed followed by a semicolon, for example
		/// "TitleBlock,False,True;Template,False,True;". bool.Parse in InitFromString accepts this
		/// casing.
		/// </summary>
		public override string ToString()
		{
			string retval = "";
			foreach (SectionDetails sd in objectOrder)
				retval += string.Format(CultureInfo.InvariantCulture, "{0},{1},{2};", sd.SectionId, sd.Attach, sd.Embed);
			return retval;
		}

		/// <summary>
		/// An id that is not a PdfSectionId member, or an entry with fewer than three non-empty
		/// fields, throws. An id listed twice adds the same instance twice.
		/// </summary>
		public void InitFromString(string serializedText)
		{
			string[] sections = serializedText.Split(new[] {';'}, System.StringSplitOptions.RemoveEmptyEntries);
			foreach (string section in sections)
			{
				string[] name_enable = section.Split(new[] {','}, System.StringSplitOptions.RemoveEmptyEntries);
				PdfSectionId id = (PdfSectionId)System.Enum.Parse(typeof(PdfSectionId), name_enable[0]);
				bool attach = bool.Parse(name_enable[1]);
				bool embed = bool.Parse(name_enable[2]);
				SectionDetails details = sectionMap[id];
				details.Attach = attach;
				details.Embed = embed;
				objectOrder.Add(details);
			}
			// Appends every section the text left out, so each entry in sectionMap appears in the
			// list. Contains compares references here, which matches the shared instances.
			foreach (var kvp in sectionMap)
			{
				if (!objectOrder.Contains(kvp.Value))
					objectOrder.Add(kvp.Value);
			}
		}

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
