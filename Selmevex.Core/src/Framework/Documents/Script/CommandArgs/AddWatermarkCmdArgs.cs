/*
 * Stores the arguments of a script command that applies one or more PDF watermarks to a named
 * document, and moves them between script XML, copies and recipe preferences. OnReadXml accepts
 * two layouts: an older one where the single watermark's attributes sit on the AddWatermark
 * element itself, and a versioned one with a Watermarks list. Both layouts go through
 * ReadWatermarkSettings, which builds a text or file watermark around a shared block of placement
 * settings. OnWriteXml always emits the versioned layout with V=2, so a script read in the older
 * form is written back in the newer one. AcceptVisitor exposes the filename and the watermark
 * list, the latter as JSON, to a recipe visitor that can replace both.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Xml;
using Selmevex.Core.Framework.CommandSets;
using Selmevex.Core.Framework.Formats;
using Selmevex.Core.Framework.Utility;
using Selmevex.Core.Framework.Preferences;

namespace Selmevex.Core.Framework.Documents.Script.CommandArgs
{
    /// <summary>
    /// The command type comes from the name passed to the constructor, which the base
    /// CadCommandArgs looks up.
    /// </summary>
    public class AddWatermarkCmdArgs : CadCommandArgs, IAddWatermarkCmdArgs
    {
        #region Constructors

        public AddWatermarkCmdArgs(String commandName)
            : base(commandName)
        {
        }

        #endregion

        #region Overrides - ICommandArgs

        /// <summary>
        /// The copy gets the same array instance the getter returns, so a change to an element of
        /// one array shows in the other. When no list was set, the copy receives a fresh empty
        /// array instead of null.
        /// </summary>
        public override ICommandArgs Clone()
        {
            return new AddWatermarkCmdArgs(CommandName)
            {
                DocumentFilename = DocumentFilename,
                PdfWatermarks = PdfWatermarks,
            };
        }

        protected override void OnReadXml(XmlReader reader, Version scriptVersion, IFingerprintCatalog fingerprintCatalog)
        {
            // Moves to the AddWatermark element so its attributes can be read; the V attribute
            // tells the two layouts apart.
            reader.ReadToDescendant("AddWatermark");
            var version = reader.GetAttribute("V");
            DocumentFilename = reader.GetAttribute("DocumentFilename");

            // Without a V attribute this is the older layout, where the one watermark's settings
            // are attributes of AddWatermark itself. They are read from the current node with a
            // null version, which makes the entry a text watermark.
            if (version == null)
            {
                PdfWatermarks = new[] { ReadWatermarkSettings(reader, version) };
                return;
            }

            var list = new List<PdfWatermarkInformation>();
            // In the versioned layout each Watermark child of Watermarks is one entry, read in
            // document order.
            reader.ReadToDescendant("Watermarks");
            // An empty Watermarks element yields an empty array rather than an attempt to descend
            // into it.
            if (!reader.IsEmptyElement)
            {
                reader.ReadToDescendant("Watermark");
                // After the last Watermark, ReadToNextSibling returns false and leaves the reader
                // on the Watermarks end tag, whose Name is "Watermarks", so the loop stops. For
                // example, two Watermark children give exactly two iterations.
                while (reader.Name == "Watermark")
                {
                    list.Add(ReadWatermarkSettings(reader, version));

                    reader.ReadToNextSibling("Watermark");
                }
            }

            PdfWatermarks = list.ToArray();
        }

        /// <summary>
        /// Builds one watermark from the attributes of the current element. Every shared attribute
        /// and every attribute of the chosen kind is required: a missing one passes null to
        /// bool.Parse, float.Parse, int.Parse or Enum.Parse, which throws, and so does a value that
        /// does not parse.
        /// </summary>
        [SuppressMessage("ReSharper", "AssignNullToNotNullAttribute")]
        private static PdfWatermarkInformation ReadWatermarkSettings(XmlReader reader, string version)
        {
            var watermarkType = PdfWatermarkType.Text;
            // The Type attribute is consulted only when version is a number of at least 2. A null
            // or empty version (the older layout) or version 1 keeps Text, and a non-numeric
            // version makes int.Parse throw. If TryParse fails, it sets watermarkType to the
            // enum's default value.
            if (!string.IsNullOrEmpty(version) && int.Parse(version) >= 2)
            {
                Enum.TryParse(reader.GetAttribute("Type"), out watermarkType);
            }

            // Placement and visibility settings shared by both kinds. Numbers are parsed with the
            // invariant culture so they match what OnWriteXml writes.
            var settings = new PdfAddWatermarkParams
            {
                fixedPrint = (bool.Parse(reader.GetAttribute("FixedPrint"))),
                horizAlign = (PdfHorizAlign)Enum.Parse(typeof(PdfHorizAlign), reader.GetAttribute("HorizAlign")),
                horizValue = float.Parse(reader.GetAttribute("HorizValue"), CultureInfo.InvariantCulture),
                opacity = (float.Parse(reader.GetAttribute("Opacity"), CultureInfo.InvariantCulture)),
                percentageVals = (bool.Parse(reader.GetAttribute("PercentageVals"))),
                rotation = (float.Parse(reader.GetAttribute("Rotation"), CultureInfo.InvariantCulture)),
                scale = (float.Parse(reader.GetAttribute("Scale"), CultureInfo.InvariantCulture)),
                showOnPrint = (bool.Parse(reader.GetAttribute("ShowOnPrint"))),
                showOnScreen = (bool.Parse(reader.GetAttribute("ShowOnScreen"))),																	
                targetRange = new PdfPageRange
                {
                    startPage = int.Parse(reader.GetAttribute("TargetRangeStart"), CultureInfo.InvariantCulture),
                    endPage = int.Parse(reader.GetAttribute("TargetRangeEnd"), CultureInfo.InvariantCulture),
                    pageSpec = (PdfPageSpec)Enum.Parse(typeof(PdfPageSpec), reader.GetAttribute("TargetRangeSpec")),
                },
                vertAlign = (PdfVertAlign)Enum.Parse(typeof(PdfVertAlign), reader.GetAttribute("VertAlign")),
                vertValue = float.Parse(reader.GetAttribute("VertValue"), CultureInfo.InvariantCulture),
                zOrderTop = (bool.Parse(reader.GetAttribute("ZOrderTop"))),
            };

            // The kind decides which extra attributes are read and which information subclass
            // wraps the shared settings.
            switch (watermarkType)
            {
                // text settings
                case PdfWatermarkType.Text:
                    return new PdfTextWatermarkInformation(new PdfWatermarkTextParams
                    {
                        fontName = reader.GetAttribute("FontName"),
                        srcText = reader.GetAttribute("SrcText"),
                        TextColorARGB = int.Parse(reader.GetAttribute("TextColorARGB"), CultureInfo.InvariantCulture),
                        fontSize = float.Parse(reader.GetAttribute("FontSize"), CultureInfo.InvariantCulture),
                        textAlign = (PdfHorizAlign)Enum.Parse(typeof(PdfHorizAlign), reader.GetAttribute("TextAlign")),
                    }, settings);

                // file settings
                case PdfWatermarkType.File:
                    return new PdfFileWatermarkInformation(new PdfWatermarkFileParams 
                    { 
                        filePath = reader.GetAttribute("FilePath"),
                        pageNumber = int.Parse(reader.GetAttribute("PageNumber"))
                    }, settings);

                // Any kind other than Text or File is rejected, so a Type value that parses but is
                // unsupported fails here.
                default:
                    throw new InvalidOperationException("Unknown watermark type: " + watermarkType.ToString());
            }
        }

        /// <summary>
        /// Writes an AddWatermark element with V=2 and the filename, holding a Watermarks element
        /// with one Watermark child per entry. Each child carries Type, then the attributes of its
        /// kind, then the shared settings, under the exact names ReadWatermarkSettings looks for.
        /// </summary>
        [SuppressMessage("ReSharper", "PossibleInvalidOperationException")]
        protected override void OnWriteXml(XmlWriter writer, IFingerprintCatalog fingerprintCatalog)
        {
            writer.WriteStartElement("AddWatermark");
            writer.WriteAttributeString("V", "2");
            writer.WriteAttributeString("DocumentFilename", DocumentFilename);

            writer.WriteStartElement("Watermarks");
            foreach (var item in PdfWatermarks)
            {
                writer.WriteStartElement("Watermark");
                writer.WriteAttributeString("Type", item.Type.ToString());

                // The runtime class must agree with Type: a Text entry is cast to
                // PdfTextWatermarkInformation and a File entry to PdfFileWatermarkInformation, and
                // a mismatch throws InvalidCastException.
                switch (item.Type)
                {
                    case PdfWatermarkType.Text:
                        var txtSettings = (PdfTextWatermarkInformation)item;
                        writer.WriteAttributeString("FontName", txtSettings.TextParams.fontName);
                        writer.WriteAttributeString("SrcText", txtSettings.TextParams.srcText);
                        writer.WriteAttributeString("TextColorARGB", txtSettings.TextParams.TextColorARGB.ToString(CultureInfo.InvariantCulture));
                        writer.WriteAttributeString("FontSize", txtSettings.TextParams.fontSize.ToString(CultureInfo.InvariantCulture));
                        writer.WriteAttributeString("TextAlign", txtSettings.TextParams.textAlign.ToString());
                        break;

                    case PdfWatermarkType.File:
                        var fileSettings = (PdfFileWatermarkInformation)item;
                        writer.WriteAttributeString("FilePath", fileSettings.FileParams.filePath);
                        writer.WriteAttributeString("PageNumber", fileSettings.FileParams.pageNumber.ToString());
                        break;

                    default:
                        throw new InvalidOperationException("Unknown watermark type: " + item.Type.ToString());
                }

                writer.WriteAttributeString("FixedPrint", item.Params.fixedPrint.ToString(CultureInfo.InvariantCulture));
                writer.WriteAttributeString("HorizAlign", item.Params.horizAlign.ToString());
                writer.WriteAttributeString("HorizValue", item.Params.horizValue.ToString(CultureInfo.InvariantCulture));
                writer.WriteAttributeString("Opacity", item.Params.opacity.ToString(CultureInfo.InvariantCulture));
                writer.WriteAttributeString("PercentageVals", item.Params.percentageVals.ToString(CultureInfo.InvariantCulture));
                writer.WriteAttributeString("Rotation", item.Params.rotation.ToString(CultureInfo.InvariantCulture));
                writer.WriteAttributeString("Scale", item.Params.scale.ToString(CultureInfo.InvariantCulture));
                writer.WriteAttributeString("ShowOnPrint", item.Params.showOnPrint.ToString(CultureInfo.InvariantCulture));
                writer.WriteAttributeString("ShowOnScreen", item.Params.showOnScreen.ToString(CultureInfo.InvariantCulture));
                // startPage and endPage are read through .Value, so both must be set before
                // writing; if either is null, writing throws InvalidOperationException.
                writer.WriteAttributeString("TargetRangeStart", item.Params.targetRange.startPage.Value.ToString(CultureInfo.InvariantCulture));
                writer.WriteAttributeString("TargetRangeEnd", item.Params.targetRange.endPage.Value.ToString(CultureInfo.InvariantCulture));
                writer.WriteAttributeString("TargetRangeSpec", item.Params.targetRange.pageSpec.ToString());
                writer.WriteAttributeString("VertAlign", item.Params.vertAlign.ToString());
                writer.WriteAttributeString("VertValue", item.Params.vertValue.ToString(CultureInfo.InvariantCulture));
                writer.WriteAttributeString("ZOrderTop", item.Params.zOrderTop.ToString(CultureInfo.InvariantCulture));
                writer.WriteEndElement();
            }
            // Closes Watermarks first, then AddWatermark.
            writer.WriteEndElement();

            writer.WriteEndElement();
        }

        /// <summary>
        /// A watermark command never matches another args instance, whatever its contents.
        /// </summary>
        public override bool Matches(ICommandArgs arg)
        {
            return false;
        }

        #endregion

        #region IAddWatermarkCmdArgs

        /// <summary>
        /// Name of the file that has to get loaded to run the watermark steps
        /// </summary>
        public string DocumentFilename { get; set; }

        /// <summary>
        /// The backing field may be null. The getter turns null into an empty array, so callers can
        /// enumerate it without a check.
        /// </summary>
        private PdfWatermarkInformation[] pdfWatermarks;
        public PdfWatermarkInformation[] PdfWatermarks
        {
            get
            {
                return pdfWatermarks ?? new PdfWatermarkInformation[0];
            }
            set
            {
                pdfWatermarks = value;
            }
        }

      
        /// <summary>
        /// Offers the two editable values to a recipe visitor; each setter lambda writes the
        /// visitor's replacement back onto this instance.
        /// </summary>
        public override void AcceptVisitor(Selmevex.Core.Framework.CommandSets.IRecipeVisitor visitor) 
        {
          ActionInfo info = new ActionInfo(this.ActionId, this.CadCommandType);
          // The filename is offered as a filename preference under the key
          // FindAndReplaceRecipeVisitor.FileKey.
          visitor.VisitFilenamePreference(info, FormatId.InvalidId, 
                                          FindAndReplaceRecipeVisitor.FileKey, this.DocumentFilename, 
                                          (s) => this.DocumentFilename = s);

          // The whole watermark list becomes one JSON string under the key SettingsJson.
          // PdfWatermarkJsonMapper parses a replacement string back into an array, which is
          // assigned through the setter.
          visitor.VisitSimplePreference(info, FormatId.InvalidId, new Selmevex.Core.Framework.Preferences.PreferenceKeyAttribute("SettingsJson"),
                                        PdfWatermarkJsonMapper.CreateJson(this.PdfWatermarks),
                                        (json) => { this.PdfWatermarks = PdfWatermarkJsonMapper.ParseJson(json); }); 
        }
        #endregion

    }
}
