using System;
using Selmevex.Core.Framework.CommandSets;

namespace Selmevex.Core.Framework.Documents.Script.CommandArgs
{
	/// <summary>
	/// An object that encapsulates all the settings for adding a charm.
	/// </summary>
	public class AddCharmCmdArgs : FingerprintBasedCommandArgs, IAddCharmCmdArgs
	{
		/// <summary>
		/// Gets the charm's creation parameters.
		/// </summary>
		public AbstractCharm Parameters { get; private set; }

		/// <summary>
		/// Default constructor.
		/// </summary>
		public AddCharmCmdArgs() : base("AddCharmCmd")
		{
			Parameters = null;
		}

		/// <summary>
		/// Constructor.
		/// </summary>
		/// <param name="parameters"><see cref="Parameters"></see></param>
		public AddCharmCmdArgs(AbstractCharm parameters) : base("AddCharmCmd")
		{
			Parameters = parameters;
		}

		/// <summary>
		/// Makes a copy of this command.
		/// </summary>
		/// <returns>A copy of this command.</returns>
		public override ICommandArgs Clone()
		{
			// The copy is shallow: both copies share the same Parameters object.
			return (AddCharmCmdArgs)MemberwiseClone();
		}

		/// <summary>
		/// Determines if this command is the same as the given one.
		/// </summary>
		/// <param name="arg">The command to compare against.</param>
		/// <returns><b>true</b> when the given command is the same; <b>false</b> otherwise.</returns>
		public override bool Matches(ICommandArgs arg)
		{
			AddCharmCmdArgs other = arg as AddCharmCmdArgs;
			// The parameters must be the same instance, not just equal values, and the action ids
			// must match.
			return (other != null)
				&& ReferenceEquals(Parameters, other.Parameters)
				&& ActionId == other.ActionId;
		}

		/// <summary> 
		/// Called from the OnReadXml method in FingerprintBasedCommandArgs to read in the command
		/// args for this type of command.
		/// </summary>
		/// <param name="reader">XML Reader</param>
		/// <param name="scriptVersion">Saved script version number.</param>
		/// <param name="fingerprintCatalog">Fingerprint information source.</param>
		protected override void OnReadXml(System.Xml.XmlReader reader, Version scriptVersion, Utility.IFingerprintCatalog fingerprintCatalog)
		{
			// The element order PrimitiveType, charm data, then ID must stay the same as in
			// OnWriteXml.
			reader.ReadToDescendant("PrimitiveType");
			string primitive = reader.ReadElementContentAsString();
			// Note that Assembly.CreateInstance(...) was not used because the assembly could not be 
			// found with <filename>.dll (without instance information).
			// The type is looked up in the assembly that defines AbstractCharm and must be a concrete charm type.
			Type charmType = typeof(AbstractCharm).Assembly.GetType(primitive, false);
			if (charmType == null || charmType.IsAbstract || !typeof(AbstractCharm).IsAssignableFrom(charmType))
			{
				throw new Exception("Error parsing CAX file: unknown charm type '" + primitive + "'.");
			}
			// The charm type must have a public parameterless constructor.
			Parameters = (AbstractCharm)Activator.CreateInstance(charmType);
			Parameters.OnReadXml(reader, scriptVersion, fingerprintCatalog);

			// ID has to be a sibling that follows the charm's data; if it is missing, reading
			// fails instead of leaving Fingerprint unset.
			if (!reader.IsStartElement("ID") && !reader.ReadToNextSibling("ID"))
			{
				throw new Exception("Error parsing CAX file: ID element for charm command args not found.");
			}

			Fingerprint = fingerprintCatalog.GetFingerprint(reader.ReadElementContentAsString());
		}

		/// <summary> 
		/// Called from the OnWriteXml method in FingerprintBasedCommandArgs to write out the command args
		/// specific to a charm command.
		/// </summary>
		/// <param name="writer">XML Writer</param>
		/// <param name="fingerprintCatalog">Fingerprint information destination.</param>
		protected override void OnWriteXml(System.Xml.XmlWriter writer, Utility.IFingerprintCatalog fingerprintCatalog)
		{
			// The full type name is written so that OnReadXml can resolve it again.
			writer.WriteElementString("PrimitiveType", Parameters.GetType().ToString());
			Parameters.OnWriteXml(writer, fingerprintCatalog);
			writer.WriteElementString("ID", fingerprintCatalog.AddToOrUpdateCatalog(Fingerprint));
		}
	}
}
