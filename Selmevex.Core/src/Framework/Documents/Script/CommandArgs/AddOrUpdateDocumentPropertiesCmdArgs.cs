/*
 * Holds a document filename and a set of name/value properties for a command that adds or updates
 * document properties. In XML they form one Properties element with a DocumentFilename attribute
 * and one P child per pair, holding the name in N and the value in V. Reading and Clone both fill
 * the pairs through AddProperty, so a repeated name keeps its last value.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Serialization;
using Selmevex.Core.Framework.CommandSets;
using Selmevex.Core.Framework.Utility;

namespace Selmevex.Core.Framework.Documents.Script.CommandArgs
{
    /// <summary>
    /// Arguments to AddOrUpdateDocumentProperties
    /// </summary>
    [XmlType(TypeName = "AddOrUpdateDocumentPropertiesCmdArgs")]
    public class AddOrUpdateDocumentPropertiesCmdArgs : CadCommandArgs, IAddOrUpdateDocumentPropertiesCmdArgs
    {
        #region Fields (1)

        /// <summary>
        /// Keys are property names. Adding a name again replaces its value instead of creating a
        /// second entry.
        /// </summary>
        private readonly Dictionary<string, string> nameValuePairs = new Dictionary<string, string>();

        #endregion Fields

        #region Constructors (1)

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="commandName">Command name</param>
        public AddOrUpdateDocumentPropertiesCmdArgs(string commandName)
            : base(commandName)
        {
        }

        #endregion Constructors

        #region Properties (2)

        /// <summary>
        /// The name of the document that the properties are added to.
        /// </summary>
        public string DocumentFilename { get; set; }

        #endregion Properties

        #region Methods (6)

        #region Protected Methods (3)

        /// <summary>
        /// Implementation of clone.
        /// </summary>
        /// <returns>A deep copy of this object.</returns>
        public override ICommandArgs Clone()
        {
            // The clone gets its own dictionary, filled pair by pair, so later AddProperty calls
            // on either object do not affect the other.
            var clone = new AddOrUpdateDocumentPropertiesCmdArgs(CommandName)
            {
                DocumentFilename = this.DocumentFilename
            };

            foreach (KeyValuePair<string, string> kvp in this.Properties)
            {
                clone.AddProperty(kvp.Key, kvp.Value);
            }

            return clone;
        }


        protected override void OnReadXml(XmlReader reader, Version scriptVersion, IFingerprintCatalog fingerprintCatalog)
        {
            // ReadToDescendant moves the reader onto Properties first, so the attribute read below
            // comes from that element. A P element without N gives a null key, which the
            // dictionary indexer rejects with an exception.
            reader.ReadToDescendant("Properties");

            DocumentFilename = reader.GetAttribute("DocumentFilename");
            if (reader.ReadToDescendant("P"))
            {
                do
                {
                    this.AddProperty(reader.GetAttribute("N"), reader.GetAttribute("V"));
                } while (reader.ReadToNextSibling("P"));
            }
        }

        /// <summary>
        /// Produces the layout that OnReadXml reads: the filename as an attribute, then one P
        /// element per pair.
        /// </summary>
        protected override void OnWriteXml(XmlWriter writer, IFingerprintCatalog fingerprintCatalog)
        {
            writer.WriteStartElement("Properties");
            writer.WriteAttributeString("DocumentFilename", this.DocumentFilename);
            foreach (KeyValuePair<string, string> kvp in this.Properties)
            {
                writer.WriteStartElement("P");
                writer.WriteAttributeString("N", kvp.Key);
                writer.WriteAttributeString("V", kvp.Value);
                writer.WriteEndElement();
            }
            writer.WriteEndElement();
        }

        #endregion Protected Methods

        #region Public Methods (3)

        /// <summary>
        /// Impletentation of the Matches method to determine if two instances of
        /// this class are equal.
        /// </summary>
        /// <param name="arg">Instance to test.</param>
        /// <returns>Return true if both instances are equal.</returns>
        public override bool Matches(ICommandArgs arg)
        {
            var argsToMatch = arg as AddOrUpdateDocumentPropertiesCmdArgs;
            if (argsToMatch == null) return false;

            // Only the filename is compared; the properties are ignored, so commands for the same
            // document match whatever their pairs.
            return (this.DocumentFilename == argsToMatch.DocumentFilename);
        }

        public void AddProperty(string propertyName, string propertyValue)
        {
            // The indexer adds a new name or overwrites the value of an existing one.
            this.nameValuePairs[propertyName] = propertyValue;
        }

        public ReadOnlyDictionary<string, string> Properties
        {
            // Clone and OnWriteXml read the pairs through this property rather than through the
            // field.
            get { return new ReadOnlyDictionary<string, string>(this.nameValuePairs); }
        }

        #endregion Public Methods

        #endregion Methods
    }
}
