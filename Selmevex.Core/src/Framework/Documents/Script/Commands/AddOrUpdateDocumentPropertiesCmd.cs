/*
 * Writes key/value properties into PDF files through the property manipulator of the PDF file
 * format. ExecuteCommand only forwards to the DefaultAction delegate, which the constructor points
 * at AddOrUpdateDocumentProperties and which callers may replace.
 */
using Selmevex.Core.Framework.CommandSets;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Documents.Script.CommandArgs;
using Selmevex.Core.Framework.DynamicObjectModel;
using Selmevex.Core.Framework.Factory;
using Selmevex.Core.Framework.Formats;
using Selmevex.Core.Framework.Primitives;
using Selmevex.Core.Framework.Utility;
using System;
using System.Collections.Generic;
using System.Windows;

namespace Selmevex.Core.Framework.Documents.Script.Commands
{
    public class AddOrUpdateDocumentPropertiesCmd : CadCommand
    {
        public AddOrUpdateDocumentPropertiesCmd()
            : base("AddOrUpdateDocumentProperties", "AddOrUpdateDocumentProperties", -1, -1)
        {
            // Replacing DefaultAction changes what ExecuteCommand runs, and the delegate never
            // receives the recipe or the progress tracker.
            DefaultAction = AddOrUpdateDocumentProperties;
        }

        private CoreCommandOutputArgs AddOrUpdateDocumentProperties(IEnumerable<ICommandArgs> argsList)
        {
            // The cast throws InvalidCastException if the PDF format object does not implement
            // IDocumentPropertiesManipulator.
            IDocumentPropertiesManipulator format = (IDocumentPropertiesManipulator)CoreToolkitFactory.Instance.GetFormat(FormatIds.PdfFileFormat);

            foreach (IAddOrUpdateDocumentPropertiesCmdArgs args in argsList)
            {
                foreach (KeyValuePair<string, string> kvp in args.Properties)
                {
                    // Stops at the first property that fails and returns its error. Properties
                    // already written, in this file and in earlier files, stay written.
                    if (!format.AddOrUpdateProperty(args.DocumentFilename, new PdfProperty(kvp.Key, kvp.Value)))
                    {
                        return new CoreCommandOutputArgs()
                        {
                            Success = false,
                            ErrorMessage = "Unable to set property '" + kvp.Key + "' to '" + kvp.Value + "' on file '" + args.DocumentFilename + "'"
                        };
                    }
                }
            }

            // Reached only when every property of every argument set was written, or when there
            // were none.
            return new CoreCommandOutputArgs() { Success = true };
        }

        public Func<IEnumerable<ICommandArgs>, ICommandOutputArgs> DefaultAction { get; set; }

        public override ICommandOutputArgs ExecuteCommand(IScriptDocument recipe,
                                                       IEnumerable<ICommandArgs> argsList,
                                                       ProgressTracker progressTracker, bool refreshErrorChecking = true)
        {
            return DefaultAction(argsList);
        }

        public override ICommandArgs CreateCommandArgs()
        {
            return new AddOrUpdateDocumentPropertiesCmdArgs(CommandName);
        }

        public override bool IsOrderDependent => false;
        public override string CommandName => "AddOrUpdateDocumentPropertiesCmd";
    }
}
