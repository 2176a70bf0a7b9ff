/*
 * Stores one 3D text note: its text, font and colors, placement and alignment in a plane, an
 * optional leader line, and links to a target occurrence and an owner component. ReadXml and
 * WriteXml round-trip it as a flat run of sibling elements in one fixed order. The reader only
 * moves forward, so any element added, removed or reordered in WriteXml needs the same change in
 * ReadXml. A "version" attribute on PublishedName tells ReadXml which trailing elements to expect.
 * Fingerprint links are stored as ids from an IFingerprintCatalog and resolved back through the
 * catalog when read. DeepCopy and Equals work on the same fields the XML carries.
 */
#region Using Statements

using System;
using System.Drawing;
using System.Globalization;
using System.Xml;
using Selmevex.Core.Component.Cad.Interfaces.Documents;
using Selmevex.Core.Component.Cad.Interfaces.Fingerprints;
using Selmevex.Core.Framework.Implementation.Utility;
using Selmevex.Core.Framework.Interfaces.Documents;
using Selmevex.Core.Framework.Interfaces.Utility;
using Selmevex.Core.Framework.Interfaces.Utility.Math;

#endregion Using Statements

namespace Selmevex.Core.Component.Cad.Implementation.Documents
{
    [Serializable]
    public class Annotation3d : IAnnotation3d
    {
        private string publishedName;
        private string annotationText;
        private float textHeightInMeters;
        private Color textColor;
        /// <summary>
        /// Starts as FontInfo(1f, 1f, 1f) so it is never null, even on an instance built by the
        /// parameterless constructor. Equals, DeepCopy and the XML methods leave this field out, so
        /// it keeps whatever value the instance already has.
        /// </summary>
        private IFontInfo fontInfo = new FontInfo(1f, 1f, 1f);
        private Font font;
        private Vector3d annotationPlaneNormal = new Vector3d();
        private Vector3d annotationPlaneUpDirection = new Vector3d();
        private Point3d textLocation = new Point3d();
        private Point3d leaderLineEndLocation = new Point3d();
        private TextHorizontalAlignment horizontalAlignment;
        private TextVerticalAlignment verticalAlignment;
        private Color leaderLineColor;
        private float textBoxWidth;
        /// <summary>
        /// Null means the note is linked to no occurrence. WriteXml stores that as an empty
        /// element, and ReadXml turns an empty element back into null.
        /// </summary>
        private ICoreFingerprint targetOccurrence;
        private double targetOccurrenceAmount;
        private Point3d targetOccurrenceCentroid = new Point3d();
        /// <summary>
        /// Always written to XML. When read from data that has no version attribute, it is replaced
        /// by a new RootAssemblyFingerprint.
        /// </summary>
        private ICoreFingerprint ownerComponent;

        /// <summary>
        /// Sets only the name and the owner. The text, font, colors and alignments keep their
        /// default values until they are assigned.
        /// </summary>
        public Annotation3d(string publishedName, ICoreFingerprint ownerComponent)
        {
            this.publishedName = publishedName;
            this.ownerComponent = ownerComponent;
        }

        /// <summary>
        /// Required for de-serialization on mono platform
        /// </summary>
        private Annotation3d()
        {
        }

        public Font Font
        {
            get { return font; }

            set { font = value; }
        }

        public Point3d TextLocation
        {
            get { return textLocation; }

            set { textLocation = value; }
        }

        public TextHorizontalAlignment HorizontalAlignment
        {
            get { return horizontalAlignment; }

            set { horizontalAlignment = value; }
        }

        public TextVerticalAlignment VerticalAlignment
        {
            get { return verticalAlignment; }

            set { verticalAlignment = value; }
        }

        public Point3d LeaderLineEndLocation
        {
            get { return leaderLineEndLocation; }

            set { leaderLineEndLocation = value; }
        }

        public Color LeaderLineColor
        {
            get { return leaderLineColor; }

            set { leaderLineColor = value; }
        }

        public float TextBoxWidth
        {
            get { return textBoxWidth; }

            set { textBoxWidth = value; }
        }

        public string PublishedName
        {
            get { return publishedName; }

            set { publishedName = value; }
        }

        public string AnnotationText
        {
            get { return annotationText; }
            set { annotationText = value; }
        }

        public float TextHeightInMeters
        {
            get { return textHeightInMeters; }
            set { textHeightInMeters = value; }
        }

        public IFontInfo FontInfo
        {
            get { return fontInfo; }
            set { fontInfo = value; }
        }

        public Vector3d AnnotationPlaneNormal
        {
            get { return annotationPlaneNormal; }
            set { annotationPlaneNormal = value; }
        }

        public Vector3d AnnotationPlaneUpDirection
        {
            get { return annotationPlaneUpDirection; }
            set { annotationPlaneUpDirection = value; }
        }

        /// <summary>
        /// Equals does not compare this property, so two notes on different owners can still be
        /// equal.
        /// </summary>
        public ICoreFingerprint OwnerComponent
        {
            get { return ownerComponent; }
            set { ownerComponent = value; }
        }

        /// <summary>
        /// TargetOccurrence is the component that this note is linked to.
        /// The note gets kitted as a result, if that component is added to a kit.
        /// </summary>
        public ICoreFingerprint TargetOccurrence
        {
            get { return targetOccurrence; }
            set { targetOccurrence = value; }
        }

        public Point3d TargetOccurrenceCentroid
        {
            get { return targetOccurrenceCentroid; }
            set { targetOccurrenceCentroid = value; }
        }

        /// <summary>
        /// Written with the invariant culture and read back with ReadElementContentAsDouble, so the
        /// stored number does not depend on the machine locale.
        /// </summary>
        public double TargetOccurrenceAmount
        {
            get { return targetOccurrenceAmount; }
            set { targetOccurrenceAmount = value; }
        }

        public Color TextColor
        {
            get { return textColor; }
            set { textColor = value; }
        }

        /// <summary>
        /// True only when every listed field matches. FontInfo and OwnerComponent are not compared.
        /// TargetOccurrence counts as equal when both sides are null, or when the fingerprints' own
        /// Equals agrees.
        /// </summary>
        public bool Equals(IAnnotation3d other)
        {
            if (publishedName.Equals(other.PublishedName) &&
                annotationText.Equals(other.AnnotationText) &&
                textHeightInMeters.Equals(other.TextHeightInMeters) &&
                textColor.Equals(other.TextColor) &&
                annotationPlaneNormal.Equals(other.AnnotationPlaneNormal) &&
                annotationPlaneUpDirection.Equals(other.AnnotationPlaneUpDirection) &&
                font.Equals(other.Font) &&
                textLocation.Equals(other.TextLocation) &&
                horizontalAlignment.Equals(other.HorizontalAlignment) &&
                verticalAlignment.Equals(other.VerticalAlignment) &&
                leaderLineEndLocation.Equals(other.LeaderLineEndLocation) &&
                leaderLineColor.Equals(other.LeaderLineColor) &&
                textBoxWidth.Equals(other.TextBoxWidth) &&
                ((targetOccurrence == null) ? other.TargetOccurrence == null : targetOccurrence.Equals(other.TargetOccurrence)) &&
                targetOccurrenceAmount.Equals(other.TargetOccurrenceAmount) &&
                targetOccurrenceCentroid.Equals(other.TargetOccurrenceCentroid)
                )
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// MemberwiseClone copies the value fields and the string references. The font and all
        /// geometry fields are then replaced by new copies, so editing them on the copy leaves the
        /// original unchanged. The fontInfo, targetOccurrence and ownerComponent references stay
        /// shared between the original and the copy.
        /// </summary>
        public IAnnotation3d DeepCopy()
        {
            Annotation3d copy = (Annotation3d)MemberwiseClone();

            copy.font = (Font)font.Clone();
            copy.annotationPlaneNormal = new Vector3d(annotationPlaneNormal);
            copy.annotationPlaneUpDirection = new Vector3d(annotationPlaneUpDirection);
            copy.textLocation = new Point3d(textLocation);
            copy.leaderLineEndLocation = new Point3d(leaderLineEndLocation);
            copy.targetOccurrenceCentroid = new Point3d(targetOccurrenceCentroid);

            return copy;
        }

        /// <summary>
        /// The reader must be on the element that encloses the annotation's fields. Each field is
        /// found with ReadToNextSibling in exactly the order WriteXml writes them. The
        /// scriptVersion argument is not used here; only the version attribute on PublishedName
        /// controls what is read.
        /// </summary>
        public void ReadXml(XmlReader reader, Version scriptVersion, IFingerprintCatalog fingerprintCatalog)
        {
            var colorConverter = System.ComponentModel.TypeDescriptor.GetConverter(typeof (Color));
            var fontConverter = System.ComponentModel.TypeDescriptor.GetConverter(typeof (Font));

            reader.ReadToDescendant("PublishedName");
            // The attribute has to be read while the reader is still on the PublishedName start
            // tag. ReadString moves the reader past it.
            string versionString = reader.GetAttribute("version");
            PublishedName = reader.ReadString();

            reader.ReadToNextSibling("AnnotationText");
            AnnotationText = reader.ReadString();
            // Each "\n" becomes "\r\n". For example, "A\nB" comes back as "A\r\nB".
            AnnotationText = AnnotationText.Replace("\n", "\r\n");

            reader.ReadToNextSibling("TextHeightInMeters");
            // Parsed with the invariant culture to match the writer. With it, "0.025" reads the
            // same on a machine that uses a comma as the decimal separator.
            TextHeightInMeters = float.Parse(reader.ReadElementContentAsString(), CultureInfo.InvariantCulture);

            reader.ReadToNextSibling("TextColor");
            // The color and font converters read the invariant strings that WriteXml produced with
            // the same converters.
            TextColor = (Color)colorConverter.ConvertFromInvariantString(reader.ReadElementContentAsString());

            reader.ReadToNextSibling("AnnotationPlaneNormal");
            AnnotationPlaneNormal = new Vector3d(reader.ReadElementContentAsString());

            reader.ReadToNextSibling("AnnotationPlaneUpDirection");
            AnnotationPlaneUpDirection = new Vector3d(reader.ReadElementContentAsString());

            reader.ReadToNextSibling("Font");
            Font = (Font)fontConverter.ConvertFromInvariantString(reader.ReadElementContentAsString());

            reader.ReadToNextSibling("TextLocation");
            TextLocation = new Point3d(reader.ReadElementContentAsString());

            reader.ReadToNextSibling("HorizontalAlignment");
            // Enum.Parse takes the member name that ToString wrote. A name unknown to the enum
            // throws.
            HorizontalAlignment = (TextHorizontalAlignment)Enum.Parse(typeof (TextHorizontalAlignment), reader.ReadElementContentAsString());

            reader.ReadToNextSibling("VerticalAlignment");
            VerticalAlignment = (TextVerticalAlignment)Enum.Parse(typeof (TextVerticalAlignment), reader.ReadElementContentAsString());

            reader.ReadToNextSibling("LeaderLineEndLocation");
            LeaderLineEndLocation = new Point3d(reader.ReadElementContentAsString());

            reader.ReadToNextSibling("LeaderLineColor");
            LeaderLineColor = (Color)colorConverter.ConvertFromInvariantString(reader.ReadElementContentAsString());

            reader.ReadToNextSibling("TextBoxWidth");
            TextBoxWidth = reader.ReadElementContentAsFloat();

            reader.ReadToNextSibling("TargetOccurrence");
            string targetOccurrenceId = reader.ReadElementString("TargetOccurrence");
            // An empty or missing id leaves the note with no target. Any other id is looked up in
            // the catalog.
            TargetOccurrence = !String.IsNullOrEmpty(targetOccurrenceId) ? fingerprintCatalog.GetFingerprint(targetOccurrenceId) : null;

            reader.ReadToNextSibling("TargetOccurrenceCentroid");
            TargetOccurrenceCentroid = new Point3d(reader.ReadElementContentAsString());

            reader.ReadToNextSibling("TargetOccurrenceAmount");
            TargetOccurrenceAmount = reader.ReadElementContentAsDouble();

            // since version 2 AssociatedEntity is no more supported we keep it to be
            // downlevel compatible
            if (versionString == null || versionString == "1")
            {
                // Data with version "1", or with no version attribute, still holds an
                // AssociatedEntities list. Each AssociatedEntity child is read and discarded so
                // the reader ends up past the list. Version "2" data has no such list and skips
                // this step.
                reader.ReadToNextSibling("AssociatedEntities");

                if (reader.ReadToDescendant("AssociatedEntity"))
                {
                    do
                    {
                        reader.ReadElementString("AssociatedEntity");
                    } while (reader.ReadToNextSibling("AssociatedEntity"));
                }
            }

            // Data with a version attribute has an OwnerComponent element. Data without one gets a
            // new RootAssemblyFingerprint as its owner. For example, version "1" data skips the
            // entity list and then reads OwnerComponent, while data with no version skips the list
            // and falls back to the root owner.
            if (versionString != null)
            {
                reader.ReadToNextSibling("OwnerComponent");
                ownerComponent = fingerprintCatalog.GetFingerprint(reader.ReadElementString("OwnerComponent"));
            }
            else
                ownerComponent = new RootAssemblyFingerprint();
        }

        /// <summary>
        /// Writes the fields as sibling elements in the fixed order ReadXml expects. Fingerprints
        /// are stored as the id strings that AddToOrUpdateCatalog returns, so reading them back
        /// needs a catalog that can resolve those ids.
        /// </summary>
        public void WriteXml(XmlWriter writer, IFingerprintCatalog fingerprintCatalog)
        {
            var colorConverter = System.ComponentModel.TypeDescriptor.GetConverter(typeof (Color));
            var fontConverter = System.ComponentModel.TypeDescriptor.GetConverter(typeof (Font));

            writer.WriteStartElement("PublishedName");
            // Marks the output as version 2. ReadXml then skips the AssociatedEntities list and
            // reads OwnerComponent.
            writer.WriteAttributeString("version", "2");
            writer.WriteString(PublishedName);
            writer.WriteEndElement();
            writer.WriteElementString("AnnotationText", AnnotationText);
            writer.WriteElementString("TextHeightInMeters", TextHeightInMeters.ToString(CultureInfo.InvariantCulture));
            writer.WriteElementString("TextColor", colorConverter.ConvertToInvariantString(TextColor));
            writer.WriteElementString("AnnotationPlaneNormal", AnnotationPlaneNormal.ToString());
            writer.WriteElementString("AnnotationPlaneUpDirection", AnnotationPlaneUpDirection.ToString());
            writer.WriteElementString("Font", fontConverter.ConvertToInvariantString(Font));
            writer.WriteElementString("TextLocation", TextLocation.ToString());
            writer.WriteElementString("HorizontalAlignment", HorizontalAlignment.ToString());
            writer.WriteElementString("VerticalAlignment", VerticalAlignment.ToString());
            writer.WriteElementString("LeaderLineEndLocation", LeaderLineEndLocation.ToString());
            writer.WriteElementString("LeaderLineColor", colorConverter.ConvertToInvariantString(LeaderLineColor));
            writer.WriteElementString("TextBoxWidth", colorConverter.ConvertToInvariantString(TextBoxWidth));
            // A null target is written as an empty string, which ReadXml turns back into null.
            writer.WriteElementString("TargetOccurrence", TargetOccurrence != null ? fingerprintCatalog.AddToOrUpdateCatalog(TargetOccurrence) : "");
            writer.WriteElementString("TargetOccurrenceCentroid", TargetOccurrenceCentroid.ToString());
            writer.WriteElementString("TargetOccurrenceAmount", TargetOccurrenceAmount.ToString(CultureInfo.InvariantCulture));
            // OwnerComponent is passed to the catalog without a null check, unlike
            // TargetOccurrence.
            writer.WriteElementString("OwnerComponent", fingerprintCatalog.AddToOrUpdateCatalog(OwnerComponent));
        }

        /// <summary>
        /// Builds the instance with the parameterless constructor, so every field keeps its
        /// initializer until ReadXml fills it. Fields that ReadXml does not set, such as fontInfo,
        /// keep those initial values.
        /// </summary>
        public static IAnnotation3d CreateAnnotation3dFromXml(XmlReader reader, Version scriptVersion, IFingerprintCatalog fingerprintCatalog)
        {
            var annotation = new Annotation3d();
            annotation.ReadXml(reader, scriptVersion, fingerprintCatalog);
            return annotation;
        }
    }
}
