/*
 * Exports each requested document's properties to a CSV file. A manipulator from the replaceable
 * factory delegate reads them, and each args entry maps one input document to one output file
 * headed Name,Value. Success is reported once the loop ends; errors are not caught here.
 */
using Selmevex.Core.Framework.CommandSets;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Documents.Script.CommandArgs;
using Selmevex.Core.Framework.Factory;
using Selmevex.Core.Framework.Formats;
using Selmevex.Core.Framework.Utility;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Selmevex.Core.Framework.Documents.Script.Commands
{
    public class GetDocumentPropertiesCmd : CadCommand
    {
        public GetDocumentPropertiesCmd() : base("GetDocumentProperties", "GetDocumentProperties", -1, -1)
        {
            // The default delegate casts the PDF format object, so it throws if that format lacks
            // the interface. Assigning another delegate swaps the property source.
            GetDocumentPropertiesManipulator = () => (IDocumentPropertiesManipulator) CoreToolkitFactory.Instance.GetFormat(FormatIds.PdfFileFormat);
        }

        public override ICommandOutputArgs ExecuteCommand(IScriptDocument recipe, IEnumerable<ICommandArgs> argsList,
            ProgressTracker progressTracker, bool refreshErrorChecking = true)
        {
            // Fetched once per execution and shared by every args entry.
            IDocumentPropertiesManipulator manipulator = GetDocumentPropertiesManipulator();

            // The typed foreach casts each entry, so args of another type throw.
            foreach (IGetDocumentPropertiesCmdArgs commandArgs in argsList)
            {
                List<PdfProperty> properties = manipulator.GetProperties(commandArgs.DocumentFilename);
                string csvText = "Name,Value" + Environment.NewLine;

                // Unnamed properties are skipped, and a null value becomes an empty cell, so
                // Author with no value yields "Author,".
                foreach (PdfProperty property in properties.Where(p => p.Name != null))
                {
                    csvText += CsvLite.Escape(property.Name) + "," + CsvLite.Escape(property.Value ?? "") + Environment.NewLine;
                }

                // Replaces any existing file at that path.
                File.WriteAllText(commandArgs.OutputFilename, csvText);
            }

            return new CoreCommandOutputArgs()
            {
                Success = true
            };
        }

        public override ICommandArgs CreateCommandArgs()
        {
            return new GetDocumentPropertiesCmdArgs(CommandName);
        }

        public override bool IsOrderDependent => false;
        public override string CommandName => "GetDocumentPropertiesCmd";
        public Func<IDocumentPropertiesManipulator> GetDocumentPropertiesManipulator { get; set; }
    }
}
