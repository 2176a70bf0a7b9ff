using System;
using System.Collections.Generic;
using System.Xml;
using Selmevex.Core.Framework.DynamicObjectModel;
using Selmevex.Core.Framework.Utility;

namespace Selmevex.Core.Framework.CommandSets
{
    /// <summary>
    /// One action of a recipe command: the settings for one run of the command, identified by its
    /// action id.
    /// </summary>
    public interface ICommandArgs
    {
        int ActionId { get; }

        /// <summary>
        /// Name of the command the action belongs to.
        /// </summary>
        string CommandName { get; }

        /// <summary>
        /// When true, attribute values written under this action id are cleared before a run.
        /// </summary>
        bool ClearMyAttributesBeforeExecute { get; }

        /// <summary>
        /// True when the other action stands for the same edit, so one can replace the other.
        /// </summary>
        bool Matches(ICommandArgs arg);

        /// <summary>
        /// Folds the other action into this one; false when the two cannot be combined.
        /// </summary>
        bool MergeFrom(ICommandArgs args);

        ICommandArgs Clone();

        /// <summary>
        /// A copy with recipe variables expanded, or this instance when nothing changes.
        /// </summary>
        ICommandArgs Preprocess(IDictionary<string, string> preprocessorVariables);

        void ChangeActionId(int newId);

        IEnumerable<AttributeUsage> GetAttributeUsages();

        void AcceptVisitor(IRecipeVisitor visitor);

        /// <summary>
        /// Reads the action from the element the reader is on, leaving the reader on that
        /// element's end.
        /// </summary>
        void ReadXml(XmlReader reader, Version scriptVersion, IFingerprintCatalog fingerprintCatalog);

        /// <summary>
        /// Writes the action into the element the writer has open.
        /// </summary>
        void WriteXml(XmlWriter writer, IFingerprintCatalog fingerprintCatalog);
    }
}
