/*
 * Moves an IXmlSerializable document between a data connector's stream and XML. The root element
 * is handled here and the content is left to the document's ReadXml and WriteXml. Read checks the
 * root name before handing over the reader, and Write puts that same root around WriteXml's
 * output, so both sides use the one name from GetRootName. Both open the connector's stream first,
 * turn the expected failures into false plus a message, and close the stream in a finally block.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using Selmevex.Core.Framework.Connectors;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Utility;

namespace Selmevex.Core.Component.Cad.Implementation.Formats
{
    /// <summary>
    /// Reads and writes the product's own XML documents (.cgx, .cax, .cpx) through a data
    /// connector. The documents' own ReadXml and WriteXml do the work; the root element is the
    /// name in the document type's XmlRoot attribute.
    /// </summary>
    internal static class XmlDocumentFile
    {
        /// <summary>
        /// Reads the connector's data into the document. False and a message when the data cannot
        /// be opened or is not a valid document.
        /// </summary>
        public static bool Read(IDataConnector connector, IXmlSerializable document, Func<XmlReader, XmlReader> readerWrapper, out string errorMessage)
        {
            errorMessage = string.Empty;
            // A null connector short-circuits before ReadStream; connector?.FilePath is then null,
            // which string.Format prints as empty text.
            if (connector == null || !connector.ReadStream())
            {
                errorMessage = string.Format(CultureInfo.CurrentCulture, "The file '{0}' could not be opened.", connector?.FilePath);
                return false;
            }

            try
            {
                // CloseInput false keeps the connector's stream open when the reader is disposed;
                // the finally block closes it through the connector instead.
                var settings = new XmlReaderSettings { CloseInput = false };
                using (XmlReader reader = XmlReader.Create(connector.DataStream, settings))
                {
                    // When a wrapper is given, the document reads through it instead of the plain
                    // reader, as in the recipe format's minimal read; only the plain reader is
                    // disposed here.
                    XmlReader documentReader = readerWrapper != null ? readerWrapper(reader) : reader;
                    string expectedRoot = GetRootName(document);
                    // MoveToContent skips the XML declaration, comments and whitespace, leaving
                    // the reader on the root element for the check below.
                    documentReader.MoveToContent();
                    if (documentReader.NodeType != XmlNodeType.Element || documentReader.Name != expectedRoot)
                    {
                        errorMessage = string.Format(CultureInfo.CurrentCulture, "'{0}' is not a {1} file: its root element is '{2}'.",
                            connector.FilePath, expectedRoot, documentReader.Name);
                        return false;
                    }
                    // ReadXml starts on the root element, which matches Write putting out the root
                    // itself before calling WriteXml.
                    document.ReadXml(documentReader);
                }
                return true;
            }
            catch (Exception e) when (e is XmlException || e is InvalidOperationException || e is FormatException
                                      || e is ArgumentException || e is InvalidCastException || e is OverflowException || e is IOException)
            {
                // Only the listed exception types become false; any other type propagates to the
                // caller, and finally still closes the stream.
                errorMessage = string.Format(CultureInfo.CurrentCulture, "Reading '{0}' failed: {1}", connector.FilePath, e.Message);
                return false;
            }
            finally
            {
                // Also runs on the early returns, including the root-name mismatch.
                connector.CloseStream();
            }
        }

        /// <summary>
        /// Writes the document to the connector, replacing what was there, with progress
        /// reported to the tracker.
        /// </summary>
        public static bool Write(IDataConnector connector, IXmlSerializable document, ProgressTracker progressTracker, out string errorMessage)
        {
            errorMessage = string.Empty;
            if (connector == null || !connector.OpenWriteStream())
            {
                errorMessage = string.Format(CultureInfo.CurrentCulture, "The file '{0}' could not be created.", connector?.FilePath);
                return false;
            }

            try
            {
                // UTF-8 without a byte order mark; a missing tracker is replaced, so the writer
                // always gets one.
                using (var writer = new XmlTextWriterWithProgress(connector.DataStream, new UTF8Encoding(false), progressTracker ?? new ProgressTracker()))
                {
                    writer.Formatting = Formatting.Indented;
                    writer.WriteStartDocument();
                    // The root element is written here, so WriteXml writes only what goes inside
                    // it.
                    writer.WriteStartElement(GetRootName(document));
                    document.WriteXml(writer);
                    writer.WriteEndElement();
                    writer.WriteEndDocument();
                    writer.Flush();
                }
                return true;
            }
            catch (Exception e) when (e is XmlException || e is InvalidOperationException || e is ArgumentException || e is IOException)
            {
                errorMessage = string.Format(CultureInfo.CurrentCulture, "Writing '{0}' failed: {1}", connector.FilePath, e.Message);
                return false;
            }
            finally
            {
                connector.CloseStream();
            }
        }

        private static string GetRootName(IXmlSerializable document)
        {
            // Inherited XmlRoot attributes count, so a subclass without its own attribute takes
            // its base's name. With none at all the type name is used, for example "CadDocument"
            // for a CadDocument class that has no attribute.
            var root = (XmlRootAttribute)Attribute.GetCustomAttribute(document.GetType(), typeof(XmlRootAttribute), true);
            return root?.ElementName ?? document.GetType().Name;
        }
    }
}
