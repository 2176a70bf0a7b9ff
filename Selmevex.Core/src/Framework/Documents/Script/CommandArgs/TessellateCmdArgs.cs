/*
 * Holds the tessellation and mesh-optimization settings of one tessellate command, targeted by a
 * fingerprint. OnReadXml accepts three layouts chosen by script version: per-field elements after
 * 3.1.0.4541, one packed MeshOptimization string at exactly that version, and fixed defaults
 * before it. The three facet values are read in every layout. OnWriteXml always writes the newest
 * layout, so saving upgrades older scripts. PrepareForQuery supplies the targets, a per-entity
 * argument setup and a command factory.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Xml;
using Selmevex.Core.Framework.CommandSets;
using Selmevex.Core.Framework.Documents.Script.Commands;
using Selmevex.Core.Framework.Fingerprints;
using Selmevex.Core.Framework.Utility;

namespace Selmevex.Core.Framework.Documents.Script.CommandArgs
{
	public class TessellateCmdArgs : FingerprintBasedCommandArgs, ITessellateCmdArgs
	{
		public TessellateCmdArgs(string commandName) : base(commandName)
		{
		}

		public double FacetAngle { get; set; }
		public double FacetChordHeight { get; set; }
		public double FacetMaxSize { get; set; }
		public double MeshOptimizationPolygons { get; set; }
		public double MeshOptimizationSmoothing { get; set; }
		public bool MeshOptimizationPreserveColorBoundaries { get; set; }
		public double MeshOptimizationMinHoleSize { get; set; }
		public double MeshOptimizationMaxHoleSize { get; set; }
		public double MeshOptimizationHolePlanarAngleTolerance { get; set; }
		/// <summary>
		/// Set by name from newer scripts, or by integer code from the packed string.
		/// </summary>
		public TessellationType TessellateType { get; set; }
		public bool IncorporateClippingPlanes { get; set; }
		public bool JoinVertexData { get; set; }
		public bool IgnoreFaceColors { get; set; }

		public override ICommandArgs Clone()
		{
			var result = (TessellateCmdArgs)MemberwiseClone();
			result.DeepCopy(this);
			return result;
		}

		protected override void OnReadXml(XmlReader reader, Version scriptVersion, IFingerprintCatalog fingerprintCatalog)
		{
			if (!reader.ReadToDescendant("ID"))
			{
				throw new Exception("Error parsing CAX file: ID element for tessellate command args not found.");
			}

			// The ID element holds a catalog key that is resolved to a fingerprint.
			Fingerprint = fingerprintCatalog.GetFingerprint(reader.ReadElementContentAsString());
			// A fingerprint whose text is the root occurrence description is replaced with the
			// dedicated root-assembly fingerprint.
			if (Fingerprint.ToString() == @"occurrence name=""root""")
			{
				Fingerprint = new RootAssemblyFingerprint();
			}

			// The ReadElementContentAs methods leave the reader on the next node, which is usually
			// the wanted sibling already; checking IsStartElement first keeps ReadToNextSibling
			// from skipping past it. Elements must appear in the written order, since the reader
			// only moves forward.
			if (!reader.IsStartElement("FacetAngle") && !reader.ReadToNextSibling("FacetAngle"))
			{
				throw new Exception("Error parsing CAX file: FacetAngle element for tessellate command args not found.");
			}

			FacetAngle = reader.ReadElementContentAsDouble();
			if (!reader.IsStartElement("FacetChordHeight") && !reader.ReadToNextSibling("FacetChordHeight"))
			{
				throw new Exception("Error parsing CAX file: FacetChordHeight element for tessellate command args not found.");
			}

			FacetChordHeight = reader.ReadElementContentAsDouble();
			if (!reader.IsStartElement("FacetMaxSize") && !reader.ReadToNextSibling("FacetMaxSize"))
			{
				throw new Exception("Error parsing CAX file: FacetMaxSize element for tessellate command args not found.");
			}

			FacetMaxSize = reader.ReadElementContentAsDouble();

			// System.Version compares component by component, so 3.1.0.4542 and 3.2 take this
			// branch while 3.1.0.4541 itself does not.
			if (scriptVersion > new Version("3.1.0.4541")) // Anything greater than 3.1.0.4541
			{
				if (!reader.IsStartElement("TessellateType") && !reader.ReadToNextSibling("TessellateType"))
				{
					throw new Exception("Error parsing CAX file: TessellateType element for tessellate command args not found.");
				}

				// Expects the enum member name, as written by OnWriteXml.
				TessellateType = (TessellationType)Enum.Parse(typeof(TessellationType), reader.ReadElementContentAsString());

				if (!reader.IsStartElement("MeshOptimizationPolygons") && !reader.ReadToNextSibling("MeshOptimizationPolygons"))
				{
					throw new Exception("Error parsing CAX file: MeshOptimizationPolygons element for tessellate command args not found.");
				}

				MeshOptimizationPolygons = reader.ReadElementContentAsDouble();
				if (!reader.IsStartElement("MeshOptimizationSmoothing") && !reader.ReadToNextSibling("MeshOptimizationSmoothing"))
				{
					throw new Exception("Error parsing CAX file: MeshOptimizationSmoothing element for tessellate command args not found.");
				}

				MeshOptimizationSmoothing = reader.ReadElementContentAsDouble();
				if (!reader.IsStartElement("MeshOptimizationPreserveColorBoundaries") && !reader.ReadToNextSibling("MeshOptimizationPreserveColorBoundaries"))
				{
					throw new Exception("Error parsing CAX file: MeshOptimizationPreserveColorBoundaries element for tessellate command args not found.");
				}

				MeshOptimizationPreserveColorBoundaries = reader.ReadElementContentAsBoolean();

				if (!reader.IsStartElement("MeshOptimizationMinHoleSize") && !reader.ReadToNextSibling("MeshOptimizationMinHoleSize"))
				{
					throw new Exception("Error parsing CAX file: MeshOptimizationMinHoleSize element for tessellate command args not found.");
				}

				MeshOptimizationMinHoleSize = reader.ReadElementContentAsDouble();

				if (!reader.IsStartElement("MeshOptimizationMaxHoleSize") && !reader.ReadToNextSibling("MeshOptimizationMaxHoleSize"))
				{
					throw new Exception("Error parsing CAX file: MeshOptimizationMaxHoleSize element for tessellate command args not found.");
				}

				MeshOptimizationMaxHoleSize = reader.ReadElementContentAsDouble();

				if (!reader.IsStartElement("MeshOptimizationHolePlanarAngleTolerance") && !reader.ReadToNextSibling("MeshOptimizationHolePlanarAngleTolerance"))
				{
					throw new Exception("Error parsing CAX file: MeshOptimizationHolePlanarAngleTolerance element for tessellate command args not found.");
				}

				MeshOptimizationHolePlanarAngleTolerance = reader.ReadElementContentAsDouble();
			}
			else if (scriptVersion >= new Version("3.1.0.4541"))
			{
				// Reached only for exactly 3.1.0.4541, where the mesh settings are packed into one
				// space-separated string.
				if (!reader.ReadToNextSibling("MeshOptimization"))
				{
					throw new Exception("Error parsing CAX file: MeshOptimization element for tessellate command args not found.");
				}

				MeshOptimization = reader.ReadElementContentAsString();
			}
			else
			{
				// Scripts older than 3.1.0.4541 have no mesh settings, so the packed-string setter
				// applies these defaults.
				MeshOptimization = "0 50.0 30.0 0";
			}
		}

		/// <summary>
		/// Write-only unpacker for the packed mesh-optimization string, whose parts are the type
		/// code, polygons, smoothing and a preserve-colour flag. Example: 0 50.0 30.0 0 gives type
		/// 0, polygons 50, smoothing 30 and preserve false. The packed form has no hole settings,
		/// so they are fixed at 0, 1 and 1. A string with fewer than four parts throws
		/// IndexOutOfRangeException, and parsing uses the invariant culture to match the dot
		/// decimal separator.
		/// </summary>
		private string MeshOptimization
		{
			set
			{
				var components = value.Split(' ');
				TessellateType = (TessellationType)int.Parse(components[0], CultureInfo.InvariantCulture);
				MeshOptimizationPolygons = double.Parse(components[1], CultureInfo.InvariantCulture);
				MeshOptimizationSmoothing = double.Parse(components[2], CultureInfo.InvariantCulture);
				// Any nonzero integer means true.
				MeshOptimizationPreserveColorBoundaries = int.Parse(components[3], CultureInfo.InvariantCulture) != 0;
				MeshOptimizationMinHoleSize = 0.0;
				MeshOptimizationMaxHoleSize = 1.0;
				MeshOptimizationHolePlanarAngleTolerance = 1.0;
			}
		}

		protected override void OnWriteXml(XmlWriter writer, IFingerprintCatalog fingerprintCatalog)
		{
			// Registers the fingerprint in the catalog and writes the key it returns.
			writer.WriteElementString("ID", fingerprintCatalog.AddToOrUpdateCatalog(Fingerprint));

			writer.WriteStartElement("FacetAngle");
			// WriteValue uses XML schema formatting, which ReadElementContentAsDouble parses
			// independent of culture.
			writer.WriteValue(FacetAngle);
			writer.WriteEndElement();

			writer.WriteStartElement("FacetChordHeight");
			writer.WriteValue(FacetChordHeight);
			writer.WriteEndElement();

			writer.WriteStartElement("FacetMaxSize");
			writer.WriteValue(FacetMaxSize);
			writer.WriteEndElement();

			// Written by name; OnReadXml parses the name back with Enum.Parse.
			writer.WriteElementString("TessellateType", TessellateType.ToString());

			writer.WriteStartElement("MeshOptimizationPolygons");
			writer.WriteValue(MeshOptimizationPolygons);
			writer.WriteEndElement();

			writer.WriteStartElement("MeshOptimizationSmoothing");
			writer.WriteValue(MeshOptimizationSmoothing);
			writer.WriteEndElement();

			writer.WriteStartElement("MeshOptimizationPreserveColorBoundaries");
			writer.WriteValue(MeshOptimizationPreserveColorBoundaries);
			writer.WriteEndElement();

			writer.WriteStartElement("MeshOptimizationMinHoleSize");
			writer.WriteValue(MeshOptimizationMinHoleSize);
			writer.WriteEndElement();

			writer.WriteStartElement("MeshOptimizationMaxHoleSize");
			writer.WriteValue(MeshOptimizationMaxHoleSize);
			writer.WriteEndElement();

			writer.WriteStartElement("MeshOptimizationHolePlanarAngleTolerance");
			writer.WriteValue(MeshOptimizationHolePlanarAngleTolerance);
			writer.WriteEndElement();
		}

		public override void PrepareForQuery(
			ICadProduct product,
			ICadEntity[] resultSet,
			out System.Collections.Generic.IEnumerable<ICadEntity> targetedEntities,
			out Action<ICommandArgs, ICadEntity> setupArgsAction,
			out Func<ICadCommand> createCommandFunc)
		{
			// This is a deferred query: only part occurrences count, and each contributes its
			// referenced part. The sequence is evaluated when the caller enumerates it.
			targetedEntities = resultSet.OfType<ICadPartOccurrence>().Select(o => o.ReferencedPart);
			// For each target, points the args' fingerprint at that entity's core entity id.
			setupArgsAction = (args, entity) =>
			{
				((ITessellateCmdArgs)args).Fingerprint =
					new EntityIdFingerprint(CoreEntityIdFactory.CreateCoreEntityId(entity));
			};
			// Each call yields a new command instance.
			createCommandFunc = () => new TessellateCmd();
		}
	}
}
