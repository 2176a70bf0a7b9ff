/*
 * Persists the project file header and, on reading, collects the entity id lists of the file's
 * import sets. Until PostSerialize runs with the loaded CAD and script documents, those lists are
 * only held in entityLists. PostSerialize copies each import command argument's ActionId onto the
 * entities of the matching list, pairing them by position, and then discards the lists. WriteXml
 * emits only namespace declarations and the version, so import sets are read but never written
 * back.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using Selmevex.Core.Component.Cad.Interfaces.CommandSets;
using Selmevex.Core.Component.Cad.Interfaces.Documents;
using Selmevex.Core.Component.Cad.Interfaces.Documents.Project;
using Selmevex.Core.Component.Cad.Interfaces.Documents.Script;
using Selmevex.Core.Framework.Implementation.Documents;
using Selmevex.Core.Framework.Implementation.Utility;

namespace Selmevex.Core.Component.Cad.Implementation.Documents.Project
{
    [XmlRootAttribute("CpxFileFormat")]
    public class CadProjectDocument : CoreDocument, ICadProjectDocument, IXmlSerializable
    {
        /// <summary>
        /// Holds one list of entity ids per ImportSet element, in file order, between ReadXml and
        /// PostSerialize.
        /// </summary>
        private readonly List<List<int>> entityLists = new List<List<int>>();
        private string version = ApplicationInfo.AppVersionText;

        public XmlSchema GetSchema()
        {
            throw new System.NotSupportedException();
        }

        /// <summary>
        /// A file without a Version element is rejected. Anything that fails in the import section
        /// after it is caught, which leaves entityLists holding only the sets read up to that
        /// point.
        /// </summary>
        public void ReadXml(XmlReader inXmlReader)
        {
            // Read through the beginning BasicInfo values we don't really need
            if (!inXmlReader.ReadToFollowing("Version"))
              {
            throw new System.Exception("Error parsing CPX file: Version not found.");
              }
            version = inXmlReader.ReadElementContentAsString();

              // Clearing first keeps a second read from appending to lists left over from an
              // earlier read.
              entityLists.Clear();
              try
              {
            if (inXmlReader.IsStartElement())
              {
                // Parse the import entities
                inXmlReader.ReadStartElement("ImportEntries");
                inXmlReader.MoveToContent();
                while (inXmlReader.Name == "ImportSet")
                {
                  inXmlReader.ReadStartElement("ImportSet");
                  // The element text is a whitespace-separated list, so "3 7 12" becomes the array
                  // [3, 7, 12].
                  var importEntityArray = (int[])inXmlReader.ReadContentAs(typeof(int[]), null);
                  var importEntityList = new List<int>();
                  importEntityList.AddRange(importEntityArray);
                  entityLists.Add(importEntityList);

                  inXmlReader.ReadEndElement();
                  inXmlReader.MoveToContent();
                }
                if (inXmlReader.Name == "ImportSet")
                  inXmlReader.ReadEndElement();
              }
              }
              catch (System.Exception)
              {
              }
        }

        public void WriteXml(XmlWriter inXmlWriter)
        {
            // Write the XML Namespaces - needed for schema validation
            inXmlWriter.WriteAttributeString("xmlns", "xsi", null, "http://www.w3.org/2001/XMLSchema-instance");
            inXmlWriter.WriteAttributeString("xmlns", "xsd", null, "http://www.w3.org/2001/XMLSchema");

            // The current application version is written here, not the version value read from the
            // file.
            inXmlWriter.WriteElementString("Version", ApplicationInfo.AppVersionText);
        }

        public void PostSerialize(ICadDocument cadDocument, ICadScriptDocument scriptDocument)
        {
              var ic = (IImportCmd)scriptDocument.FindFirstCommandWithName("ImportCmd");
              // If the number of import sets differs from the number of ImportCmd arguments, the
              // method returns without changing any entity and without clearing the lists.
              if (entityLists.Count == 0 || ic.CommandArgumentCount != entityLists.Count)
          return;
              int listIndex = 0;
              foreach (IImportExportCmdArgs cmdArgs in ic.CommandArgsList)
              {
            // The nth argument's ActionId goes to every entity in the nth list, so with lists
            // [[3,7],[12]] and two arguments, entities 3 and 7 get the first ActionId and entity
            // 12 gets the second.
            foreach (ICadEntity entity in entityLists[listIndex++].Select(entityId => cadDocument.GetProduct().EntityById(entityId)))
            {
              entity.ActionId = cmdArgs.ActionId;
            }
              }
              entityLists.Clear();

        }
    }
}
