/*
 * Represents an imported multi-page document: it holds its pages and sets itself as the containing
 * document of each one. WriteXml emits a versioned Document element with the pages and attribute
 * values. The static CreateDocumentsFromXml reads each Document element back, builds its pages and
 * adds the document to the cad document. The fingerprint depends only on the action id and the
 * import index. Dispose disposes every page and drops the list, after which PageCount and GetPage
 * throw.
 */
using System;
using Selmevex.Core.Framework.DynamicObjectModel;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using System.Xml;
using System.Globalization;
using Selmevex.Core.Framework.Fingerprints;
using Selmevex.Core.Framework.Utility;

namespace Selmevex.Core.Framework.Documents
{
    /// <summary>
    /// Represents a CadDoc document which may have multiple pages
    /// Currently the only doc type.
    /// </summary>
    [Serializable]
    public class CadDocDocument : CadDocEntity, ICadDocDocument, IDisposable
    {
        public IEnumerable<ICadDocDocumentPage> Pages => pages;
        private List<ICadDocDocumentPage> pages;
        public int PageCount => pages.Count;
        public BindingList<DisplayedDocumentImageInfo> CachedImageSource { get; set; }
        public string PathToPdfFile { get; set; }
        /// <summary>
        /// True when fewer pages are held than the source has; for example, 25 pages held out of 40
        /// real pages counts as truncated.
        /// </summary>
        public bool IsTruncated => TruePageCount > PageCount;
        public int TruePageCount { get; }
        public ICadDocDocumentPage GetPage(int pageNumber)
        {
            // Page numbers are 1-based: page 1 maps to index 0, and 0 or any number above
            // PageCount throws ArgumentOutOfRangeException.
            return pages[pageNumber - 1];
        }

        private readonly int importIndex;

        public CadDocDocument(ICadDocument ownerDoc, int actionId, int importIndex, List<ICadDocDocumentPage> pages, string name, string pathToPdfFile, int truePageCount)
            : base(ownerDoc)
        {
            this.actionId = actionId;
            this.importIndex = importIndex;
            this.pages = pages;
            Name = name;
            PathToPdfFile = pathToPdfFile;
            TruePageCount = truePageCount;

            // The list passed in is kept as it is, not copied, and each page gets a back-reference
            // to this document.
            pages.ForEach(p => p.ContainingDocument = this);
        }

        /// <summary>
        /// Used by the XML factory so that the saved entity id is kept rather than a new one being
        /// assigned.
        /// </summary>
        private CadDocDocument(ICadDocument ownerDoc, int actionId, int importIndex, List<ICadDocDocumentPage> pages, string name, int id, string pathToPdfFile, int truePageCount)
            : base(ownerDoc, id)
        {
            this.actionId = actionId;
            this.importIndex = importIndex;
            this.pages = pages;
            Name = name;
            PathToPdfFile = pathToPdfFile;
            TruePageCount = truePageCount;

            pages.ForEach(p => p.ContainingDocument = this);
        }

        #region ICadEntity Implementation

        public override EntityType TypeOfEntity => EntityType.Document;

        #endregion

        #region Fingerprint

        protected override ICoreFingerprint CreateFingerprint()
        {
            // Identity depends on actionId and importIndex only, not on the id, the name or the
            // pages.
            return new DocumentFingerprint(actionId, importIndex);
        }

        #endregion

        public override IDynamicObjectType ObjectType => StandardDynamicObjectTypes.DocumentType;

        #region Serialization

        public override void WriteXml(XmlWriter writer, IFingerprintCatalog fingerprintCatalog,
            Dictionary<DynamicAttributeId, int> idToIndexMap)
        {
            // Documents contribute nothing during a fingerprint-only pass.
            if (fingerprintCatalog.IsFingerprintOnlyPass)
            {
                return;
            }

            writer.WriteStartElement("Document");
            // use to control changes to this writer
            writer.WriteAttributeString("version", 1.ToString(CultureInfo.InvariantCulture));

            writer.WriteAttributeString("id", Id.ToString(CultureInfo.InvariantCulture));
            writer.WriteAttributeString("name", Name.ToString(CultureInfo.InvariantCulture));
            writer.WriteAttributeString("actionId", ActionId.ToString(CultureInfo.InvariantCulture));
            writer.WriteAttributeString("importIndex", this.importIndex.ToString(CultureInfo.InvariantCulture));
            writer.WriteAttributeString("truePageCount", TruePageCount.ToString(CultureInfo.InvariantCulture));

            // The attribute is left out when the path is null or empty, and a later read then
            // yields null.
            if (!string.IsNullOrEmpty(PathToPdfFile))
            {
                writer.WriteAttributeString("pathToPdfFile", PathToPdfFile.ToString(CultureInfo.InvariantCulture));
            }

            // Write the pages
            writer.WriteStartElement("Pages");
            foreach (ICadDocDocumentPage page in Pages)
            {
                page.WriteXml(writer, fingerprintCatalog, idToIndexMap);
            }

            writer.WriteEndElement();
            // Attribute values follow the Pages element, which matches the read order in the
            // factory.
            WriteOfflineAttributeValues(writer, idToIndexMap);
            WriteOriginalAttributeValues(writer, idToIndexMap);

            writer.WriteEndElement();
        }
        #endregion Serialization

        #region Factory

        public static void CreateDocumentsFromXml(ICadDocument cadDocument, XmlReader reader, AttributeIdAndType[] attributeIds)
        {
            // An empty container or one without any Document child adds no documents.
            if (reader.IsEmptyElement) return;
            if (!reader.ReadToDescendant("Document")) return;
            do
            {
                if (reader.GetAttribute("version") == null)
                {
                    throw new Exception("2D document data was imported with a beta version.  Please re-import 2D document data in a new project.");
                }

                var id = int.Parse(reader.GetAttribute("id") ?? throw new Exception("Document id is null."),
                    CultureInfo.InvariantCulture);
                var name = reader.GetAttribute("name");
                var actionId = int.Parse(reader.GetAttribute("actionId") ?? throw new Exception("Document actionId is null"), CultureInfo.InvariantCulture);
                var importIndexString = reader.GetAttribute("importIndex");
                var truePageCountString = reader.GetAttribute("truePageCount");
                var pathToPdfFile = reader.GetAttribute("pathToPdfFile");

                // A missing importIndex becomes 0, and a missing truePageCount becomes the number
                // of pages read, so 12 pages read gives 12 and the document is not truncated.
                var importIndex = importIndexString != null
                    ? (int?)int.Parse(importIndexString, CultureInfo.InvariantCulture)
                    : null;

                // The pages are read before the document exists because the constructor needs the
                // list.
                var pages = CadDocDocumentPage.CreatePagesFromXml(reader, cadDocument, actionId, attributeIds, importIndex ?? 0);

                var truePageCount = truePageCountString != null
                    ? (int?)int.Parse(truePageCountString, CultureInfo.InvariantCulture)
                    : null;

                CadDocDocument doc = new CadDocDocument(cadDocument, actionId, importIndex ?? 0,
                    pages, name, id, pathToPdfFile, truePageCount ?? pages.Count);

                // The document is added before its attribute values are read.
                cadDocument.AddDocument(doc);

                doc.ReadOfflineAttributeValues(reader, attributeIds);
                doc.ReadOriginalAttributeValues(reader, attributeIds);

                // Skips nodes until the reader reaches the Document end tag, which ReadEndElement
                // then consumes.
                while (reader.Name != "Document")
                {
                    reader.Read();
                }
                reader.ReadEndElement();
            } while ((reader.NodeType == XmlNodeType.Element && reader.Name == "Document")
                     || (reader.NodeType != XmlNodeType.EndElement && reader.ReadToNextSibling("Document")));
        }

        #endregion

        #region Disposable

        public void Dispose()
        {
            // A second call returns here, so repeated disposal does nothing.
            if (pages == null) return;
            foreach (ICadDocDocumentPage page in pages)
            {
                ((IDisposable)page).Dispose();
            }
            // Dropping the list makes the early return above apply to any further Dispose call.
            pages = null;
        }

        #endregion

        #region IDynamicObjectWithHierarchy

        /// <summary>
        /// A document is a root with no parent, and its pages are not reported as hierarchy
        /// children.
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
