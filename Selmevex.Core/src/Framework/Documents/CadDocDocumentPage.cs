/*
 * One page of an imported document: it holds the encoded image bytes, the page number, a rotation
 * setting and a flag for pages processed on import. The image is decoded on demand and cached
 * until DisposePageImage runs. The fingerprint combines the action id, the import index and the
 * page number. WriteXml emits a PG element with attributes, a base64 image under I, an empty TRS
 * element and then the attribute values. CreatePagesFromXml reads that same layout, accepts older
 * files that lack the rotation and processed attributes, and walks past any TR, RS or R elements
 * inside TRS without keeping them.
 */
using System;
using Selmevex.Core.Framework.Utility;
using System.Drawing;
using Selmevex.Core.Framework.DynamicObjectModel;
using System.Collections.Generic;
using System.Xml;
using System.Globalization;
using Selmevex.Core.Framework.Fingerprints;

namespace Selmevex.Core.Framework.Documents
{
    /// <summary>
    /// A page of a document.
    /// </summary>
    [Serializable]
    public class CadDocDocumentPage : CadDocEntity, ICadDocDocumentPage, IDisposable
    {
        public string PageImageFile { get; }
        public int PageNumber { get; }
        public ICadDocDocument ContainingDocument { get; set; }

        /// <summary>
        /// Not serialized, so after deserialization it starts as null and is decoded again from
        /// PageImageData on first use.
        /// </summary>
        [NonSerialized]
        private Bitmap cachedPageImage;

        private readonly RotationAngleSetting pageRotationAngleSetting;

        private readonly bool processedOnImport;

        /// <summary>
        /// Used for new pages; the base class assigns the id, and processedOnImport defaults to
        /// false.
        /// </summary>
        public CadDocDocumentPage(ICadDocument ownerDoc, int actionId, int importIndex, int pageNumber, byte[] pageImageData, string pageImageFile, RotationAngleSetting pageRotationAngleSetting, bool processedOnImport = false)
            : base(ownerDoc)
        {
            this.importIndex = importIndex;
            this.PageImageData = pageImageData;
            this.PageImageFile = pageImageFile;
            this.pageRotationAngleSetting = pageRotationAngleSetting;
            this.actionId = actionId;
            PageNumber = pageNumber;
            this.processedOnImport = processedOnImport;
        }

        /// <summary>
        /// This constructor is used when reading from XML.
        /// </summary>
        private CadDocDocumentPage(ICadDocument ownerDoc, int actionId, int importIndex, int pageNumber, byte[] pageImageData, int id, string fileName, RotationAngleSetting pageRotationAngleSetting, bool processedOnImport)
            : base(ownerDoc, id)
        {
            this.importIndex = importIndex;
            this.actionId = actionId;
            PageNumber = pageNumber;
            PageImageFile = fileName;
            PageImageData = pageImageData;
            this.pageRotationAngleSetting = pageRotationAngleSetting;
            this.processedOnImport = processedOnImport;
        }

        /// <summary>
        /// Releases the cached bitmap if it was never disposed explicitly; repeat calls do no harm
        /// because DisposePageImage checks for null.
        /// </summary>
        ~CadDocDocumentPage()
        {
            Dispose();
        }

        public void Dispose()
        {
            DisposePageImage();
        }

        public byte[] PageImageData { get; }

         #region ICadEntity Implementation

        public override EntityType TypeOfEntity => EntityType.DocumentPage;
        private readonly int importIndex;


        /// <summary>
        /// True when the page was processed on import or when the rotation angle's magnitude
        /// exceeds 0.1; an angle of 90 requires processing, while 0.05 counts as no rotation.
        /// </summary>
        public bool IsProcessedImageRequired
        {
            get
            {
                float rotationAngle = pageRotationAngleSetting.GetRotateFlipTypeRotationAngle();
                return processedOnImport || Math.Abs(rotationAngle) > 0.1f;
            }
        }

        #endregion

        #region Image

        /// <summary>
        /// Decodes only on the first call and then returns the same cached bitmap, so callers share
        /// it and must not dispose it; after DisposePageImage the next call decodes again.
        /// </summary>
        public Image LazyLoadPageImage()
        {
            if (cachedPageImage == null)
            {
                cachedPageImage = ImageHelpers.CreateImage(PageImageData);
            }

            return cachedPageImage;
        }

        /// <summary>
        /// Disposes of the temporary memory needed to create the page image
        /// </summary>
        public void DisposePageImage()
        {
            if (cachedPageImage != null)
            {
                cachedPageImage.Dispose();
                // Clearing the field lets LazyLoadPageImage create a fresh bitmap next time
                // instead of returning a disposed one.
                cachedPageImage = null;
            }
        }

        #endregion

        #region Fingerprint

        protected override ICoreFingerprint CreateFingerprint()
        {
            // Page identity combines the document's action id and import index with the page
            // number, so pages of one document differ only by number.
            return new DocumentPageFingerprint(actionId, importIndex, PageNumber);
        }

        #endregion

        public override IDynamicObjectType ObjectType => StandardDynamicObjectTypes.DocumentPageType;

        #region Serialization

        public override void WriteXml(XmlWriter writer, IFingerprintCatalog fingerprintCatalog,
            Dictionary<DynamicAttributeId, int> idToIndexMap)
        {
            writer.WriteStartElement("PG");
            writer.WriteAttributeString("id", Id.ToString(CultureInfo.InvariantCulture));
            // The page number is stored under the name attribute and parsed back as an int in
            // CreatePagesFromXml.
            writer.WriteAttributeString("name", PageNumber.ToString());
            writer.WriteAttributeString("fileName", PageImageFile);
            // The rotation is stored as the integer value of the RotateFlipType enum.
            writer.WriteAttributeString("rotateFlipType", ((int)pageRotationAngleSetting.RotateFlipType).ToString(CultureInfo.InvariantCulture));
            writer.WriteAttributeString("processedOnImport", XmlConvert.ToString(processedOnImport));

            writer.WriteStartElement("I");
            XmlHelpers.WriteBytesAsBase64(writer, PageImageData);
            writer.WriteEndElement();

            // Written empty on purpose; the reader still accepts the TR content found in older
            // files.
            writer.WriteStartElement("TRS");
            writer.WriteEndElement();

            WriteOfflineAttributeValues(writer, idToIndexMap);
            WriteOriginalAttributeValues(writer, idToIndexMap);

            writer.WriteEndElement();
        }

        public static List<ICadDocDocumentPage> CreatePagesFromXml(XmlReader reader,
            ICadDocument ownerDoc, int actionId, AttributeIdAndType[] attributeIds, int importIndex)
        {
            List<ICadDocDocumentPage> pages = new List<ICadDocDocumentPage>();
            // The loop below assumes that at least one PG element is present.
            reader.ReadToDescendant("PG");
            do
            {
                var id = int.Parse(reader.GetAttribute("id"), CultureInfo.InvariantCulture);
                var name = reader.GetAttribute("name");
                var fileName = reader.GetAttribute("fileName");
                // An empty fileName attribute is read back as null, so a page without a file name
                // keeps null.
                if (fileName != null && fileName.Length == 0)
                {
                    fileName = null;
                }
                // Files written before the rotation and the processed flag were stored have
                // neither attribute; their pages read as unrotated and not processed.
                var rotateFlipType = reader.GetAttribute("rotateFlipType");
                var rotation = rotateFlipType == null ? new RotationAngleSetting()
                    : new RotationAngleSetting((RotateFlipType)int.Parse(rotateFlipType, CultureInfo.InvariantCulture));
                var processedOnImport = reader.GetAttribute("processedOnImport");

                reader.ReadToDescendant("I");
                byte[] image = XmlHelpers.ReadBytesFromBase64(reader);

                // Nowadays TRS is not used anymore and just leaving code for backwards compatability.
                reader.ReadToNextSibling("TRS");
                // Any TR elements in older files are walked and discarded; nothing from them
                // reaches the page.
                if (reader.ReadToDescendant("TR"))
                {
                    do
                    {
                        if (reader.ReadToDescendant("RS"))
                        {
                            if (reader.ReadToDescendant("R"))
                            {
                                // The empty body only steps through the R siblings so that the
                                // reader ends up past them.
                                do
                                {
                                } while (reader.ReadToNextSibling("R"));
                                reader.ReadEndElement();
                            }
                            else
                            {
                                // Absorb the self-closing RS tag.
                                reader.Skip();
                            }
                            reader.ReadEndElement();
                        }
                    } while (reader.ReadToNextSibling("TR"));

                    reader.ReadEndElement();
                }
                else
                {
                    // With no TR child the TRS element is empty, and ReadElementString consumes
                    // it.
                    reader.ReadElementString();
                }

                // Parses the page number with the current culture; a name that is not a number
                // throws FormatException.
                CadDocDocumentPage page = new CadDocDocumentPage(ownerDoc, actionId, importIndex, int.Parse(name),
                    image, id, fileName, rotation, processedOnImport != null && XmlConvert.ToBoolean(processedOnImport));

                pages.Add(page);

                page.ReadOfflineAttributeValues(reader, attributeIds);
                page.ReadOriginalAttributeValues(reader, attributeIds);

                // Closes the PG element after its attribute values, which leaves the reader ready
                // for the next PG sibling.
                reader.ReadEndElement();
            } while (reader.ReadToNextSibling("PG"));

            return pages;
        }
        #endregion Serialization

        #region IDynamicObjectWithHierarchy

        /// <summary>
        /// A page is not part of the hierarchy: it reports no parent, no children and no
        /// descendants.
        /// </summary>
        public IDynamicObjectWithHierarchy ParentDynamic => null;

        public IEnumerable<IDynamicObjectWithHierarchy> GetAllDescendants()
        {
            return new IDynamicObjectWithHierarchy[] { };
        }

        public IEnumerable<IDynamicObjectWithHierarchy> GetChildren()
        {
            return new IDynamicObjectWithHierarchy[] { };
        }

        #endregion
    }
}
