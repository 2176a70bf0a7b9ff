using System;
using System.Linq;
using Selmevex.Core.Framework.Documents.Script.Commands;
using Selmevex.Core.Framework.CommandSets;
using System.Xml;
using Selmevex.Core.Framework.Utility;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Fingerprints;
using Selmevex.Core.Framework.Factory;
using Selmevex.Core.Framework.Documents.Script.CommandArgs;
using Selmevex.Core.Framework.Formats;

namespace Selmevex.Core.Framework.Documents.Script.CommandArgs
{
    /// <summary>
    /// All command arguments for use with the DeleteWatermark command.
    /// </summary>
    public class DeleteWatermarkCmdArgs : CadCommandArgs, IDeleteWatermarkCmdArgs
    {
        #region Construction

        /// <summary>
        /// Constructs this class.
        /// </summary>
        /// <param name="commandName"></param>
        public DeleteWatermarkCmdArgs(string commandName)
            : base(commandName)
        {
        }

        #endregion

        #region ICommandArgs Members

        /// <summary>
        /// Clones this instance.
        /// </summary>
        /// <returns></returns>
        public override ICommandArgs Clone()
        {
            // Only the filename is carried over; a new instance is built instead of copying
            // members.
            return new DeleteWatermarkCmdArgs(this.CommandName) { DocumentFilename = DocumentFilename };
        }

        /// <summary>
        /// Called by CreoCommandArgs when it is time to read specific commandargs data from the XML file. <see cref="M:CreoCommandArgs.ReadXml"/>.
        /// </summary>
        /// <param name="reader"></param>
        /// <param name="scriptVersion">Script file version.</param>
        protected override void OnReadXml(XmlReader reader, Version scriptVersion, IFingerprintCatalog fingerprintCatalog)
        {
            // The return value is ignored; if the element is absent, GetAttribute reads from
            // wherever the reader stopped, and DocumentFilename may end up null.
            reader.ReadToDescendant("DeleteWatermark");

            // The filename is kept as an attribute, matching OnWriteXml.
            this.DocumentFilename = reader.GetAttribute("DocumentFilename");
        }

        /// <summary>
        /// Called by CreoCommandArgs when it is time to write specific commandargs data to the XML file. <see cref="M:CreoCommandArgs.WriteXml"/>.
        /// </summary>
        /// <param name="writer"></param>
        protected override void OnWriteXml(XmlWriter writer, IFingerprintCatalog fingerprintCatalog)
        {
            writer.WriteStartElement("DeleteWatermark");
            writer.WriteAttributeString("DocumentFilename", DocumentFilename);
            writer.WriteEndElement();
        }

        /// <summary>
        /// Are these command arguments equal?
        /// </summary>
        /// <param name="arg"></param>
        /// <returns></returns>
        public override bool Matches(ICommandArgs arg)
        {
            // All DeleteWatermark command args are unique since each filename is unique
            // and we are passed the new output filename at runtime now
            return false;
        }

        #endregion

        #region IDeleteWatermarkCmdArgs Members

        /// <summary>
        /// Filename of document we want to delete the watermark from.
        /// </summary>
        public string DocumentFilename { get; set; }

        /// <summary>
        /// Invokes the visitor pattern with the input visitor.
        /// <remarks>
        /// <para>
        /// Typically this needs to pull out filenames and information and call
        /// the passed in visitor.
        /// </para>
        /// </remarks>
        /// </summary>
        public override void AcceptVisitor(IRecipeVisitor visitor)
        {
            // Dependency on document
            var actionInfo = new ActionInfo(ActionId, CadCommandType);

            // Filename to/from the document we are going to script
            visitor.VisitFilenamePreference(actionInfo, FormatId.InvalidId, Selmevex.Core.Framework.Utility.FindAndReplaceRecipeVisitor.FileKey,
                DocumentFilename, val => DocumentFilename = val);
        }

        #endregion
    }
}
