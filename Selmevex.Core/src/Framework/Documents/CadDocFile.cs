/*
 * Stores an entity id, an action id and a file path that do not change after construction.
 * WriteXml emits them as a File element, and the static CreateFilesFromXml reads every File
 * element back and adds each one to the cad document.
 */
using System;
using System.Globalization;
using System.Xml;

namespace Selmevex.Core.Framework.Documents
{
    [Serializable]
    public class CadDocFile : ICadDocFile
    {
        public int EntityId { get; }

        public int ActionId { get; }

        public string FilePath { get; }

        public CadDocFile(int entityId, int actionId, string filePath)
        {
            EntityId = entityId;
            ActionId = actionId;
            FilePath = filePath;
        }

        public void WriteXml(XmlWriter writer, Utility.IFingerprintCatalog fingerprintCatalog)
        {
            // Files write nothing during a fingerprint-only pass.
            if (fingerprintCatalog.IsFingerprintOnlyPass)
            {
                return;
            }
            writer.WriteStartElement("File");
            writer.WriteAttributeString("id", EntityId.ToString(CultureInfo.InvariantCulture));
            writer.WriteAttributeString("actionId", ActionId.ToString(CultureInfo.InvariantCulture));
            // A null path is left out and reads back as null; an empty path is written and reads
            // back as an empty string.
            if (FilePath != null) writer.WriteAttributeString("path", FilePath);
            writer.WriteEndElement();
        }

        public static void CreateFilesFromXml(ICadDocument cadDocument, XmlReader reader)
        {
            // An empty container or one with no File child adds nothing.
            if (reader.IsEmptyElement) return;
            if (!reader.ReadToDescendant("File")) return;
            do
            {
                // A missing id or actionId throws, and a value that is not a number throws
                // FormatException.
                var id = int.Parse(reader.GetAttribute("id") ?? throw new Exception("File entity id is null"), CultureInfo.InvariantCulture);
                var actionId = int.Parse(reader.GetAttribute("actionId") ?? throw new Exception("File actionId is null"),
                    CultureInfo.InvariantCulture);
                var path = reader.GetAttribute("path");

                CadDocFile file = new CadDocFile(id, actionId, path);

                // Files are added in document order, one for each File element.
                cadDocument.AddFile(file);
            } while (reader.ReadToNextSibling("File"));
        }
    }
}
