using System;
using Selmevex.Core.Framework.CommandSets;
using Selmevex.Core.Framework.Fingerprints;
using Selmevex.Core.Framework.Utility;

namespace Selmevex.Core.Framework.Documents.Script.CommandArgs
{
	/// <summary>
	/// An object that encapsulates all the settings for adding annotations.
	/// </summary>
	public class AddAnnotationsCmdArgs : FingerprintBasedCommandArgs, IAddAnnotationsCmdArgs
	{
		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="commandName">Name of the command.</param>
		public AddAnnotationsCmdArgs(string commandName) : base(commandName)
		{
		}

		/// <summary>
		/// Fixes the Owner Component and Target Occurrence fingerprints.
		/// </summary>
		/// <param name="cadProduct">Product whose entities the fingerprints refer to.</param>
		public override void FixFingerprintEntityIds(ICadProduct cadProduct)
		{
			// The base fingerprint is fixed first; both annotation fingerprints are optional and
			// skipped when null.
			base.FixFingerprintEntityIds(cadProduct);
			if (Annotation3D.OwnerComponent != null)
				((EntityFingerprint)Annotation3D.OwnerComponent).FixEntityId(cadProduct);
			if (Annotation3D.TargetOccurrence != null)
				((OccurrenceFingerprint)Annotation3D.TargetOccurrence).FixFingerprintEntityIds(cadProduct);
		}

		/// <summary>
		/// Gets or sets the Annotation3D
		/// </summary>
		public IAnnotation3d Annotation3D { get; set; }

		/// <summary>
		/// Gets a copy of this command.
		/// </summary>
		/// <returns>Command copy.</returns>
		public override ICommandArgs Clone()
		{
			// The copy is shallow, so Annotation3D is shared with the clone.
			return (AddAnnotationsCmdArgs)MemberwiseClone();
		}

		/// <summary>
		/// Reads the command data from the given input stream.
		/// </summary>
		/// <param name="reader">Data source</param>
		/// <param name="scriptVersion">Saved script version number.</param>
		/// <param name="fingerprintCatalog">Fingerprint information destination.</param>
		protected override void OnReadXml(System.Xml.XmlReader reader, System.Version scriptVersion, IFingerprintCatalog fingerprintCatalog)
		{
			// The annotation is read before ID, matching the write order in OnWriteXml.
			Annotation3D = Annotation3d.CreateAnnotation3dFromXml(reader, scriptVersion, fingerprintCatalog);
			if (!reader.IsStartElement("ID") && !reader.ReadToNextSibling("ID"))
			{
				throw new Exception("Error parsing CAX file: ID element for annotation command args not found.");
			}

			Fingerprint = fingerprintCatalog.GetFingerprint(reader.ReadElementContentAsString());
		}

		/// <summary>
		/// Writes the command data to the specified output stream.
		/// </summary>
		/// <param name="writer">Data destination</param>
		/// <param name="fingerprintCatalog">Fingerprint information destination.</param>
		protected override void OnWriteXml(System.Xml.XmlWriter writer, IFingerprintCatalog fingerprintCatalog)
		{
			// Annotation3D must be set before writing; Parameters and annotations are not
			// null-checked here.
			Annotation3D.WriteXml(writer, fingerprintCatalog);
			writer.WriteElementString("ID", fingerprintCatalog.AddToOrUpdateCatalog(Fingerprint));
		}

		/// <summary>
		/// Determines if the given command is the same as this one.
		/// </summary>
		/// <param name="arg">The command to compare against.</param>
		/// <returns><b>true</b> when the given command is the same; <b>false</b> otherwise.</returns>
		public override bool Matches(ICommandArgs arg)
		{
			AddAnnotationsCmdArgs other = arg as AddAnnotationsCmdArgs;
			return (other != null)
				&& ReferenceEquals(Annotation3D, other.Annotation3D)
				&& ActionId == other.ActionId;
		}
	}
}
