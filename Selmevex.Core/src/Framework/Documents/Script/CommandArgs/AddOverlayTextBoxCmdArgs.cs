using System;
using System.Xml;
using System.Xml.Serialization;
using Selmevex.Core.Framework.CommandSets;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Fingerprints;
using Selmevex.Core.Framework.Utility;

namespace Selmevex.Core.Framework.Documents.Script.CommandArgs
{
    /// <summary>
    /// Arguments to AddOverlayTextBox.
    /// </summary>
    [XmlType(TypeName = "AddOverlayTextBoxCmdArgs")]
    public class AddOverlayTextBoxCmdArgs : FingerprintBasedCommandArgs, IAddOverlayTextBoxCmdArgs, IFingerprintBasedArgs
    {
        #region Constructors (1)

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="commandName">Command name</param>
        public AddOverlayTextBoxCmdArgs(string commandName)
            : base(commandName)
        {
        }

        #endregion Constructors

        #region Methods (5)

        #region Public Methods (1)

        public override void FixFingerprintEntityIds(ICadProduct cadProduct)
        {
            base.FixFingerprintEntityIds(cadProduct);

            // After the base IDs are fixed, the owner component's fingerprint is fixed too. This
            // cast fails at run time if the owner is not an EntityFingerprint.
            if (OverlayTextBox.OwnerComponent != null)
            {
                ((EntityFingerprint)OverlayTextBox.OwnerComponent).FixEntityId(cadProduct); ;
            }
        }

        /// <summary>
        /// The overlay text box to add.
        /// </summary>
        public IOverlayTextBox OverlayTextBox { get; set; }

        public override ICommandArgs Clone()
        {
            // This is a shallow copy: the clone shares the same OverlayTextBox instance, so
            // changes to that box show in both.
            return (AddOverlayTextBoxCmdArgs)this.MemberwiseClone();
        }

        /// <summary>
        /// Helper for sub-classes to read their XML.
        /// </summary>
        /// <param name="reader">An XML reader that is pointing
        /// at an element that should be derived from this <see cref="CadCommandArgs"/> class.</param>
        /// <param name="scriptVersion">The version number from the script using this command.</param>
        /// <param name="fingerprintCatalog">Fingerpint catalog from the script containing this command.</param>
        protected override void OnReadXml(XmlReader reader, Version scriptVersion, IFingerprintCatalog fingerprintCatalog)
        {
            this.OverlayTextBox = Selmevex.Core.Framework.Documents.OverlayTextBox.CreateOverlayTextBoxFromXml(reader, scriptVersion, fingerprintCatalog);

            // The text box XML is read first, and the ID must be its next sibling, matching the
            // write order in OnWriteXml.
            if (!reader.IsStartElement("ID") && !reader.ReadToNextSibling("ID"))
                throw new Exception("Error parsing CAX file: ID element for overlay text box command args not found.");

            // The ID text is a key into the script's fingerprint catalog, the same key
            // AddToOrUpdateCatalog gives back when writing.
            this.Fingerprint = fingerprintCatalog.GetFingerprint(reader.ReadElementContentAsString());
        }

        protected override void OnWriteXml(XmlWriter writer, IFingerprintCatalog fingerprintCatalog)
        {
            OverlayTextBox.WriteXml(writer, fingerprintCatalog);
            writer.WriteElementString("ID", fingerprintCatalog.AddToOrUpdateCatalog(this.Fingerprint));
        }

        /// <summary>
        /// Impletentation of the Matches method to determine if two instances of
        /// this class are equal.
        /// </summary>
        /// <param name="arg">Instance to test.</param>
        /// <returns>Return true if both instances are equal.</returns>
        public override bool Matches(ICommandArgs arg)
        {
            AddOverlayTextBoxCmdArgs argsToMatch = arg as AddOverlayTextBoxCmdArgs;
            // OverlayTextBox is compared by reference unless the type overloads ==, so a shallow
            // clone matches its source while a separately loaded equal box may not.
            return argsToMatch != null &&
                OverlayTextBox == argsToMatch.OverlayTextBox &&
                ActionId == argsToMatch.ActionId;
        }

        #endregion Public Methods

        #endregion Methods
    }
}
