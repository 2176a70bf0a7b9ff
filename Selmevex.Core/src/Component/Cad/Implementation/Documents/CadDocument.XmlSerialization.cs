/*
 * Serializes a CAD document's assemblies, instances, parts, occurrence data and sub-documents to
 * XML, and provides helpers that read those sections back. WriteXml makes two passes. The first
 * writes every fingerprint-bearing section to a discarded stream so the fingerprint catalog is
 * complete. The catalog is then written ahead of the real sections that refer to it. Attribute ids
 * are written once as a numbered catalog, and later sections refer to them by index. On the read
 * side, helpers record referenced ids in caller-supplied dictionaries and hold occurrence
 * attributes and override colors in buffers keyed by fingerprint, which
 * FlushOccurrenceAttributeBuffer later applies to the occurrences it can find.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using Selmevex.Core.Component.Cad.Implementation.Documents.Script;
using Selmevex.Core.Component.Cad.Interfaces.Documents;
using Selmevex.Core.Framework.Implementation.DynamicObjectModel;
using Selmevex.Core.Framework.Implementation.Utility;
using Selmevex.Core.Framework.Interfaces.DynamicObjectModel;
using Selmevex.Core.Framework.Interfaces.Documents;
using Selmevex.Core.Framework.Interfaces.Utility;
using Selmevex.Core.Framework.Interfaces.Utility.Math;

namespace Selmevex.Core.Component.Cad.Implementation.Documents
{
    public partial class CadDocument : MarshalByRefObject, ICadDocument
    {
        #region xml version 4.5 read

        /// <summary>
        /// Reads one instance element. The two referenced-entity attributes are read while the
        /// reader is still on the start tag, before inst.ReadXml consumes the element. Both ids are
        /// then stored in the caller's dictionaries under the instance's own Id.
        /// </summary>
        private void ReadInstance(XmlReader xmlReader, IDictionary<int, ICadDagBase> cadDocIdHash, IDictionary<int, int> instanceRefEntIdHash, IDictionary<int, int> instanceOriginalRefEntIdHash, IFingerprintCatalog fingerprintCatalog, AttributeIdAndType[] attributeIds)
        {
            var inst = (ICadInstance) new CadDocInstance(this);

            xmlReader.MoveToAttribute("referencedEntityId");
            var refEntId = xmlReader.ReadContentAsInt();
            xmlReader.MoveToAttribute("originalReferencedEntityId");
            var originalRefEntId = xmlReader.ReadContentAsInt();

            inst.ReadXml(xmlReader, version, fingerprintCatalog, attributeIds);

            // If the Id is already present, the first recorded value is kept, but AddInstance
            // still runs for the later instance.
            if (!instanceRefEntIdHash.ContainsKey(inst.Id))
            {
                instanceRefEntIdHash.Add(inst.Id, refEntId);
            }

            if (!instanceOriginalRefEntIdHash.ContainsKey(inst.Id))
            {
                instanceOriginalRefEntIdHash.Add(inst.Id, originalRefEntId);
            }

            if (!cadDocIdHash.ContainsKey(inst.Id))
                cadDocIdHash.Add(inst.Id, inst);

            AddInstance(inst);
        }

        /// <summary>
        /// Reads one assembly element. The caller passes isRootAssembly as true for the first
        /// assembly, and it becomes RootAssembly; the flag is then cleared through the ref so later
        /// calls in the same read leave the root unchanged.
        /// </summary>
        private void ReadAssembly(XmlReader xmlReader, ref bool isRootAssembly, IDictionary<int, int[]> componentRefIdHash, IDictionary<int, ICadDagBase> cadDocIdHash, IFingerprintCatalog fingerprintCatalog, AttributeIdAndType[] attributeIds)
        {
            var asm = new CadDocAssembly(this);

            if (isRootAssembly)
            {
                RootAssembly = asm;
            }

            xmlReader.MoveToAttribute("componentRefIds");
            // ReadContentAs with an int[] target parses a whitespace-separated list, so "3 7 12"
            // becomes {3, 7, 12}. This happens before ReadXml moves the reader off the start tag.
            int[] componentRefIds = (int[]) xmlReader.ReadContentAs(typeof (int[]), null);

            asm.ReadXml(xmlReader, version, fingerprintCatalog, attributeIds);

            // On a duplicate Id, the first component list is kept, and the first assembly stays in
            // cadDocIdHash.
            if (!componentRefIdHash.ContainsKey(asm.Id))
            {
                componentRefIdHash.Add(asm.Id, componentRefIds);
            }

            if (!cadDocIdHash.ContainsKey(asm.Id))
                cadDocIdHash.Add(asm.Id, asm);

            AddAssembly(asm);

            if (isRootAssembly)
                isRootAssembly = false;
        }

        /// <summary>
        /// Writes a document to the specified XML writer.
        /// </summary>
        /// <param name="xmlWriter">Target of the write.</param>
        public void WriteXml(XmlWriter xmlWriter)
        {
            // Check for an embedded progress reporter object.
            var progressWriter = xmlWriter as XmlTextWriterWithProgress;
            // When the writer carries no tracker, a local ProgressTracker receives the status
            // calls and nothing observes them.
            var progressTracker = progressWriter == null ? new ProgressTracker() : progressWriter.ProgressTracker;

            // There is one item per assembly, instance and part, plus one for the
            // occurrence-attribute step completed further down. For example, 2 assemblies, 5
            // instances and 10 parts give 18.
            progressTracker.Init(allAssemblies.Count + allInstances.Count + allParts.Count + 1);

            var writeOptimizedFingerprintCatalog = new WriteOptimizedFingerprintCatalog();

            // Namespace declarations are written as attributes, so the caller must already have
            // opened the root element.
            xmlWriter.WriteAttributeString("xmlns", "xsi", null, "http://www.w3.org/2001/XMLSchema-instance");
            xmlWriter.WriteAttributeString("xmlns", "xsd", null, "http://www.w3.org/2001/XMLSchema");

            xmlWriter.WriteElementString("Version", ApplicationInfo.AppVersionText);
            xmlWriter.WriteStartElement("Product");

            // The returned map gives each attribute id its catalog index, and every later section
            // writes attribute references through that index.
            Dictionary<DynamicAttributeId, Int32> attributeIdToSerializedNumberIdHash = WriteAttributeIdCatalog(xmlWriter);

            // First pass: the same fingerprint-using sections are written in the same order to a
            // throwaway stream, so every fingerprint is in the catalog before the catalog itself
            // is written below. Reports, text heights and resources use no catalog and are left
            // out of this pass.
            writeOptimizedFingerprintCatalog.IsFingerprintOnlyPass = true;
            using (var ms = new ThrowawayStream()) // Fingerprints only need to be populated
            {
                using (var w = new XmlTextWriter(ms, Encoding.Unicode))
                {
                    WriteWorkspace(w, writeOptimizedFingerprintCatalog, attributeIdToSerializedNumberIdHash);
                    WriteAssembliesInstancesAndParts(w, progressTracker, writeOptimizedFingerprintCatalog, attributeIdToSerializedNumberIdHash);
                    WriteOccurrenceAttributes(w, writeOptimizedFingerprintCatalog, attributeIdToSerializedNumberIdHash);
                    WriteOccurrenceOverrideColors(w, writeOptimizedFingerprintCatalog);
                    WriteDocuments(w, writeOptimizedFingerprintCatalog, attributeIdToSerializedNumberIdHash);
                }
            }
            writeOptimizedFingerprintCatalog.IsFingerprintOnlyPass = false;

            // DisableAdd is set before the catalog is emitted and stays set through the real
            // writes that follow.
            writeOptimizedFingerprintCatalog.DisableAdd = true;
            xmlWriter.WriteStartElement("FingerprintCatalog");
            writeOptimizedFingerprintCatalog.WriteXml(xmlWriter);
            xmlWriter.WriteEndElement(); // FingerprintCatalog

            // Workspace
            WriteWorkspace(xmlWriter, writeOptimizedFingerprintCatalog, attributeIdToSerializedNumberIdHash);

            // Unlike the first pass, this call reports status and completion for each entity.
            WriteAssembliesInstancesAndParts(xmlWriter, progressTracker, writeOptimizedFingerprintCatalog, attributeIdToSerializedNumberIdHash);

            // Attributes
            progressTracker.SetStatus("Writing occurrence attributes");
            WriteOccurrenceAttributes(xmlWriter, writeOptimizedFingerprintCatalog, attributeIdToSerializedNumberIdHash);
            WriteOccurrenceOverrideColors(xmlWriter, writeOptimizedFingerprintCatalog);
            // This FinishedItem accounts for the extra item added in Init, covering both
            // occurrence attributes and override colors.
            progressTracker.FinishedItem();

            progressTracker.SetStatus("Writing import/export reports");
            xmlWriter.WriteStartElement("ImportExportReports");
            {
                // Reports are written in the dictionary's value enumeration order.
                foreach (var report in importExportReportsIndexedByActionId.Values)
                {
                    report.WriteXml(xmlWriter);
                }
            }
            xmlWriter.WriteEndElement();

            xmlWriter.WriteStartElement("TextHeightInMeters");
            {
                WriteTextHeightInMeters(xmlWriter);
            }
            xmlWriter.WriteEndElement();

            xmlWriter.WriteStartElement("Resources");
            this.resourceManager.WriteXml(xmlWriter);
            xmlWriter.WriteEndElement();

            // Documents are the last section inside Product.
            WriteDocuments(xmlWriter, writeOptimizedFingerprintCatalog, attributeIdToSerializedNumberIdHash);

            xmlWriter.WriteEndElement(); // Product
            progressTracker.SetStatus("Finishing");
        }

        #endregion

        #region helpers

        private void ReadWorkspace(XmlReader reader, IFingerprintCatalog fingerprintCatalog, AttributeIdAndType[] attributeIds)
        {
            Workspace.ReadXml(reader, version, fingerprintCatalog, attributeIds);
        }

        private void WriteWorkspace(XmlWriter writer, WriteOptimizedFingerprintCatalog fingerprintCatalog, Dictionary<DynamicAttributeId, Int32> attributeIdToOriginalValueMap)
        {
            Workspace.WriteXml(writer, fingerprintCatalog, attributeIdToOriginalValueMap);
        }

        /// <summary>
        /// Delegates to the static factory, which creates the sub-documents on this document from
        /// the current reader position.
        /// </summary>
        private void ReadDocuments(XmlReader xmlReader, AttributeIdAndType[] attributeIds)
        {
            CadDocDocument.CreateDocumentsFromXml(this, xmlReader, attributeIds);
        }

        /// <summary>
        /// The Documents element is written even when there are no documents, so readers always
        /// find it.
        /// </summary>
        private void WriteDocuments(XmlWriter xmlWriter, WriteOptimizedFingerprintCatalog fingerprintCatalog, Dictionary<DynamicAttributeId, Int32> attributeIdToOriginalValueMap)
        {
            xmlWriter.WriteStartElement("Documents");

            foreach (ICadDocDocument document in this.Documents)
            {
                document.WriteXml(xmlWriter, fingerprintCatalog, attributeIdToOriginalValueMap);
            }

            xmlWriter.WriteEndElement();
        }

        /// <summary>
        /// Both branches write assemblies, then instances, then parts. This gives the fingerprint
        /// catalog the same traversal on the discarded pass and on the real pass; only the progress
        /// calls differ.
        /// </summary>
        private void WriteAssembliesInstancesAndParts(XmlWriter xmlWriter, ProgressTracker progressTracker, WriteOptimizedFingerprintCatalog fingerprintCatalog, Dictionary<DynamicAttributeId, int> attributeIdToOriginalValueMap)
        {
            if (fingerprintCatalog.IsFingerprintOnlyPass)
            {
                // Because we know we'll be writing the whole file we can skip the progress reporting on the fingerprint only pass
                // The progress reporting is expensive and redundant

                foreach (ICadAssembly asm in Assemblies)
                {
                    asm.WriteXml(xmlWriter, fingerprintCatalog, attributeIdToOriginalValueMap);
                }

                foreach (ICadInstance inst in Instances)
                {
                    inst.WriteXml(xmlWriter, fingerprintCatalog, attributeIdToOriginalValueMap);
                }

                foreach (ICadPart part in Parts)
                {
                    part.WriteXml(xmlWriter, fingerprintCatalog, attributeIdToOriginalValueMap);
                }
            }
            else
            {
                foreach (ICadAssembly asm in Assemblies)
                {
                    progressTracker.SetStatus("Writing assembly '" + asm.PublishedName + "'");
                    asm.WriteXml(xmlWriter, fingerprintCatalog, attributeIdToOriginalValueMap);
                    progressTracker.FinishedItem();
                }

                foreach (ICadInstance inst in Instances)
                {
                    progressTracker.SetStatus("Writing instance '" + inst.PublishedName + "'");
                    inst.WriteXml(xmlWriter, fingerprintCatalog, attributeIdToOriginalValueMap);
                    progressTracker.FinishedItem();
                }

                foreach (ICadPart part in Parts)
                {
                    progressTracker.SetStatus("Writing part '" + part.PublishedName + "'");
                    part.WriteXml(xmlWriter, fingerprintCatalog, attributeIdToOriginalValueMap);
                    progressTracker.FinishedItem();
                }
            }
        }

        /// <summary>
        /// Writes each action-id to text-height pair as an Import element. WriteValue formats both
        /// numbers independently of culture; for example, key 4 and value 0.0025 give Import
        /// actionId="4" textHeight="0.0025".
        /// </summary>
        private void WriteTextHeightInMeters(XmlWriter xmlWriter)
        {
            xmlWriter.WriteStartElement("Imports");
            {
                foreach (KeyValuePair<Int32, Single> textedImport in textHeightInMetersDictionary)
                {
                    xmlWriter.WriteStartElement("Import");
                    {
                        xmlWriter.WriteStartAttribute("actionId");
                        {
                            xmlWriter.WriteValue(textedImport.Key);
                        }
                        xmlWriter.WriteEndAttribute();

                        xmlWriter.WriteStartAttribute("textHeight");
                        {
                            xmlWriter.WriteValue(textedImport.Value);
                        }
                        xmlWriter.WriteEndAttribute();
                    }
                    xmlWriter.WriteEndElement();
                }
            }

            xmlWriter.WriteEndElement();
        }

        /// <summary>
        /// Expects the reader on the element that wraps Imports and walks the Import siblings. An
        /// Import missing either attribute is skipped, and Dictionary.Add throws if an action id
        /// repeats or already exists in textHeightInMetersDictionary.
        /// </summary>
        private void ReadTextHeightInMeters(XmlReader xmlReader)
        {
            if (xmlReader.ReadToDescendant("Imports"))
            {
                xmlReader.MoveToElement();

                xmlReader.MoveToElement();

                if (xmlReader.ReadToDescendant("Import"))
                {
                    do
                    {
                        if (xmlReader.MoveToAttribute("actionId"))
                        {
                            var key = xmlReader.ReadContentAsInt();

                            if (xmlReader.MoveToAttribute("textHeight"))
                            {
                                var value = xmlReader.ReadContentAsFloat();

                                textHeightInMetersDictionary.Add(key, value);
                            }
                        }
                    } while (xmlReader.ReadToNextSibling("Import"));
                }
            }
        }

        /// <summary>
        /// Returns the catalog as an array whose position is the serialized index. This matches the
        /// sequential numbering in WriteAttributeIdCatalog, so the nth Att element is looked up at
        /// position n. An empty element, or one without Att children, yields an empty array.
        /// </summary>
        private AttributeIdAndType[] ReadAttributeIdCatalog(XmlReader reader)
        {
            if (reader.IsEmptyElement)
            {
                return new AttributeIdAndType[0];
            }

            if (!reader.ReadToDescendant("Att")) // Move read to the Att element
            {
                return new AttributeIdAndType[0];
            }
            // 2000 is only the initial capacity; the list grows as needed.
            var attributeIds = new List<AttributeIdAndType>(2000);
            do
            {
                var dynAttId = new DynamicAttributeId(reader.GetAttribute("Id"));
                var type = AttributeXmlHelpers.GetTypeFromOptimizedString(reader.GetAttribute("Type"));

                attributeIds.Add(new AttributeIdAndType(dynAttId, type));
            } 
            while (reader.ReadToNextSibling("Att"));
            
            return attributeIds.ToArray();
        }

        /// <summary>
        /// Writes every attribute of every standard dynamic object type, once each after Distinct,
        /// and numbers them from 0 in enumeration order.
        /// </summary>
        private Dictionary<DynamicAttributeId, Int32> WriteAttributeIdCatalog( XmlWriter xmlWriter )
        {
            xmlWriter.WriteStartElement( "AttributeIdCatalog" );

            Dictionary<DynamicAttributeId, Int32> attributeIdToOriginalValueMap = new Dictionary<DynamicAttributeId, Int32>();

            IEnumerable<IDynamicAttributeType> leafCatalogTypes =
                from type in StandardDynamicObjectTypes.AllTypes
                from attr in type.Attributes
                select attr;

            Int32 index = 0;
            foreach ( var att in leafCatalogTypes.Distinct() )
            {
                var attId = att.Id;

                xmlWriter.WriteStartElement( "Att" );
                {
                    xmlWriter.WriteAttributeString("Id", attId.ToCompressedString() );
                    xmlWriter.WriteAttributeString("Type", AttributeXmlHelpers.GetOptimizedTypeString(att.DataType));
                }
                xmlWriter.WriteEndElement();

                // The first written attribute maps to 0 and the third to 2; readers rely on this
                // matching the element order.
                attributeIdToOriginalValueMap[attId] = index++;
            }

            xmlWriter.WriteEndElement(); //Element AttributeIdCatalog
            return attributeIdToOriginalValueMap;
        }



        /// <summary>
        /// Reads one occurrence element and buffers its Attributes and OriginalValues children,
        /// keyed by the fingerprint resolved from the Fingerprint attribute. An element without
        /// that attribute is ignored. Lists with no values are not stored, and a later entry for
        /// the same fingerprint replaces an earlier one.
        /// </summary>
        private void ReadOccurrenceAttributeIntoBuffer(XmlReader reader, String endElementName, IFingerprintCatalog fingerprintCatalog, AttributeIdAndType[] attributeIds)
        {
            if (temporaryOccurrenceAttributeBuffer == null)
                temporaryOccurrenceAttributeBuffer = new Dictionary<ICoreFingerprint, IEnumerable<OfflineAttributeValue>>();

            var fpKey = reader.GetAttribute("Fingerprint");

            if (fpKey == null)
                return;

            // GetAttribute does not move the reader, but a caller positioned on an attribute node
            // is moved back so that Name and NodeType describe the element.
            if (reader.NodeType == XmlNodeType.Attribute)
            {
                reader.MoveToElement();
            }
            do
            {
                var name = reader.Name;
                
                // Stops at the occurrence's own end tag, or immediately if the occurrence element
                // is self-closing, in which case nothing is buffered.
                if ((name == endElementName) &&
                    (reader.NodeType == XmlNodeType.EndElement || reader.IsEmptyElement))
                {
                    break;
                }

                // In a do-while loop, continue jumps to the reader.Read() condition, so text,
                // whitespace and end tags of children are passed over.
                if (reader.NodeType != XmlNodeType.Element)
                    continue;

                var cfp = fingerprintCatalog.GetFingerprint(fpKey);

                switch (name)
                {
                    case "Attributes":
                        {
                            IList<OfflineAttributeValue> avlist = CadDocEntity.ReadAttributeValuesIntoBuffer(reader, attributeIds);
                            if (avlist.Count > 0)
                            {
                                temporaryOccurrenceAttributeBuffer[cfp] = avlist;
                            }
                        }
                        break;
                    case "OriginalValues":
                        {
                            IList<OfflineAttributeValue> orivalues = CadDocEntity.ReadAttributeValuesIntoBuffer(reader, attributeIds);
                            if (orivalues.Count > 0)
                            {
                                occurrenceOriginalAttributeBuffer[cfp] = orivalues;
                            }
                        }
                        break;
                }
            }
            while (reader.Read());
        }

        /// <summary>
        /// Applies buffered occurrence attributes and override colors to occurrences found by
        /// fingerprint. Fingerprints that match nothing are dropped, and each buffer is set to null
        /// afterwards, so a second call does nothing. occurrenceOriginalAttributeBuffer is not
        /// consumed here.
        /// </summary>
        public void FlushOccurrenceAttributeBuffer()
        {
            if (temporaryOccurrenceAttributeBuffer != null)
            {
                foreach (var kvp in temporaryOccurrenceAttributeBuffer)
                {
                    // A direct cast is used, so an entity found by fingerprint that is not an
                    // ICadOccurrence throws InvalidCastException.
                    var occ = (ICadOccurrence) FindHideableEntityByFingerprint(kvp.Key);

                    if (occ != null)
                    {
                        occ.ProcessOfflineAttributeValues( kvp.Value );
                    }
                }

                temporaryOccurrenceAttributeBuffer = null;
            }

            if (temporaryOverrideColorMap != null)
            {
                foreach (var kvp in temporaryOverrideColorMap)
                {
                    Color4f col = kvp.Key;

                    foreach (var ro in kvp.Value)
                    {
                        // The as-cast skips occurrences that are not part occurrences.
                        var occ = FindOccurrenceByFingerprint(ro) as ICadPartOccurrence;

                        if (occ != null)
                        {
                            occ.OverrideColor = col;
                        }
                    }
                }

                temporaryOverrideColorMap = null;
            }
        }

        /// <summary>
        /// Does nothing when neither occurrence type defines attributes. Root and view occurrences
        /// are excluded. On the fingerprint-only pass it just registers fingerprints; otherwise it
        /// writes one element per occurrence, named by its entity type, carrying the catalog key
        /// and then the current and original values written through the index map.
        /// </summary>
        private void WriteOccurrenceAttributes(XmlWriter writer, IFingerprintCatalog fingerprintCatalog, Dictionary<DynamicAttributeId, int> idToIndexMap)
        {
            if (StandardDynamicObjectTypes.ComponentOccurrenceType.AttributeCount <= 0
                && StandardDynamicObjectTypes.OccurrenceType.AttributeCount <= 0)
                return;
            
            var occurrencesThatArentAViewOccurrences = this.AllOccurrencesExceptRoot.Where( o => !(o is ICadViewOccurrence ) );

            if (fingerprintCatalog.IsFingerprintOnlyPass)
            {
                foreach (ICadOccurrence occ in occurrencesThatArentAViewOccurrences)
                {
                    fingerprintCatalog.AddToOrUpdateCatalog(occ.CgxFingerprint);
                }
            }
            else
            {
                foreach (ICadOccurrence occ in occurrencesThatArentAViewOccurrences)
                {
                    writer.WriteStartElement(occ.TypeOfEntity.ToString());
                    {
                        writer.WriteAttributeString("Fingerprint", fingerprintCatalog.AddToOrUpdateCatalog(occ.CgxFingerprint));

                        //Write Attributes                        
                        occ.WriteOfflineAttributeValues(writer, idToIndexMap);
                        occ.WriteOriginalAttributeValues(writer, idToIndexMap);
                    }
                    writer.WriteEndElement();
                }
            }
        }

        /// <summary>
        /// Replaces any previous pending color map. Each C element holds a color as an unsigned
        /// integer in val, plus text made of catalog keys written back to back.
        /// </summary>
        private void ReadOccurrenceOverrideColors(XmlReader reader, ReadOptimizedFingerprintCatalog fingerprintCatalog)
        {
            temporaryOverrideColorMap = new ListMap<Color4f, ICoreFingerprint>(10);

            reader.ReadToDescendant("C");

            do
            {
                Color4f col = new Color4f(UInt32.Parse(reader.GetAttribute("val"), CultureInfo.InvariantCulture));

                // Splitting "#a#b" on '#' gives "", "a" and "b". The loop therefore starts at 1
                // and puts the '#' back, looking up "#a" and "#b".
                var fps = reader.ReadElementContentAsString().Split('#');

                for (Int32 i = 1; i < fps.Length; i++)
                {
                    var f = fps[i];

                    var fp = fingerprintCatalog.GetFingerprint("#" + f);

                    temporaryOverrideColorMap.Add(col, fp);
                }
            } while ((reader.NodeType == XmlNodeType.Element && reader.Name == "C")
                     || (reader.NodeType != XmlNodeType.EndElement && reader.ReadToNextSibling("C")));
        }

        /// <summary>
        /// Returns a snapshot of part occurrences that have an override color, keyed by breadcrumb
        /// path. ToDictionary throws if two occurrences share a path.
        /// </summary>
        public Dictionary<CadDocBreadCrumbPath, Color4f> GetOccurrenceOverrideColorMap()
        {
            return Occurrences
                .OfType<ICadPartOccurrence>()
                .Where( o => o.OverrideColor != null )
                .ToDictionary( o => o.BreadCrumbPath, 
                               o => o.OverrideColor );
        }

        /// <summary>
        /// Rebinds each path to this document's root assembly Id before the lookup. Paths that
        /// resolve to nothing or to a non-part occurrence are skipped, and so are null colors.
        /// </summary>
        public void ApplyOccurrenceOverrideColorMap(Dictionary<CadDocBreadCrumbPath, Color4f> breadCrumbToOverrideColorMap)
        {
            foreach ( var kvpObj in breadCrumbToOverrideColorMap )
            {
                var bc = new CadDocBreadCrumbPath(kvpObj.Key.Path, rootDagAssembly.Id);
                var newColor = kvpObj.Value;

                var cpo = OccurrenceByBreadcrumb(bc.Path) as ICadPartOccurrence;

                if (cpo != null && newColor != null)
                {
                    cpo.OverrideColor = newColor;
                }
            }
        }

        /// <summary>
        /// Inverts occurrence-to-color into color-to-occurrences, so each color is written once
        /// followed by all its fingerprints. No element is written when no part occurrence has an
        /// override. ReadOccurrenceOverrideColors splits this text on '#' and prepends '#' to each
        /// piece, so the layout depends on each catalog key beginning with that character.
        /// </summary>
        private void WriteOccurrenceOverrideColors(XmlWriter writer, IFingerprintCatalog fingerprintCatalog)
        {
            var invertedOverrideMap = new ListMap<Color4f, ICadPartOccurrence>(10);

            foreach (var x in allComponentOccurrences.OfType<ICadPartOccurrence>())
            {
                var col = x.OverrideColor;

                if (col != null)
                {
                    invertedOverrideMap.Add(col, x);
                }
            }

            if (invertedOverrideMap.KeyCount > 0)
            {
                writer.WriteStartElement("OccurrenceOverrideColors");

                foreach (var kvp in invertedOverrideMap)
                {
                    Color4f col = kvp.Key;

                    writer.WriteStartElement("C");

                    // Invariant formatting matches the invariant UInt32.Parse used when reading
                    // val.
                    writer.WriteAttributeString("val", col.ToUint32().ToString(CultureInfo.InvariantCulture));

                    foreach (var r in kvp.Value)
                    {
                        // On the fingerprint-only pass this call registers the fingerprint; on the
                        // real pass the key text it returns is written.
                        writer.WriteString(fingerprintCatalog.AddToOrUpdateCatalog(r.Fingerprint));
                    }

                    writer.WriteEndElement();
                }

                writer.WriteEndElement();
            }
        }

        #endregion
    }
}
