using System;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace Selmevex.Core.Framework.Utility
{
    /// <summary>
    /// Small helpers for reading and writing the XML of documents and recipes.
    /// </summary>
    public static class XmlHelpers
    {
        /// <summary>
        /// Removes the characters that XML 1.0 does not allow, such as most control characters and
        /// unpaired surrogates, so that the text can be written to a document.
        /// </summary>
        public static string StripIllegalXmlChars(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return text;
            }

            StringBuilder builder = null;
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                int length = 1;
                bool legal;
                if (char.IsHighSurrogate(c) && i + 1 < text.Length && char.IsLowSurrogate(text[i + 1]))
                {
                    legal = true;
                    length = 2;
                }
                else
                {
                    legal = XmlConvert.IsXmlChar(c);
                }

                if (!legal && builder == null)
                {
                    builder = new StringBuilder(text.Length);
                    builder.Append(text, 0, i);
                }
                else if (legal && builder != null)
                {
                    builder.Append(text, i, length);
                }

                i += length - 1;
            }

            return builder?.ToString() ?? text;
        }

        /// <summary>
        /// Writes the bytes as base64 content of the current element; null writes nothing.
        /// </summary>
        public static void WriteBytesAsBase64(XmlWriter writer, byte[] bytes)
        {
            if (bytes != null && bytes.Length > 0)
            {
                writer.WriteBase64(bytes, 0, bytes.Length);
            }
        }

        /// <summary>
        /// Reads the base64 content of the element the reader is on and leaves the reader on that
        /// element's end tag (or on the element itself when it is empty), so the next sibling can
        /// be found from there. An element without content gives an empty array.
        /// </summary>
        public static byte[] ReadBytesFromBase64(XmlReader reader)
        {
            if (reader.IsEmptyElement)
            {
                return new byte[0];
            }

            reader.Read();
            if (reader.NodeType == XmlNodeType.EndElement)
            {
                return new byte[0];
            }

            using (var stream = new MemoryStream())
            {
                var buffer = new byte[64 * 1024];
                int count;
                while ((count = reader.ReadContentAsBase64(buffer, 0, buffer.Length)) > 0)
                {
                    stream.Write(buffer, 0, count);
                }
                return stream.ToArray();
            }
        }

        /// <summary>
        /// The object's XML as text, as the serializer writes it: a root element named by the type's
        /// XmlRoot attribute (or the type name) holding what the object writes. The text reads back
        /// with <see cref="ReadXmlTextIntoSerializableObject"/>.
        /// </summary>
        public static string GetXmlTextFromSerializableObject(IXmlSerializable serializable)
        {
            var root = (XmlRootAttribute)Attribute.GetCustomAttribute(serializable.GetType(), typeof(XmlRootAttribute), true);
            using (var textWriter = new StringWriter())
            {
                using (XmlWriter writer = XmlWriter.Create(textWriter, new XmlWriterSettings { Indent = true }))
                {
                    writer.WriteStartDocument();
                    writer.WriteStartElement(root?.ElementName ?? serializable.GetType().Name);
                    serializable.WriteXml(writer);
                    writer.WriteEndElement();
                    writer.WriteEndDocument();
                }
                return textWriter.ToString();
            }
        }

        /// <summary>
        /// Lets the object read itself from the XML text. The optional wrapper can replace the
        /// reader, e.g. with one that passes on only part of the document.
        /// </summary>
        public static void ReadXmlTextIntoSerializableObject(string xmlText, ref IXmlSerializable serializable, Func<XmlReader, XmlReader> readerWrapper)
        {
            using (var textReader = new StringReader(xmlText))
            using (XmlReader xmlReader = XmlReader.Create(textReader))
            {
                XmlReader reader = readerWrapper != null ? readerWrapper(xmlReader) : xmlReader;
                reader.MoveToContent();
                serializable.ReadXml(reader);
            }
        }
    }
}
