/*
 * Base class for fingerprint-based commands that edit CAD entities. GetCoverage wraps the current
 * argument list, or a given one, together with a document into a CommandCoverage.
 * DoesCommandContainRoot reports whether any argument targets the root.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Documents.Script.Commands;
using Selmevex.Core.Framework.Utility;
using Selmevex.Core.Framework.CommandSets;
using Selmevex.Core.Framework.Fingerprints;

namespace Selmevex.Core.Framework.Documents.Script.Commands
{
    public abstract class CadEditCmd:
        CadFingerprintBasedCmd,
        ICadEditCmd
    {

        protected CadEditCmd(String displayText,
                             String detailedDisplayText,
                             int sourceVariantKey,
                             int targetVariantKey)
            : base(displayText, detailedDisplayText, sourceVariantKey, targetVariantKey)
        {
        }

        protected ICommandCoverage GetCoverage(ICadDocument inCadDocument,
            IEnumerable<ICommandArgs> inArgsList)
        {
            return new CommandCoverage(inArgsList, inCadDocument);
        }

        public ICommandCoverage GetCoverage(ICadDocument inCadDocument)
        {
            return GetCoverage(inCadDocument, CommandArgsList);
        }

        public bool DoesCommandContainRoot
        {
            // Cast throws if any argument is not fingerprint-based, which CadFingerprintBasedCmd's
            // OnAddArgs rejects on the add path. The check stops at the first root fingerprint and
            // is false for an empty list.
            get { return CommandArgsList.Cast<IFingerprintBasedArgs>().Any(entry => entry.Fingerprint.IsRoot); }
        }
    }
}
