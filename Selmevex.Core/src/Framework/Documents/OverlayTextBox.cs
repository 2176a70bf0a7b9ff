/*
 * Holds one overlay text box's display settings and the component it belongs to, and moves them to
 * and from XML. The settings are box and leader line types, border and background strings, leader
 * line anchor and end points, width and rich text. WriteXml emits one child element per value in a
 * fixed order and stores the owner as a key from the fingerprint catalog. ReadXml walks the same
 * elements forward in that order and resolves the key back through the catalog.
 * CreateOverlayTextBoxFromXml builds an empty instance and fills it through ReadXml.
 */
namespace Selmevex.Core.Framework.Documents
{
    using System;
    using System.Globalization;
    using System.Xml;
    using Selmevex.Core.Framework.Utility;
    using Selmevex.Core.Framework.Utility.Math;

    [Serializable]
    public partial class OverlayTextBox : IOverlayTextBox, IEquatable<IOverlayTextBox>
    {
        private string publishedName;
        private ICoreFingerprint ownerComponent;
        private string textBoxBoxType;
        private string textBoxLeaderLineType;
        /// <summary>
        /// Border width and the two colors are kept as strings and written and read verbatim, with
        /// no parsing in either direction.
        /// </summary>
        private string textBoxBorderWidth;
        private string textBoxBorderColor;
        private string textBoxBackgroundColor;
        /// <summary>
        /// Serialized under the tag HasLeaderLineStart; the anchor point itself is written and read
        /// whether this flag is true or false.
        /// </summary>
        private bool hasLeaderLine3dAnchorPoint;
        private Vector3d leaderLine3dAnchorPoint;
        private Vector2d leaderLineEnd;
        /// <summary>
        /// Written with the invariant culture and read back as an XML float, so the text form does
        /// not depend on the machine's culture.
        /// </summary>
        private float textBoxWidth;
        private string richText;

        public OverlayTextBox(string publishedName, ICoreFingerprint ownerComponent)
        {
            this.publishedName = publishedName;
            this.ownerComponent = ownerComponent;
        }

        /// <summary>
        /// Leaves strings null, the flag false and the width zero until ReadXml or the setters fill
        /// them.
        /// </summary>
        public OverlayTextBox()
        {
        }

        public string PublishedName { get => this.publishedName; set => this.publishedName = value; }

        public ICoreFingerprint OwnerComponent { get => this.ownerComponent; set => this.ownerComponent = value; }

        public string TextBoxBoxType { get => this.textBoxBoxType; set => this.textBoxBoxType = value; }

        public string TextBoxLeaderLineType { get => this.textBoxLeaderLineType; set => this.textBoxLeaderLineType = value; }

        public string TextBoxBorderWidth { get => this.textBoxBorderWidth; set => this.textBoxBorderWidth = value; }

        public string TextBoxBorderColor { get => this.textBoxBorderColor; set => this.textBoxBorderColor = value; }

        public string TextBoxBackgroundColor { get => this.textBoxBackgroundColor; set => this.textBoxBackgroundColor = value; }

        public bool HasLeaderLine3dAnchorPoint { get => this.hasLeaderLine3dAnchorPoint; set => this.hasLeaderLine3dAnchorPoint = value; }

        public Vector3d LeaderLine3dAnchorPoint { get => this.leaderLine3dAnchorPoint; set => this.leaderLine3dAnchorPoint = value; }

        public Vector2d LeaderLineEnd { get => this.leaderLineEnd; set => this.leaderLineEnd = value; }

        public float TextBoxWidth { get => this.textBoxWidth; set => this.textBoxWidth = value; }

        public string RichText { get => this.richText; set => this.richText = value; }

        public void ReadXml(XmlReader reader, Version scriptVersion, IFingerprintCatalog fingerprintCatalog)
        {
            // Moves to the first PublishedName descendant of the current node, so the reader must
            // start on the text box's enclosing element.
            reader.ReadToDescendant("PublishedName");
            reader.GetAttribute("version");
            // ReadString leaves the reader on this element's end tag, which is why the next step
            // jumps explicitly to the following sibling.
            this.PublishedName = reader.ReadString();
            reader.ReadToNextSibling("TextBoxBoxType");
            this.TextBoxBoxType = reader.ReadElementContentAsString();
            // ReadElementContentAsString already moves past the element it reads, so the reader
            // usually sits on this one; the IsStartElement test keeps ReadToNextSibling from
            // skipping over it. The same pattern repeats below, and because it only moves forward,
            // the elements must arrive in the order WriteXml emits them.
            if (!reader.IsStartElement("TextBoxLeaderLineType")) reader.ReadToNextSibling("TextBoxLeaderLineType");
            this.TextBoxLeaderLineType = reader.ReadElementContentAsString();
            if (!reader.IsStartElement("TextBoxBorderWidth")) reader.ReadToNextSibling("TextBoxBorderWidth");
            this.TextBoxBorderWidth = reader.ReadElementContentAsString();
            if (!reader.IsStartElement("TextBoxBorderColor")) reader.ReadToNextSibling("TextBoxBorderColor");
            this.TextBoxBorderColor = reader.ReadElementContentAsString();
            if (!reader.IsStartElement("TextBoxBackgroundColor")) reader.ReadToNextSibling("TextBoxBackgroundColor");
            this.TextBoxBackgroundColor = reader.ReadElementContentAsString();
            // The file names the anchor flag and point HasLeaderLineStart and LeaderLineStart;
            // these tags must stay identical to the ones WriteXml uses.
            if (!reader.IsStartElement("HasLeaderLineStart")) reader.ReadToNextSibling("HasLeaderLineStart");
            // bool.Parse accepts the True or False text that bool.ToString writes, ignoring case;
            // any other text throws a FormatException.
            this.HasLeaderLine3dAnchorPoint = bool.Parse(reader.ReadElementContentAsString());
            if (!reader.IsStartElement("LeaderLineStart")) reader.ReadToNextSibling("LeaderLineStart");
            // Parsed by the Vector3d string constructor from the text that Vector3d.ToString
            // produced when writing.
            this.LeaderLine3dAnchorPoint = new Vector3d(reader.ReadElementContentAsString());
            if (!reader.IsStartElement("LeaderLineEnd")) reader.ReadToNextSibling("LeaderLineEnd");
            this.LeaderLineEnd = new Vector2d(reader.ReadElementContentAsString());
            if (!reader.IsStartElement("TextBoxWidth")) reader.ReadToNextSibling("TextBoxWidth");
            // Read as an XML float, so a value written as "12.5" parses the same whatever the
            // current culture.
            this.TextBoxWidth = reader.ReadElementContentAsFloat();
            if (!reader.IsStartElement("RichText")) reader.ReadToNextSibling("RichText");
            this.RichText = reader.ReadElementContentAsString();
            if (!reader.IsStartElement("OwnerComponent")) reader.ReadToNextSibling("OwnerComponent");
            // Turns the stored catalog key back into a fingerprint object.
            this.ownerComponent = fingerprintCatalog.GetFingerprint(reader.ReadElementString("OwnerComponent"));
        }

        public void WriteXml(XmlWriter writer, IFingerprintCatalog fingerprintCatalog)
        {
            writer.WriteStartElement("PublishedName");
            // The attribute value is fixed at "1".
            writer.WriteAttributeString("version", "1");
            writer.WriteString(this.PublishedName);
            writer.WriteEndElement();
            writer.WriteElementString("TextBoxBoxType", this.TextBoxBoxType);
            writer.WriteElementString("TextBoxLeaderLineType", this.TextBoxLeaderLineType);
            writer.WriteElementString("TextBoxBorderWidth", this.TextBoxBorderWidth);
            writer.WriteElementString("TextBoxBorderColor", this.TextBoxBorderColor);
            writer.WriteElementString("TextBoxBackgroundColor", this.TextBoxBackgroundColor);
            // Produces "True" or "False", which bool.Parse reads back.
            writer.WriteElementString("HasLeaderLineStart", this.HasLeaderLine3dAnchorPoint.ToString());
            writer.WriteElementString("LeaderLineStart", this.LeaderLine3dAnchorPoint.ToString());
            writer.WriteElementString("LeaderLineEnd", this.LeaderLineEnd.ToString());
            // The invariant culture keeps a dot as the decimal separator, for example 12.5 becomes
            // "12.5" rather than "12,5", matching the culture-free float read.
            writer.WriteElementString("TextBoxWidth", this.TextBoxWidth.ToString(CultureInfo.InvariantCulture));
            writer.WriteElementString("RichText", this.RichText);
            // AddToOrUpdateCatalog registers the owner and returns the key that GetFingerprint
            // maps back to it when reading.
            writer.WriteElementString("OwnerComponent", fingerprintCatalog.AddToOrUpdateCatalog(this.OwnerComponent));
        }

        /// <summary>
        /// Creates a new OverlayTextBox from the xml file.
        /// </summary>
        ///
        /// <param name="reader">
        /// A <see cref="XmlReader"/> that is used to load the text box from an xml file.
        /// </param>
        /// <param name="scriptVersion">A <see cref="Version"/> representing the version that the script was saved with.</param>
        /// <param name="fingerprintCatalog">A <see cref="IFingerprintCatalog"/> representing the catalog used when reading in the fingerprints.</param>
        ///
        /// <returns>
        /// A <see cref="IOverlayTextBox"/> instance that has the same values as the overlay text box from the xml file.
        /// </returns>
        public static IOverlayTextBox CreateOverlayTextBoxFromXml(XmlReader reader, Version scriptVersion, IFingerprintCatalog fingerprintCatalog)
        {
            var ob = new OverlayTextBox();
            ob.ReadXml(reader, scriptVersion, fingerprintCatalog);
            return ob;
        }
    }
}
