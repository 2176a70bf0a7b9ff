/*
 * Command arguments that pair a fingerprint with a 4x4 transform, stored as the ID and Transform
 * attributes of a Settings element.
 */
using System;
using System.Xml;
using Selmevex.Core.Framework.CommandSets;
using Selmevex.Core.Framework.Fingerprints;
using Selmevex.Core.Framework.Utility;
using Selmevex.Core.Framework.Utility.Math;

namespace Selmevex.Core.Framework.Documents.Script.CommandArgs;

public class SetInitialPositionCmdArgs : FingerprintBasedCommandArgs, ISetInitialPositionCmdArgs
{
	public SetInitialPositionCmdArgs(string commandName) : base(commandName)
	{
	}

	public Matrix4x4 Transform { get; set; }

	public override ICommandArgs Clone()
	{
		// MemberwiseClone copies fields shallowly; DeepCopy on the result then runs the base copy
		// from this instance.
		var result = (SetInitialPositionCmdArgs)MemberwiseClone();
		result.DeepCopy(this);
		return result;
	}

	protected override void OnReadXml(XmlReader reader, Version scriptVersion, IFingerprintCatalog fingerprintCatalog)
	{
		if (!reader.ReadToDescendant("Settings"))
		{
			throw new Exception("Error parsing CAX file:  Settings element not found.");
		}

		// The ID attribute is a catalog key, resolved back to the fingerprint that OnWriteXml
		// registered.
		Fingerprint = fingerprintCatalog.GetFingerprint(reader.GetAttribute("ID"));
		// Round trips depend on this string constructor accepting what Transform.ToString writes
		// below.
		Transform = new Matrix4x4(reader.GetAttribute("Transform"));
	}

	protected override void OnWriteXml(XmlWriter writer, IFingerprintCatalog fingerprintCatalog)
	{
		writer.WriteStartElement("Settings");
		writer.WriteAttributeString("ID", fingerprintCatalog.AddToOrUpdateCatalog(Fingerprint));
		writer.WriteAttributeString("Transform", Transform.ToString());
		writer.WriteEndElement();
	}
}
