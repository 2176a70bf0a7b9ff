using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace Selmevex.Core.Framework.Utility
{
    /// <summary>
    /// Text that may contain hyperlinks, such as a process step name or a work instruction: a
    /// run of plain text pieces and <see cref="Hyperlink"/> pieces. Its plain text is the pieces'
    /// texts joined. Two linking texts are equal when they have the same pieces. In XML (a table
    /// cell of a recipe) each piece is a child: &lt;T&gt;text&lt;/T&gt; or &lt;H Link="" Target=""&gt;text&lt;/H&gt;.
    /// </summary>
    [Serializable]
    public class LinkingText : IEquatable<LinkingText>, IXmlSerializable
    {
        private readonly List<object> pieces = new List<object>();

        public LinkingText()
        {
        }

        public LinkingText(string text)
        {
            Add(text);
        }

        /// <summary>
        /// Appends a piece: a hyperlink is kept as a link, the pieces of another linking text are
        /// appended one by one, and anything else is appended as its text. Null adds nothing.
        /// </summary>
        public void Add(object piece)
        {
            switch (piece)
            {
                case null:
                    return;
                case Hyperlink hyperlink:
                    pieces.Add(hyperlink);
                    return;
                case LinkingText linkingText:
                    pieces.AddRange(linkingText.pieces);
                    return;
                default:
                    string text = piece.ToString();
                    if (text.Length > 0)
                    {
                        pieces.Add(text);
                    }
                    return;
            }
        }

        /// <summary>
        /// A value from a table cell or an attribute as linking text: null and DBNull give null,
        /// a linking text is returned as it is, and anything else becomes plain text.
        /// </summary>
        /// <summary>The text as a linking text (see From).</summary>
        public static explicit operator LinkingText(string text)
        {
            return From(text);
        }

        public static LinkingText From(object value)
        {
            if (value == null || value is DBNull)
            {
                return null;
            }

            return value as LinkingText ?? new LinkingText(value.ToString());
        }

        public XmlSchema GetSchema()
        {
            return null;
        }

        public void ReadXml(XmlReader reader)
        {
            pieces.Clear();
            bool isEmpty = reader.IsEmptyElement;
            reader.ReadStartElement();
            if (isEmpty)
            {
                return;
            }

            reader.MoveToContent();
            while (reader.NodeType == XmlNodeType.Element)
            {
                if (reader.Name == "H")
                {
                    string link = reader.GetAttribute("Link");
                    string target = reader.GetAttribute("Target");
                    pieces.Add(new Hyperlink(link, reader.ReadElementContentAsString(), target));
                }
                else
                {
                    Add(reader.ReadElementContentAsString());
                }
                reader.MoveToContent();
            }
            reader.ReadEndElement();
        }

        public void WriteXml(XmlWriter writer)
        {
            foreach (object piece in pieces)
            {
                if (piece is Hyperlink hyperlink)
                {
                    writer.WriteStartElement("H");
                    writer.WriteAttributeString("Link", hyperlink.Link);
                    writer.WriteAttributeString("Target", hyperlink.Target);
                    writer.WriteString(hyperlink.Text);
                    writer.WriteEndElement();
                }
                else
                {
                    writer.WriteElementString("T", (string)piece);
                }
            }
        }

        public override string ToString()
        {
            var builder = new StringBuilder();
            foreach (object piece in pieces)
            {
                builder.Append(piece);
            }
            return builder.ToString();
        }

        public virtual bool Equals(LinkingText other)
        {
            if (ReferenceEquals(other, null) || other.GetType() != GetType())
            {
                return false;
            }

            return pieces.SequenceEqual(other.pieces);
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as LinkingText);
        }

        public override int GetHashCode()
        {
            return StringComparer.Ordinal.GetHashCode(ToString());
        }
    }
}
