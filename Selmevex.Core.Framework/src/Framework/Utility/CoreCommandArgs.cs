using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Xml;
using Selmevex.Core.Framework.CommandSets;
using Selmevex.Core.Framework.DynamicObjectModel;

namespace Selmevex.Core.Framework.Utility
{
    /// <summary>
    /// Base of command actions. Every new action gets the next free action id; ids read from a
    /// recipe are kept, and later new actions are numbered above them.
    /// </summary>
    /// <remarks>
    /// In a recipe the element that holds an action contains what the derived class writes,
    /// followed by &lt;ActionId&gt;.
    /// </remarks>
    public abstract class CoreCommandArgs : ICommandArgs
    {
        private const string ActionIdElement = "ActionId";

        private static int lastActionId;

        protected CoreCommandArgs(string commandName)
        {
            CommandName = commandName;
            ActionId = Interlocked.Increment(ref lastActionId);
        }

        public string CommandName { get; }

        public int ActionId { get; private set; }

        /// <summary>
        /// False unless an action's attribute values must be cleared before each run.
        /// </summary>
        public virtual bool ClearMyAttributesBeforeExecute
        {
            get { return false; }
        }

        /// <summary>
        /// New actions are numbered from 1 again. Only for starting over with no actions alive.
        /// </summary>
        public static void ResetActionIdStartingValue()
        {
            Interlocked.Exchange(ref lastActionId, 0);
        }

        public virtual void ChangeActionId(int newId)
        {
            ActionId = newId;
            ReserveActionId(newId);
        }

        /// <summary>
        /// By default two actions match when they have the same action id.
        /// </summary>
        public virtual bool Matches(ICommandArgs arg)
        {
            return arg != null && arg.ActionId == ActionId;
        }

        /// <summary>
        /// Actions cannot be merged unless a derived class says how.
        /// </summary>
        public virtual bool MergeFrom(ICommandArgs args)
        {
            return false;
        }

        /// <summary>
        /// A shallow copy with the same action id.
        /// </summary>
        public virtual ICommandArgs Clone()
        {
            return (ICommandArgs)MemberwiseClone();
        }

        /// <summary>
        /// Returns this instance: the base holds nothing that recipe variables could change.
        /// </summary>
        public virtual ICommandArgs Preprocess(IDictionary<string, string> preprocessorVariables)
        {
            return this;
        }

        /// <summary>
        /// The base uses no attributes.
        /// </summary>
        public virtual IEnumerable<AttributeUsage> GetAttributeUsages()
        {
            return new AttributeUsage[0];
        }

        /// <summary>
        /// The base holds no file names or settings to visit.
        /// </summary>
        public virtual void AcceptVisitor(IRecipeVisitor visitor)
        {
        }

        public void ReadXml(XmlReader reader, Version scriptVersion, IFingerprintCatalog fingerprintCatalog)
        {
            reader.MoveToElement();

            // The derived class reads from a reader limited to this element, so however far it
            // reads, the outer reader ends on this element's end.
            using (XmlReader elementReader = reader.ReadSubtree())
            {
                elementReader.Read();
                OnReadXml(elementReader, scriptVersion, fingerprintCatalog);
                ReadActionId(elementReader);
            }
        }

        /// <summary>
        /// Writes the derived class's content followed by the ActionId element.
        /// </summary>
        public void WriteXml(XmlWriter writer, IFingerprintCatalog fingerprintCatalog)
        {
            OnWriteXml(writer, fingerprintCatalog);
            writer.WriteElementString(ActionIdElement, ActionId.ToString(CultureInfo.InvariantCulture));
        }

        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "{0} ActionId={1}", CommandName, ActionId);
        }

        /// <summary>
        /// Reads the action's content; the reader is on the element that holds the action.
        /// </summary>
        protected abstract void OnReadXml(XmlReader reader, Version scriptVersion, IFingerprintCatalog fingerprintCatalog);

        /// <summary>
        /// Writes the action's content into the element the writer has open.
        /// </summary>
        protected abstract void OnWriteXml(XmlWriter writer, IFingerprintCatalog fingerprintCatalog);

        /// <summary>
        /// Looks for the ActionId child from where the derived class stopped reading; an action
        /// without one keeps the id it was created with.
        /// </summary>
        private void ReadActionId(XmlReader elementReader)
        {
            do
            {
                if (elementReader.NodeType == XmlNodeType.Element && elementReader.Depth == 1 && elementReader.LocalName == ActionIdElement)
                {
                    ActionId = int.Parse(elementReader.ReadElementContentAsString(), NumberStyles.Integer, CultureInfo.InvariantCulture);
                    ReserveActionId(ActionId);
                    return;
                }
            }
            while (elementReader.Read());
        }

        /// <summary>
        /// Makes sure later new actions are numbered above the given id.
        /// </summary>
        private static void ReserveActionId(int actionId)
        {
            int current;
            do
            {
                current = Volatile.Read(ref lastActionId);
                if (current >= actionId)
                {
                    return;
                }
            }
            while (Interlocked.CompareExchange(ref lastActionId, actionId, current) != current);
        }
    }
}
