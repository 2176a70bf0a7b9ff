/*
 * Holds the full state of one 3D text annotation: text, font, colors, alignment, plane
 * orientation, text and leader line positions, box widths, and the fingerprints of its target and
 * owning component. Callers fill it through properties or the write-only LayoutData, and persist
 * it with WriteXml and ReadXml, which walk the same elements in the same order. ReadXml also
 * accepts older layouts, told apart by the version attribute on PublishedName, and fills fields
 * those layouts lacked with defaults or estimates. Equals compares most stored values, and
 * DeepCopy gives a copy whose font and vectors are new instances. CreateAnnotation3dFromXml builds
 * an empty instance and hands it to ReadXml.
 */
#region

using System;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.Xml;
using Selmevex.Core.Framework.Fingerprints;
using Selmevex.Core.Framework.Utility;
using Selmevex.Core.Framework.Utility.Math;

#endregion

// ReSharper disable once CheckNamespace
namespace Selmevex.Core.Framework
{
    /// <summary>
    ///     A general 3D annotation, used for callout balloons, element annotations, drawing
    ///     annotations, etc.
    /// </summary>
    [Serializable]
    public class Annotation3d : IAnnotation3d, IEquatable<IAnnotation3d>
    {
        /// <summary>
        /// Serialized as the PublishedName element, which also carries the format version
        /// attribute.
        /// </summary>
        private string publishedName;
        private string annotationText;

        /// <summary>
        ///     In meters.
        /// </summary>
        private float textHeightInMeters;

        private Color textColor;
        private Color fillColor;
        private Color borderColor;
        /// <summary>
        /// Flags only; the matching fill and border colors are still stored, written and compared
        /// when a flag is false.
        /// </summary>
        private bool hasFillColor;
        private bool hasBorderColor;
        /// <summary>
        /// Equals and DeepCopy both call into this font, so it must be set before either is used.
        /// </summary>
        private Font font;
        private TextHorizontalAlignment horizontalAlignment;
        private TextVerticalAlignment verticalAlignment;

        /// <summary>
        ///     Normal (orthogonal) to the plane upon which this annotation is drawn.
        /// </summary>
        private Vector3d annotationPlaneNormal = new Vector3d();

        /// <summary>
        ///     Text will be oriented so that it is "up"
        ///     according to this vector.  It is in the same orientation as the text.
        /// </summary>
        private Vector3d annotationPlaneUpDirection = new Vector3d();

        /// <summary>
        ///     Where to draw the first glyph of the text
        ///     This is the lower left corner of the text contents, not the text or outline boxes
        /// </summary>
        private Vector3d textLocation = new Vector3d();

        /// <summary>
        ///     Where the end of the leader line is
        /// </summary>
        private Vector3d leaderLineEndLocation = new Vector3d();

        private Color leaderLineColor;
        /// <summary>
        /// TextHeightInMeters rescales this width, and files older than version 3 estimate it from
        /// OutlineWidth.
        /// </summary>
        private float textBoundsWidth;
        private float outlineWidth;
        /// <summary>
        /// May be null, which WriteXml stores as an empty element and ReadXml restores as null.
        /// </summary>
        private ICoreFingerprint targetOccurrence;
        private Vector3d targetOccurrenceCentroid = new Vector3d();
        private double targetOccurrenceAmount;

        /// <summary>
        ///     The component which owns the target geometry.  Ie, the component where this annotation is "pushpinned".
        /// </summary>
        private ICoreFingerprint ownerComponent;

        /// <summary>
        /// Sets only the name and owner; every other field keeps its default, including a null font
        /// and a zero text height, until set through the properties or ReadXml.
        /// </summary>
        public Annotation3d(string publishedName, ICoreFingerprint ownerComponent)
        {
            this.publishedName = publishedName;
            this.ownerComponent = ownerComponent;
        }

        /// <summary>
        /// Used by CreateAnnotation3dFromXml, which fills the instance from XML right after.
        /// </summary>
        private Annotation3d()
        {
        }

        public Font Font
        {
            get => font;
            set => font = value;
        }

        public Vector3d TextLocation
        {
            get => textLocation;
            set => textLocation = value;
        }

        public TextHorizontalAlignment HorizontalAlignment
        {
            get => horizontalAlignment;
            set => horizontalAlignment = value;
        }

        public TextVerticalAlignment VerticalAlignment
        {
            get => verticalAlignment;
            set => verticalAlignment = value;
        }

        public Vector3d LeaderLineEndLocation
        {
            get => leaderLineEndLocation;
            set => leaderLineEndLocation = value;
        }

        public Color LeaderLineColor
        {
            get => leaderLineColor;
            set => leaderLineColor = value;
        }

        public float TextBoundsWidth
        {
            get => textBoundsWidth;
            set => textBoundsWidth = value;
        }

        public float OutlineWidth
        {
            get => outlineWidth;
            set => outlineWidth = value;
        }

        public string PublishedName
        {
            get => publishedName;
            set => publishedName = value;
        }

        public string AnnotationText
        {
            get => annotationText;
            set => annotationText = value;
        }

        public float TextHeightInMeters
        {
            get => textHeightInMeters;
            set
            {
                // heuristically scale the non-text bounds as well
                if (textHeightInMeters != 0)
                {
                    // Scales both widths by new height over old height, so the box keeps its
                    // proportion to the text: widths 0.3 and 0.36 at height 0.02 become 0.45 and
                    // 0.54 at 0.03. The zero check skips the first assignment on a fresh instance,
                    // where no ratio exists.
                    TextBoundsWidth *= value / textHeightInMeters;
                    OutlineWidth *=  value / textHeightInMeters;
                }

                // Stored only after the scaling, because the ratio needs the old height.
                textHeightInMeters = value;
            }
        }

        public Vector3d AnnotationPlaneNormal
        {
            get => annotationPlaneNormal;
            set => annotationPlaneNormal = value;
        }

        public Vector3d AnnotationPlaneUpDirection
        {
            get => annotationPlaneUpDirection;
            set => annotationPlaneUpDirection = value;
        }

        public Vector3d TextBoxVertex0 { get; set; }
        public Vector3d TextBoxVertex1 { get; set; }
        public Vector3d TextBoxVertex2 { get; set; }
        public Vector3d TextBoxVertex3 { get; set; }

        /// <summary>
        ///     The component which owns the target geometry.  Ie, the component where this annotation is "pushpinned".
        /// </summary>
        public ICoreFingerprint OwnerComponent
        {
            get => ownerComponent;
            set => ownerComponent = value;
        }

        public ICoreFingerprint TargetOccurrence
        {
            get => targetOccurrence;
            set => targetOccurrence = value;
        }

        public Vector3d TargetOccurrenceCentroid
        {
            get => targetOccurrenceCentroid;
            set => targetOccurrenceCentroid = value;
        }

        public double TargetOccurrenceAmount
        {
            get => targetOccurrenceAmount;
            set => targetOccurrenceAmount = value;
        }

        public Color TextColor
        {
            get => textColor;
            set => textColor = value;
        }

        public Color BorderColor
        {
            get => borderColor;
            set => borderColor = value;
        }

        public Color FillColor
        {
            get => fillColor;
            set => fillColor = value;
        }

        public bool HasBorderColor
        {
            get => hasBorderColor;
            set => hasBorderColor = value;
        }

        public bool HasFillColor
        {
            get => hasFillColor;
            set => hasFillColor = value;
        }

        /// <summary>
        /// Write-only: copies a layout result into the plane vectors, leader line end, text
        /// location and both widths as new Vector3d instances, leaving text height, colors and font
        /// as they were.
        /// </summary>
        public Annotation3dLayoutData LayoutData
        {
            set
            {
                AnnotationPlaneNormal = new Vector3d(value.planeNormal.X, value.planeNormal.Y, value.planeNormal.Z);
                AnnotationPlaneUpDirection =
                    new Vector3d(value.upDirection.X, value.upDirection.Y, value.upDirection.Z);
                LeaderLineEndLocation = new Vector3d(value.leaderLineEndLocation.X,
                    value.leaderLineEndLocation.Y, value.leaderLineEndLocation.Z);
                // OutlineWidth comes from the X of the box bounds and TextBoundsWidth from the
                // last manual resize width; both are assigned directly, so no height-based
                // rescaling applies here.
                OutlineWidth = (float)value.boxBounds.X;
                TextBoundsWidth = value.lastManualResizeWidth;
                TextLocation = new Vector3d(value.textLocation.X, value.textLocation.Y, value.textLocation.Z);
                ForceBoxSize = value.forceBoxSize;
            }
        }

        /// <summary>
        /// Set from LayoutData; WriteXml does not write it and Equals does not compare it.
        /// </summary>
        public bool ForceBoxSize { get; set; }

        /// <summary>
        /// Compares field by field with exact float and double equality; OwnerComponent,
        /// ForceBoxSize and the four TextBoxVertex values are not compared, and other must be
        /// non-null.
        /// </summary>
        public bool Equals(IAnnotation3d other)
        {
            // Compares only the ARGB channels, so a named color and an unnamed one with the same
            // channel values count as equal, which Color.Equals would not.
            bool SameColor(Color A, Color B)
            {
                return A.A == B.A && A.R == B.R && A.G == B.G && A.B == B.B;
            }

            // TargetOccurrence goes through the static object.Equals, so two null targets compare
            // equal.
            return publishedName.Equals(other.PublishedName)
                && annotationText.Equals(other.AnnotationText)
                && textHeightInMeters.Equals(other.TextHeightInMeters)
                && SameColor(textColor, other.TextColor)
                && SameColor(BorderColor, other.BorderColor)
                && SameColor(FillColor, other.FillColor)
                && HasFillColor == other.HasFillColor
                && HasBorderColor == other.HasBorderColor
                && annotationPlaneNormal.Equals(other.AnnotationPlaneNormal)
                && annotationPlaneUpDirection.Equals(other.AnnotationPlaneUpDirection)
                && font.Equals(other.Font)
                && textLocation.Equals(other.TextLocation)
                && horizontalAlignment.Equals(other.HorizontalAlignment)
                && verticalAlignment.Equals(other.VerticalAlignment)
                && leaderLineEndLocation.Equals(other.LeaderLineEndLocation)
                && SameColor(leaderLineColor, other.LeaderLineColor)
                && textBoundsWidth.Equals(other.TextBoundsWidth)
                && outlineWidth.Equals(other.OutlineWidth)
                && Equals(targetOccurrence, other.TargetOccurrence)
                && targetOccurrenceAmount.Equals(other.TargetOccurrenceAmount)
                && targetOccurrenceCentroid.Equals(other.TargetOccurrenceCentroid);
        }

        /// <summary>
        ///     Make a copy of this IAnnotation3d where the modifications to the copy
        ///     do not affect the original.
        /// </summary>
        public IAnnotation3d DeepCopy()
        {
            // MemberwiseClone copies every field first; then the font is cloned and the five
            // vector fields are rebuilt through the Vector3d copy constructor, while the
            // TextBoxVertex properties keep what MemberwiseClone copied.
            Annotation3d copy = (Annotation3d) MemberwiseClone();
            copy.font = (Font) font.Clone();
            copy.annotationPlaneNormal = new Vector3d(annotationPlaneNormal);
            copy.annotationPlaneUpDirection = new Vector3d(annotationPlaneUpDirection);
            copy.textLocation = new Vector3d(textLocation);
            copy.leaderLineEndLocation = new Vector3d(leaderLineEndLocation);
            copy.targetOccurrenceCentroid = new Vector3d(targetOccurrenceCentroid);
            // Colors are rebuilt from their ARGB values, which also drops any named-color
            // identity.
            copy.textColor = Color.FromArgb(textColor.A, textColor);
            copy.borderColor = Color.FromArgb(borderColor.A, borderColor);
            copy.fillColor = Color.FromArgb(fillColor.A, fillColor);
            copy.HasFillColor = HasFillColor;
            copy.HasBorderColor = HasBorderColor;
            copy.leaderLineColor = Color.FromArgb(leaderLineColor.A, leaderLineColor);
            // Target and owner fingerprints stay shared with the original.
            copy.targetOccurrence = targetOccurrence;
            return copy;
        }

        /// <summary>
        /// Expects PublishedName as the first descendant and reads elements in the order WriteXml
        /// writes them. Most steps check IsStartElement first because ReadElementContentAsString
        /// already leaves the reader on the next element, and ReadToNextSibling from there would
        /// skip past the wanted one.
        /// </summary>
        public void ReadXml(XmlReader reader, Version scriptVersion,
            IFingerprintCatalog fingerprintCatalog)
        {
            var colorConverter = TypeDescriptor.GetConverter(typeof(Color));
            var fontConverter = TypeDescriptor.GetConverter(typeof(Font));

            // A missing version attribute is treated as version 1 below.
            reader.ReadToDescendant("PublishedName");
            string versionAttribute = reader.GetAttribute("version");
            // ReadString leaves the reader on the end tag, so the next two fields are found with a
            // plain ReadToNextSibling.
            PublishedName = reader.ReadString();

            reader.ReadToNextSibling("AnnotationText");
            AnnotationText = reader.ReadString();
            AnnotationText = AnnotationText.Replace("\n", "\r\n"); // older files only had newlines, not carriage returns

            reader.ReadToNextSibling("TextHeightInMeters");
            // Parsed with the invariant culture to match WriteXml. On a fresh instance the height
            // is still 0, so the setter does not rescale, and the widths read later replace
            // whatever it computed anyway.
            TextHeightInMeters = float.Parse(reader.ReadElementContentAsString(), CultureInfo.InvariantCulture);

            // Reads the current element's text and converts it with the Color converter's
            // invariant form, the same form WriteXml produces.
            Func<Color> onlyNonTransparentColor = () =>
            {
                string s = reader.ReadElementContentAsString();
                var color = (Color)colorConverter.ConvertFromInvariantString(s);
                return color;
            };

            if (!reader.IsStartElement("TextColor")) reader.ReadToNextSibling("TextColor");
            TextColor = onlyNonTransparentColor();
            // Only version 4 files carry fill and border data; older ones get both flags off and
            // both colors set to the text color.
            int version = versionAttribute != null ? int.Parse(versionAttribute) : 1;
            if (version >= 4)
            {
                if (!reader.IsStartElement("HasFillColor")) reader.ReadToNextSibling("HasFillColor");
                HasFillColor = bool.Parse(reader.ReadElementContentAsString());

                if (!reader.IsStartElement("FillColor")) reader.ReadToNextSibling("FillColor");
                FillColor = onlyNonTransparentColor();

                if (!reader.IsStartElement("HasBorderColor")) reader.ReadToNextSibling("HasBorderColor");
                HasBorderColor = bool.Parse(reader.ReadElementContentAsString());

                if (!reader.IsStartElement("BorderColor")) reader.ReadToNextSibling("BorderColor");
                BorderColor = onlyNonTransparentColor();
            }
            else
            {
                HasBorderColor = false;
                BorderColor = TextColor;
                HasFillColor = false;
                FillColor = TextColor;
            }


            if (!reader.IsStartElement("AnnotationPlaneNormal")) reader.ReadToNextSibling("AnnotationPlaneNormal");
            AnnotationPlaneNormal = new Vector3d(reader.ReadElementContentAsString());

            if (!reader.IsStartElement("AnnotationPlaneUpDirection")) reader.ReadToNextSibling("AnnotationPlaneUpDirection");
            AnnotationPlaneUpDirection = new Vector3d(reader.ReadElementContentAsString());

            if (!reader.IsStartElement("Font")) reader.ReadToNextSibling("Font");
            // The Font converter's invariant string is the format WriteXml produces.
            Font = (Font) fontConverter.ConvertFromInvariantString(reader.ReadElementContentAsString());

            if (!reader.IsStartElement("TextLocation")) reader.ReadToNextSibling("TextLocation");
            TextLocation = new Vector3d(reader.ReadElementContentAsString());

            if (!reader.IsStartElement("HorizontalAlignment")) reader.ReadToNextSibling("HorizontalAlignment");
            // Enum.Parse takes the member name that ToString wrote and throws on an unknown name.
            HorizontalAlignment = (TextHorizontalAlignment) Enum.Parse(typeof(TextHorizontalAlignment),
                reader.ReadElementContentAsString());

            if (!reader.IsStartElement("VerticalAlignment")) reader.ReadToNextSibling("VerticalAlignment");
            VerticalAlignment = (TextVerticalAlignment) Enum.Parse(typeof(TextVerticalAlignment),
                reader.ReadElementContentAsString());

            if (!reader.IsStartElement("LeaderLineEndLocation")) reader.ReadToNextSibling("LeaderLineEndLocation");
            LeaderLineEndLocation = new Vector3d(reader.ReadElementContentAsString());

            if (!reader.IsStartElement("LeaderLineColor")) reader.ReadToNextSibling("LeaderLineColor");
            LeaderLineColor = onlyNonTransparentColor();

            // Before version 3 a single TextBoxWidth element held the width; it becomes
            // OutlineWidth, and TextBoundsWidth subtracts 0.15 times the text height, e.g. 1.0 −
            // 0.15 × 0.2 = 0.97.
            if (version < 3)
            {
                // just an estimate
                reader.ReadToNextSibling("TextBoxWidth");
                OutlineWidth = reader.ReadElementContentAsFloat();
                TextBoundsWidth = OutlineWidth - textHeightInMeters * 0.15f;
                // If that gives NaN or infinity, the width is rebuilt from text height and length
                // instead: 0.01 × 1.5 × 10 characters = 0.15.
                if (double.IsNaN(TextBoundsWidth) || double.IsInfinity(TextBoundsWidth))
                {
                    TextBoundsWidth = TextHeightInMeters * 1.5f * AnnotationText.Length;
                }

                // A NaN text location is replaced by one derived from the leader line end, the up
                // direction and twice the text height.
                if (double.IsNaN(TextLocation.X) || double.IsNaN(TextLocation.Y) || double.IsNaN(TextLocation.Z))
                {
                    TextLocation = LeaderLineEndLocation.ScaleAndAdd(AnnotationPlaneUpDirection, TextHeightInMeters * 2f);
                }
            }
            else
            {
                // Version 3 and later store both widths directly.
                if (!reader.IsStartElement("TextBoundsWidth")) reader.ReadToNextSibling("TextBoundsWidth");
                TextBoundsWidth = reader.ReadElementContentAsFloat();

                if (!reader.IsStartElement("OutlineWidth")) reader.ReadToNextSibling("OutlineWidth");
                OutlineWidth = reader.ReadElementContentAsFloat();
            }

            if (!reader.IsStartElement("TargetOccurrence")) reader.ReadToNextSibling("TargetOccurrence");
            // An empty value marks a missing target; anything else is the key AddToOrUpdateCatalog
            // returned in WriteXml, which the catalog turns back into a fingerprint.
            string targetOccurrenceString = reader.ReadElementString("TargetOccurrence");
            if (! String.IsNullOrEmpty(targetOccurrenceString))
            {
                TargetOccurrence = fingerprintCatalog.GetFingerprint(targetOccurrenceString);
            }
            else
            {
                TargetOccurrence = null;
            }

            if (!reader.IsStartElement("TargetOccurrenceCentroid")) reader.ReadToNextSibling("TargetOccurrenceCentroid");
            TargetOccurrenceCentroid = new Vector3d(reader.ReadElementContentAsString());

            if (!reader.IsStartElement("TargetOccurrenceAmount")) reader.ReadToNextSibling("TargetOccurrenceAmount");
            TargetOccurrenceAmount = reader.ReadElementContentAsDouble();

            // Only unversioned or version 1 files have an AssociatedEntities list; its
            // AssociatedEntity children are read and discarded.
            if (versionAttribute == null || versionAttribute == "1")
            {
                // skip the entities that this used to store
                reader.ReadToNextSibling("AssociatedEntities");
                if (reader.ReadToDescendant("AssociatedEntity"))
                {
                    do
                    {
                        reader.ReadElementString("AssociatedEntity");
                    }
                    while (reader.ReadToNextSibling("AssociatedEntity"));
                }
            }
            
            // Files without a version attribute are not searched for an OwnerComponent element and
            // get a new RootAssemblyFingerprint; an explicit version, even 1, reads the owner from
            // the catalog.
            if (versionAttribute != null)
            {
                if (!reader.IsStartElement("OwnerComponent")) reader.ReadToNextSibling("OwnerComponent");
                string componentString = reader.ReadElementString("OwnerComponent");

                ownerComponent = fingerprintCatalog.GetFingerprint(componentString);
            }
            else
            {
                ownerComponent = new RootAssemblyFingerprint();
            }
        }

        /// <summary>
        /// Always writes version 4, so a reloaded annotation takes the newest branches of ReadXml.
        /// ReadXml expects exactly this element order, so both methods must change together and
        /// older files are told apart only by the version attribute.
        /// </summary>
        public void WriteXml(XmlWriter writer, IFingerprintCatalog fingerprintCatalog)
        {
            var colorConverter = TypeDescriptor.GetConverter(typeof(Color));
            var fontConverter = TypeDescriptor.GetConverter(typeof(Font));

            writer.WriteStartElement("PublishedName");
            writer.WriteAttributeString("version", "4");
            writer.WriteString(PublishedName);
            writer.WriteEndElement();
            writer.WriteElementString("AnnotationText", AnnotationText);
            // Numbers use the invariant culture so files read back under any current culture;
            // booleans are written as True or False, which bool.Parse accepts.
            writer.WriteElementString("TextHeightInMeters", TextHeightInMeters.ToString(CultureInfo.InvariantCulture));
            writer.WriteElementString("TextColor", colorConverter.ConvertToInvariantString(TextColor));
            writer.WriteElementString("HasFillColor", HasFillColor.ToString());
            writer.WriteElementString("FillColor", colorConverter.ConvertToInvariantString(FillColor));
            writer.WriteElementString("HasBorderColor", HasBorderColor.ToString());
            writer.WriteElementString("BorderColor", colorConverter.ConvertToInvariantString(BorderColor));
            writer.WriteElementString("AnnotationPlaneNormal", AnnotationPlaneNormal.ToString());
            writer.WriteElementString("AnnotationPlaneUpDirection", AnnotationPlaneUpDirection.ToString());
            writer.WriteElementString("Font", fontConverter.ConvertToInvariantString(Font));
            writer.WriteElementString("TextLocation", TextLocation.ToString());
            writer.WriteElementString("HorizontalAlignment", HorizontalAlignment.ToString());
            writer.WriteElementString("VerticalAlignment", VerticalAlignment.ToString());
            writer.WriteElementString("LeaderLineEndLocation", LeaderLineEndLocation.ToString());
            writer.WriteElementString("LeaderLineColor", colorConverter.ConvertToInvariantString(LeaderLineColor));
            writer.WriteElementString("TextBoundsWidth",
                TextBoundsWidth.ToString(CultureInfo.InvariantCulture));
            writer.WriteElementString("OutlineWidth",
                OutlineWidth.ToString(CultureInfo.InvariantCulture));
            // A null target becomes an empty string, read back as null; otherwise the catalog
            // registers the fingerprint and returns the key ReadXml resolves later.
            writer.WriteElementString("TargetOccurrence",
                TargetOccurrence != null ? fingerprintCatalog.AddToOrUpdateCatalog(TargetOccurrence) : "");
            writer.WriteElementString("TargetOccurrenceCentroid", TargetOccurrenceCentroid.ToString());
            writer.WriteElementString("TargetOccurrenceAmount",
                TargetOccurrenceAmount.ToString(CultureInfo.InvariantCulture));
            // Written last, after the target fields, which is where ReadXml looks for it.
            writer.WriteElementString("OwnerComponent",
                 fingerprintCatalog.AddToOrUpdateCatalog(OwnerComponent));
        }

        /// <summary>
        ///     Create an IAnnotation3d from XML.
        /// </summary>
        /// <param name="reader"> XML reader</param>
        /// <param name="scriptVersion">Script version</param>
        public static IAnnotation3d CreateAnnotation3dFromXml(XmlReader reader, Version scriptVersion,
            IFingerprintCatalog fingerprintCatalog)
        {
            // The parameterless constructor leaves every field at its default, and ReadXml then
            // sets each serialized field, owner included.
            Annotation3d result = new Annotation3d();
            result.ReadXml(reader, scriptVersion, fingerprintCatalog);
            return result;
        }
    }
}
