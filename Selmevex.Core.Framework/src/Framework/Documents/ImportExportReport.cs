using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Xml;

namespace Selmevex.Core.Framework.Documents
{
    /// <summary>
    /// The report of one import or export action: a description, the settings used and a log of
    /// what happened. It is stored in the document under the action id.
    /// </summary>
    public class ImportExportReport
    {
        private readonly StringBuilder log = new StringBuilder();

        public int ActionId { get; set; }

        public string Description { get; set; } = string.Empty;

        /// <summary>
        /// Gets the settings the action ran with, by name.
        /// </summary>
        public Dictionary<string, string> Settings { get; } = new Dictionary<string, string>();

        /// <summary>
        /// Gets the log text; every line ends with a newline.
        /// </summary>
        public string Log
        {
            get { return log.ToString(); }
        }

        public void AddLogLine(string line)
        {
            log.Append(line).Append('\n');
        }

        public void ClearLog()
        {
            log.Clear();
        }

        /// <summary>
        /// Writes the report as one ImportExportReport element.
        /// </summary>
        public void WriteXml(XmlWriter writer)
        {
            writer.WriteStartElement("ImportExportReport");
            writer.WriteAttributeString("actionId", ActionId.ToString(CultureInfo.InvariantCulture));
            writer.WriteElementString("Description", Description ?? string.Empty);
            writer.WriteStartElement("Settings");
            foreach (var setting in Settings)
            {
                writer.WriteStartElement("Setting");
                writer.WriteAttributeString("name", setting.Key);
                writer.WriteAttributeString("value", setting.Value ?? string.Empty);
                writer.WriteEndElement();
            }
            writer.WriteEndElement();
            writer.WriteElementString("Log", Log);
            writer.WriteEndElement();
        }

        /// <summary>
        /// Reads a report written by <see cref="WriteXml"/>. The reader starts on the
        /// ImportExportReport element and is left on its end tag, or on the element itself when
        /// it is empty.
        /// </summary>
        public void ReadXml(XmlReader reader)
        {
            string actionId = reader.GetAttribute("actionId");
            if (actionId != null)
            {
                ActionId = int.Parse(actionId, CultureInfo.InvariantCulture);
            }
            Settings.Clear();
            log.Clear();
            if (reader.IsEmptyElement)
            {
                return;
            }

            int reportDepth = reader.Depth;
            reader.Read();
            while (!(reader.NodeType == XmlNodeType.EndElement && reader.Depth == reportDepth) && !reader.EOF)
            {
                if (reader.NodeType != XmlNodeType.Element)
                {
                    reader.Read();
                    continue;
                }

                switch (reader.Name)
                {
                    case "Description":
                        Description = reader.ReadElementContentAsString();
                        break;
                    case "Log":
                        log.Append(reader.ReadElementContentAsString());
                        break;
                    case "Setting":
                        Settings[reader.GetAttribute("name") ?? string.Empty] = reader.GetAttribute("value");
                        reader.Skip();
                        break;
                    case "Settings":
                        if (reader.IsEmptyElement)
                        {
                            reader.Skip();
                        }
                        else
                        {
                            reader.Read();
                        }
                        break;
                    default:
                        reader.Skip();
                        break;
                }
            }
        }
    }
}
