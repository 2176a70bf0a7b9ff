/*
 * Represents an imported 2D document as an ordered list of pages and moves it to and from XML. On
 * construction, each page is linked back to this document. WriteXml emits a versioned Document
 * element holding its pages and attribute values. CreateDocumentsFromXml walks sibling Document
 * elements and rebuilds each document's pages first. It then registers the document with the CAD
 * document and reads its attribute values. Dispose releases every page and leaves the list null.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO.Compression;
using System.Xml;
using Selmevex.Core.Component.Cad.Implementation.Documents.CollisionModel;
using Selmevex.Core.Component.Cad.Implementation.ParseMessages;
using Selmevex.Core.Component.Cad.Interfaces.Documents;
using Selmevex.Core.Component.Cad.Interfaces.Fingerprints;
using Selmevex.Core.Framework.Implementation.Adaptation;
using Selmevex.Core.Framework.Implementation.BackupSystem;
using Selmevex.Core.Framework.Implementation.DynamicObjectModel;
using Selmevex.Core.Framework.Interfaces.TaskReporting;
using Selmevex.Core.Framework.Implementation.Utility;
using Selmevex.Core.Framework.Interfaces.Adaptation;
using Selmevex.Core.Framework.Interfaces.Backup;
using Selmevex.Core.Framework.Interfaces.DynamicObjectModel;
using Selmevex.Core.Framework.Interfaces.Utility;
using DynAttrib = Selmevex.Core.Component.Cad.Interfaces.Documents.DynamicAttributeForOccurrence;
using Selmevex.Core.Framework.Implementation.Settings;
using StandardSettings = Selmevex.Core.Framework.Implementation.Settings.StandardSettings;

namespace Selmevex.Core.Component.Cad.Implementation.Documents
{
	[Serializable]
	public class CadDocDocument : CadDocEntity, ICadDocDocument
	{
		/// <summary>
		/// Paired with actionId to form the document fingerprint; it is read as 0 when the XML has
		/// no importIndex attribute.
		/// </summary>
		private readonly int importIndex;

		List<ICadDocDocumentPage>? pages;

		public CadDocDocument(ICadDocument ownerDoc, int actionId, int importIndex, List<ICadDocDocumentPage> pages, string name) : base(ownerDoc)
		{
			this.actionId = actionId;
			this.importIndex = importIndex;
			this.pages = pages;
			Name = name;
			// Back-links each page to this document, so the pages must not already belong to
			// another document.
			pages.ForEach(p => p.ContainingDocument = this);
		}

		/// <summary>
		/// Used by the XML reader to pass the stored id to the base instead of the one-id
		/// constructor.
		/// </summary>
		CadDocDocument(ICadDocument ownerDoc, int actionId, int importIndex, List<ICadDocDocumentPage> pages, string name, int id) : base(ownerDoc, id)
		{
			this.actionId = actionId;
			this.importIndex = importIndex;
			this.pages = pages;
			Name = name;
			pages.ForEach(p => p.ContainingDocument = this);
		}

		public IEnumerable<ICadDocDocumentPage> Pages => pages;

		public int PageCount => pages.Count;

		public bool IsDeleted { get; set; }
		public BindingList<DisplayedDocumentImageInfo>? CachedImageSource { get; set; }

		/// <summary>
		/// pageNumber is one-based: page 1 is pages[0], and 0 or a number above PageCount throws
		/// ArgumentOutOfRangeException.
		/// </summary>
		public ICadDocDocumentPage GetPage(int pageNumber)
		{
			return pages[pageNumber - 1];
		}

		public override EntityType TypeOfEntity => EntityType.CadDocDocument;

		protected override ICoreFingerprint CreateFingerprint()
		{
			return new DocumentFingerprint(actionId, importIndex);
		}

		public override IDynamicObjectType ObjectType => StandardDynamicObjectTypes.DocumentType;

		public override void WriteXml(XmlWriter writer, IFingerprintCatalog fingerprintCatalog, Dictionary<DynamicAttributeId, int> idToIndexMap)
		{
			// In a fingerprint-only pass the document writes nothing at all, not even an empty
			// element.
			if (fingerprintCatalog.IsFingerprintOnlyPass)
			{
				return;
			}

			writer.WriteStartElement("Document");
			// The reader rejects any Document element without this version attribute.
			writer.WriteAttributeString("version", 1.ToString(CultureInfo.InvariantCulture));
			writer.WriteAttributeString("id", Id.ToString(CultureInfo.InvariantCulture));
			writer.WriteAttributeString("name", Name.ToString(CultureInfo.InvariantCulture));
			writer.WriteAttributeString("actionId", ActionId.ToString(CultureInfo.InvariantCulture));
			writer.WriteAttributeString("importIndex", importIndex.ToString(CultureInfo.InvariantCulture));
			writer.WriteStartElement("Pages");
			foreach (var page in Pages)
			{
				page.WriteXml(writer, fingerprintCatalog, idToIndexMap);
			}

			writer.WriteEndElement();

			// Attribute values come after the Pages element, which is the order the reader reads
			// them back in.
			WriteOfflineAttributeValues(writer, idToIndexMap);
			WriteOriginalAttributeValues(writer, idToIndexMap);

			writer.WriteEndElement();
		}

		public static void CreateDocumentsFromXml(ICadDocument cadDocument, XmlReader reader, AttributeIdAndType[] attributeIds)
		{
			// An empty container has no children, and ReadToDescendant would otherwise move past
			// its end.
			if (reader.IsEmptyElement)
			{
				return;
			}

			if (!reader.ReadToDescendant("Document"))
			{
				return;
			}
			// The loop repeats while the reader already sits on the next Document start tag, or
			// can still find a sibling Document. It stops once it reaches the container's end tag.
			do
			{
				string? versionString = reader.GetAttribute("version");
				if (versionString == null)
				{
					throw new Exception("2D document data was imported with a beta version.  Please re-import 2D document data in a new project.");
				}

				// A missing id or actionId attribute makes int.Parse throw.
				int id = int.Parse(reader.GetAttribute("id"), CultureInfo.InvariantCulture);
				string? name = reader.GetAttribute("name");
				var resolutionAttributeValueAsString = reader.GetAttribute("resolution");
				// Even though we no longer need the resolution attribute, leaving these two lines in for backwards compatability.
				if (resolutionAttributeValueAsString != null)
				{
					// The parsed value is discarded, but a non-numeric resolution still throws
					// FormatException.
					int.Parse(resolutionAttributeValueAsString);
				}
				int actionId = int.Parse(reader.GetAttribute("actionId"), CultureInfo.InvariantCulture);
				var importIndexAsString = reader.GetAttribute("importIndex");
				// To maintain backward compatability, 
				int importIndex = importIndexAsString != null ? int.Parse(importIndexAsString, CultureInfo.InvariantCulture) : 0;
				// Pages are read before the document exists because the constructor needs them and
				// links each page back.
				var pages = CadDocDocumentPage.CreatePagesFromXml(reader, cadDocument, actionId, attributeIds, importIndex);
				var doc = new CadDocDocument(cadDocument, actionId, importIndex, pages, name, id);
				// The document is registered before its attribute values are read from the rest of
				// the element.
				cadDocument.AddDocument(doc);
				doc.ReadOfflineAttributeValues(reader, attributeIds);
				doc.ReadOriginalAttributeValues(reader, attributeIds);

				// Skips any remaining nodes until the reader is back on a node named Document, so
				// that end tag can then be consumed.
				while (reader.Name != "Document")
				{
					reader.Read();
				}

				reader.ReadEndElement(); // Done with "Document"
			} while ((reader.NodeType == XmlNodeType.Element && reader.Name == "Document")
					 || (reader.NodeType != XmlNodeType.EndElement && reader.ReadToNextSibling("Document")));
		}

		public void Dispose()
		{
			// A second Dispose finds the list null and does nothing.
			if (pages == null)
			{
				return;
			}
			
			foreach (var page in pages)
			{
				page.Dispose();
			}
			
			pages = null;
		}

		/// <summary>
		/// A document is a top-level object with no parent.
		/// </summary>
		public IDynamicObjectWithHierarchy? ParentDynamic => null;

		public IEnumerable<IDynamicObjectWithHierarchy> GetAllDescendants()
		{
			// Pages are not exposed as hierarchy children, so the document looks like a leaf to
			// hierarchy walks.
			return new IDynamicObjectWithHierarchy[] {};
		}

		public IEnumerable<IDynamicObjectWithHierarchy> GetChildren()
		{
			return new IDynamicObjectWithHierarchy[] {};
		}
	}
}
