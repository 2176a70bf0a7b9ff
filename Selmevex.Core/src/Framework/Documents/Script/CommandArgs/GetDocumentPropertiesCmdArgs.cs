/*
 * Holds the arguments for a command that reads a document's properties: the source document file
 * name and an output file name. Both travel as attributes of a single "GetProperties" element in
 * the recipe XML. Two instances match when their output file names are equal.
 */
using System;
using System.Xml;
using Selmevex.Core.Framework.CommandSets;
using Selmevex.Core.Framework.Utility;

namespace Selmevex.Core.Framework.Documents.Script.CommandArgs
{
    public class GetDocumentPropertiesCmdArgs : CadCommandArgs, IGetDocumentPropertiesCmdArgs
    {
        public string OutputFilename { get; set; }

        public GetDocumentPropertiesCmdArgs(string commandName)
            : base(commandName)
        {
        }

        public override ICommandArgs Clone()
        {
            // The clone is a fresh instance under the same command name, and only the two file
            // names are copied over.
            return new GetDocumentPropertiesCmdArgs(CommandName)
            {
                DocumentFilename = DocumentFilename,
                OutputFilename = OutputFilename
            };
        }

        protected override void OnReadXml(XmlReader reader, Version scriptVersion, IFingerprintCatalog fingerprintCatalog)
        {
            // Missing attributes leave the corresponding file name null, since GetAttribute
            // returns null for them.
            reader.ReadToDescendant("GetProperties");

            DocumentFilename = reader.GetAttribute("DocumentFilename");
            OutputFilename = reader.GetAttribute("OutputFilename");
        }

        protected override void OnWriteXml(XmlWriter writer, IFingerprintCatalog fingerprintCatalog)
        {
            writer.WriteStartElement("GetProperties");
            writer.WriteAttributeString("DocumentFilename", DocumentFilename);
            writer.WriteAttributeString("OutputFilename", OutputFilename);
            writer.WriteEndElement();
        }

        /// <summary>
        /// Only OutputFilename is compared: two args that read different documents into the same
        /// output file still match.
        /// </summary>
        public override bool Matches(ICommandArgs arg)
        {
            GetDocumentPropertiesCmdArgs args = arg as GetDocumentPropertiesCmdArgs;
            return args != null && OutputFilename == args.OutputFilename;
        }

        public string DocumentFilename { get; set; }
    }
}
