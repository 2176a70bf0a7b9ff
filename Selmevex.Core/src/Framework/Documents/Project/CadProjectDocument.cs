/*
 * Reads and writes the project file's XML root, which carries a version and, on reading, optional
 * lists of entity ids grouped per import. ReadXml fills entityLists, and PostSerialize must run
 * afterwards. It pairs the i-th list with the i-th argument set of the script's first ImportCmd,
 * stamps that argument's ActionId onto each listed entity, and then clears the lists. WriteXml
 * emits only namespaces and the running application's version, so import lists are not written
 * back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using Selmevex.Core.Framework.CommandSets;
using Selmevex.Core.Framework.Documents.Script;
using Selmevex.Core.Framework.Utility;

namespace Selmevex.Core.Framework.Documents.Project
{
	[XmlRoot("CpxFileFormat")]
	public class CadProjectDocument : CoreDocument, ICadProjectDocument
	{
		private readonly List<List<int>> entityLists = new List<List<int>>();
		private string version = ApplicationInfo.AppVersionText;

		#region ICadProjectDocument Members

		public XmlSchema GetSchema()
		{
			return null;
		}

		public void ReadXml(XmlReader inXmlReader)
		{
			if (!inXmlReader.ReadToFollowing("Version"))
			{
				throw new Exception("Error parsing CPX file: Version not found.");
			}

			version = inXmlReader.ReadElementContentAsString();

			entityLists.Clear();
			// Any exception in the import section is discarded, leaving the version and any lists
			// read before it.
			try
			{
				if (inXmlReader.IsStartElement())
				{
					inXmlReader.ReadStartElement("ImportEntries");
					inXmlReader.MoveToContent();
					while (inXmlReader.Name == "ImportSet")
					{
						inXmlReader.ReadStartElement("ImportSet");
						// Parses the element's whitespace-separated content into ints; for
						// example, 3 7 9 yields a list of 3, 7 and 9.
						var ids = (int[])inXmlReader.ReadContentAs(typeof(int[]), null);
						var list = new List<int>();
						list.AddRange(ids);
						entityLists.Add(list);
						inXmlReader.ReadEndElement();
						inXmlReader.MoveToContent();
					}

					if (inXmlReader.Name == "ImportSet")
					{
						inXmlReader.ReadEndElement();
					}
				}
			}
			catch (Exception)
			{
			}
		}

		public void WriteXml(XmlWriter inXmlWriter)
		{
			inXmlWriter.WriteAttributeString("xmlns", "xsi", null, "http://www.w3.org/2001/XMLSchema-instance");
			inXmlWriter.WriteAttributeString("xmlns", "xsd", null, "http://www.w3.org/2001/XMLSchema");
			inXmlWriter.WriteElementString("Version", ApplicationInfo.AppVersionText);
		}

		public void PostSerialize(ICadDocument cadDocument, ICadScriptDocument scriptDocument)
		{
			var importCmd = (IImportCmd)scriptDocument.FindFirstCommandWithName("ImportCmd");
			// Nothing is stamped unless there is one list per import argument set, and in that
			// case the lists are also kept.
			if (entityLists.Count == 0 || importCmd.CommandArgumentCount != entityLists.Count)
			{
				return; // Make this a silent fail for now
			}

			int i = 0;
			foreach (IImportExportCmdArgs args in importCmd.CommandArgsList)
			{
				foreach (var data in entityLists[i++].Select(entityId =>
					(ICadDagBase)cadDocument.GetProduct().EntityById(entityId)))
				{
					data.ActionId = args.ActionId;
				}
			}

			entityLists.Clear();
		}

		#endregion
	}
}
