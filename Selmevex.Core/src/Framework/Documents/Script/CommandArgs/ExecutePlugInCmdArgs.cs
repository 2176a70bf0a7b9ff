using System;
using System.Linq;
using System.Xml;
using Selmevex.Core.Framework.Documents.Script.Commands;
using Selmevex.Core.Framework.CommandSets;
using Selmevex.Core.Framework.Utility;

namespace Selmevex.Core.Framework.Documents.Script.CommandArgs
{
    /// <summary>
    /// Arguments for a command used to execute a plugin
    /// </summary>
    public class ExecutePlugInCmdArgs : CadCommandArgs, IExecutePlugInCmdArgs
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="T:ExecutePlugInCmdArgs"/> class.
        /// </summary>
        /// <param name="commandName">Name of the command.</param>
        public ExecutePlugInCmdArgs(string commandName)
            : base(commandName)
        {
        }

        /// <summary>
        /// Gets or sets the plug in id.
        /// </summary>
        /// <value>Plug in id</value>
        public Guid PlugInId { get; set; }

        /// <summary>
        /// Gets or sets the display name of the plug in.
        /// </summary>
        /// <value>Display name of the plug in.</value>
        public string PlugInDisplayName { get; set; }

        /// <summary>
        /// Returns whether my attributes should be cleared before executing this command.
        /// </summary>
        public override bool ClearMyAttributesBeforeExecute
        {
            get
            {
                // Always false: attributes set earlier stay in place when the plug-in runs.
                return false;
            }
        }

        #region ICommandArgs Members

        /// <summary>
        /// Clones this instance.
        /// </summary>
        /// <returns></returns>
        public override ICommandArgs Clone()
        {
            // A shallow copy: the PlugIn instance is shared between the original and the clone.
            return (ExecutePlugInCmdArgs)this.MemberwiseClone();
        }

        /// <summary>
        /// Called by CreoCommandArgs when it is time to read specific commandargs data from the XML file. <see cref="M:CreoCommandArgs.ReadXml"/>.
        /// </summary>
        /// <param name="reader"></param>
        /// <param name="scriptVersion">Script file version.</param>
        protected override void OnReadXml(XmlReader reader, Version scriptVersion, IFingerprintCatalog fingerprintCatalog)
        {
            // the below read-skipping used to be a loop checking for XmlNodeType.Whitespace, but
            // was tillered due to scripts not having whitespace which was screwing it all up.
            // This fix is horrible to the original intent of reading in whitespace, but was the only way
            // to fix this without walking through every other option and playing guessing games, so we
            // must live with it here.
            reader.ReadToFollowing("PlugInId");
            // The display name is read before ReadElementContentAsString moves the reader past the
            // element and its attributes.
            this.PlugInDisplayName = reader.GetAttribute("DN");
            // The Guid constructor throws on empty or malformed content, so a script without a
            // valid PlugInId fails here.
            this.PlugInId = new Guid(reader.ReadElementContentAsString());
        }

        /// <summary>
        /// Called by CreoCommandArgs when it is time to write specific commandargs data to the XML file. <see cref="M:CreoCommandArgs.WriteXml"/>.
        /// </summary>
        /// <param name="writer"></param>
        protected override void OnWriteXml(XmlWriter writer, IFingerprintCatalog fingerprintCatalog)
        {
            writer.WriteStartElement("PlugInId");
            writer.WriteAttributeString("DN", this.PlugInDisplayName);
            writer.WriteString(this.PlugInId.ToString());
            writer.WriteEndElement();
        }

        /// <summary>
        /// Are these command arguments equal
        /// </summary>
        /// <param name="arg"></param>
        /// <returns></returns>
        public override bool Matches(ICommandArgs arg)
        {
            ExecutePlugInCmdArgs args = arg as ExecutePlugInCmdArgs;
            if (args == null)
            {
                return false;
            }

            // The same plug-in in two different actions does not match; both id and action must
            // agree.
            return PlugInId == args.PlugInId && ActionId == args.ActionId;
        }

        /// <summary>
        /// Returns a string object that represents this.
        /// </summary>
        /// <returns>string object that represents this</returns>
        public override string ToString()
        {
            return string.Format(System.Globalization.CultureInfo.InvariantCulture,
                "{0} plugInId='{1}' plugInDisplayName='{2}'",
                GetType().Name,
                PlugInId,
                PlugInDisplayName);
        }

        /// <summary>
        /// Gets or sets the plugin instance that we are running through a recipe.
        /// </summary>
        /// <value>The plubin instance we are executing.</value>
        public object PlugIn { get; set; }

        #endregion
    }
}
