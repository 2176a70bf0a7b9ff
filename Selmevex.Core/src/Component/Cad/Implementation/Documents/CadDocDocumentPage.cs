/*
 * A page of an imported document. It holds the page number, the page image as PNG bytes and the
 * page's text regions. The image is decoded into a Bitmap only when first asked for and cached
 * until it is disposed or the object is finalized. WriteXml emits a compact PG element: the image
 * as base64, nested TR/RS/R elements for the text regions, then the offline and original attribute
 * values. CreatePagesFromXml reads a run of PG elements back in that exact order, so the writer
 * and the reader must change together.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Text;
using System.Xml;
using Selmevex.Core.Framework.Implementation.CoreFinancial;
using Selmevex.Core.Framework.Implementation.DynamicObjectModel;
using Selmevex.Core.Framework.Implementation.Exceptions;
using Selmevex.Core.Framework.Implementation.Utility;
using Selmevex.Core.Framework.Interfaces.DynamicObjectModel;
using Selmevex.Core.Framework.Interfaces.Utility;
using Selmevex.Core.Component.Cad.Interfaces.Documents;
using Selmevex.Core.Component.Cad.Interfaces.Fingerprints;

namespace Selmevex.Core.Component.Cad.Implementation.Documents
{
    [Serializable]
    public class CadDocDocumentPage : CadDocEntity, ICadDocDocumentPage, IDisposable, IDynamicObjectWithHierarchy
    {
        
        /// <summary>
        /// Fixed at construction; together with actionId and PageNumber it forms the page's
        /// fingerprint.
        /// </summary>
        readonly int importIndex;

        public int PageNumber { get; private set; }
        public byte[] PageImagePngData { get; private set; }
        /// <summary>
        /// The decoded bitmap is left out of serialization; only PageImagePngData travels, and
        /// LazyLoadPageImage rebuilds the bitmap when it is next asked for.
        /// </summary>
        [NonSerialized]
        Bitmap cachedPageImage;

        public List<ITextRegion> TextRegions { get; private set; }

        public ICadDocDocument ContainingDocument { get; set; }

        #region Start/Construction

        /// <summary>
        /// Document manager constructor. ID is not known yet.
        /// </summary>
        public CadDocDocumentPage(
            ICadDocument ownerDoc, int actionId, int importIndex,
            int pageNumber, byte[] pageImagePngData, List<ITextRegion> textRegions) 
            : base(ownerDoc, null)
        {
            // actionId is inherited rather than declared here; both it and importIndex must be set
            // before CreateFingerprint runs, since the fingerprint reads them.
            this.importIndex = importIndex;
            this.actionId = actionId;
            PageNumber = pageNumber;
            PageImagePngData = pageImagePngData;
            TextRegions = textRegions;
        }

        /// <summary>
        /// Xml Document ctor. ID is known.
        /// </summary>
        private CadDocDocumentPage(ICadDocument ownerDoc, int actionId, int importIndex,
            int pageNumber, byte[] pageImagePngData, int id, List<ITextRegion> textRegions) 
            : base(ownerDoc, id)
        {
            // Same assignments as the public constructor, but the id read from XML goes to the
            // base; being private, only CreatePagesFromXml builds pages this way.
            this.importIndex = importIndex;
            this.actionId = actionId;
            PageNumber = pageNumber;
            PageImagePngData = pageImagePngData;
            TextRegions = textRegions;
        }

        // When used for memory cahce, make sure to get rid of the images.
        ~CadDocDocumentPage()
        {
            // Releases the cached bitmap; because DisposePageImage clears the field, a prior
            // explicit Dispose makes this call a no-op.
            Dispose();
        }

        public void Dispose()
        {
            DisposePageImage();
        }


        // Create an Selmevex Core image from the stored PNG data. This needs to have the
        // Dispose() method called at some point by the consumer.
        public Image LazyLoadPageImage()
        {
            // Repeated calls return the same cached instance until DisposePageImage clears the
            // field; the next call then decodes PageImagePngData afresh.
            if (cachedPageImage == null)
            {
                cachedPageImage = ImageHelpers.CreateImage(PageImagePngData);
            }

            return cachedPageImage;
        }

        // Put a neat little wrapper around it so we have a consistent name.
        public void DisposePageImage()
        {
            if (cachedPageImage != null)
            {
                cachedPageImage.Dispose();
                // Clearing the field lets later Dispose calls skip the work and makes
                // LazyLoadPageImage decode a new image.
                cachedPageImage = null;
            }
        }

        #endregion

        #region IEntity

        public override EntityType TypeOfEntity
        {
            get { return EntityType.Cad_PdfPage; }
        }

        protected override ICoreFingerprint CreateFingerprint()
        {
            // Built only from action id, import index and page number; the image and text have no
            // part in the page's fingerprint.
            return new DocumentPageFingerprint(actionId, importIndex, PageNumber);
        }
        #endregion

        #region IDynamicObject

        public override IDynamicObjectType ObjectType
        {
            get { return StandardDynamicObjectTypes.DocumentPageType; }
        }

        public bool IsDeleted { get; set; }

        #endregion

        #region Text Helpers

        public string Text
        {
            get
            {
                // Joins the regions in list order, each followed by one space, so regions "A" and
                // "B" give "A B " with a trailing space; an empty list gives an empty string.
                StringBuilder sb = new StringBuilder();
                foreach (ITextRegion tr in TextRegions) {
                    sb.Append(tr.Text + " ");
                }

                return sb.ToString();
            }
        }

        #endregion

        #region Xml Serialization

        public override void WriteXml(XmlWriter writer, 
            IFingerprintCatalog fingerprintCatalog, Dictionary<DynamicAttributeId, int> idToIndexMap)
        {
            writer.WriteStartElement("PG");    // named such to shave off XML bytes
            // The id is written with the invariant culture, while the page number in "name" uses
            // the current culture, matching the plain int.Parse used when reading it back.
            writer.WriteAttributeString("id", Id.ToString(CultureInfo.InvariantCulture));
            writer.WriteAttributeString("name", PageNumber.ToString());

            // Page image.
            writer.WriteStartElement("I");
            XmlHelpers.WriteBytesAsBase64(writer, PageImagePngData);
            writer.WriteEndElement();

            // Text regions.
            writer.WriteStartElement("TRS");
            foreach (ITextRegion textReg in TextRegions) {
                writer.WriteStartElement("TR");
                writer.WriteAttributeString("t", textReg.Text);

                writer.WriteStartElement("RS");
                    foreach (TextRect tr in textReg.RectList)
                    {
                        writer.WriteStartElement("R");
                        // Each rectangle becomes four space-separated invariant-culture numbers,
                        // e.g. X=1.5, Y=2, W=10, H=4 gives "1.5 2 10 4", which the reader splits
                        // on spaces.
                        string rectVal = string.Format(CultureInfo.InvariantCulture,
                            "{0} {1} {2} {3}", tr.X, tr.Y, tr.W, tr.H);
                        writer.WriteAttributeString("r", rectVal);
                        writer.WriteEndElement();
                    }
                writer.WriteEndElement();

                writer.WriteEndElement();
            }
            writer.WriteEndElement();
                
            // Attribute values follow the TRS element; CreatePagesFromXml reads offline values
            // first, then original values, in this same order.
            WriteOfflineAttributeValues(writer, idToIndexMap);
            WriteOriginalAttributeValues(writer, idToIndexMap);

            writer.WriteEndElement();
        }

        /// <summary>
        /// This is meant to be used when deserializing documents in bulk, to take advantage of caching.
        /// </summary>
        public static List<ICadDocDocumentPage> CreatePagesFromXml(
            XmlReader reader, ICadDocument ownerDoc, int actionId, AttributeIdAndType[] attributeIds, int importIndex)
        {
            List<ICadDocDocumentPage> result = new List<ICadDocDocumentPage>();
            
            // We're expecting to be positioned at the start of the first 'PG' element,
            // and must leave the reader positioned at the end of the last 'PG' element.
            reader.ReadToDescendant("PG");
            do
            {
                // Values' attributes.
                int id = int.Parse(reader.GetAttribute("id"), CultureInfo.InvariantCulture);
                string pageNumberString = reader.GetAttribute("name");

                // Image data.
                reader.ReadToDescendant("I");
                byte[] imageData = XmlHelpers.ReadBytesFromBase64(reader);

                // Text Regions.
                var textRegions = new List<ITextRegion>();
                reader.ReadToNextSibling("TRS");
                if (reader.ReadToDescendant("TR"))
                {
                    do
                    {
                        string textReg = reader.GetAttribute("t");
                        var rectList = new List<TextRect>();
                        if (reader.ReadToDescendant("RS"))
                        {
                            if (reader.ReadToDescendant("R"))
                            {
                                do
                                {
                                    // The four parts are taken as X, Y, W and H, the order
                                    // WriteXml writes them.
                                    var rect = reader.GetAttribute("r").Split(' ');
                                    double d1 = double.Parse(rect[0], CultureInfo.InvariantCulture);
                                    double d2 = double.Parse(rect[1], CultureInfo.InvariantCulture);
                                    double d3 = double.Parse(rect[2], CultureInfo.InvariantCulture);
                                    double d4 = double.Parse(rect[3], CultureInfo.InvariantCulture);
                                    rectList.Add(new TextRect(d1, d2, d3, d4));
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

                        textRegions.Add(new TextRegion(textReg, rectList));
                    } while (reader.ReadToNextSibling("TR"));
                    reader.ReadEndElement();
                }
                else
                {
                    // Absorb self-closing children tags.
                    reader.ReadElementString();
                }

                // Uses the private constructor so the page keeps the id stored in the XML rather
                // than getting a new one.
                CadDocDocumentPage doc = new CadDocDocumentPage(ownerDoc, actionId, importIndex,
                    int.Parse(pageNumberString), imageData, id, textRegions);
                result.Add(doc);
                // The attribute values must be read after the text regions and before the closing
                // PG is consumed, matching the writer's order.
                doc.ReadOfflineAttributeValues(reader, attributeIds);
                doc.ReadOriginalAttributeValues(reader, attributeIds);
                // Consumes the closing PG tag so that ReadToNextSibling can find the next page;
                // the loop ends when no PG sibling follows.
                reader.ReadEndElement();
            }
            while (reader.ReadToNextSibling("PG"));

            return result;
        }

        #endregion

        #region Dynamic Object With Hierarchy Implementation
        public IDynamicObjectWithHierarchy ParentDynamic
        {
            // Pages report no parent, and the two methods below return empty arrays, so the
            // hierarchy ends at each page.
            get { return null; }
        }

        public IEnumerable<IDynamicObjectWithHierarchy> GetAllDescendants()
        {
            return new IDynamicObjectWithHierarchy[0];
        }

        public IEnumerable<IDynamicObjectWithHierarchy> GetChildren()
        {
            return new IDynamicObjectWithHierarchy[0];
        }

        #endregion
    }
}
