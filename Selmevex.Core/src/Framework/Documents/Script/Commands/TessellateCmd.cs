using System;
using System.Collections.Generic;
using System.Linq;
using Selmevex.Core.Framework.CommandSets;
using Selmevex.Core.Framework.Documents.Script.CommandArgs;
using Selmevex.Core.Framework.Factory;
using Selmevex.Core.Framework.Primitives.Mesh;

namespace Selmevex.Core.Framework.Documents.Script.Commands
{
	/// <summary>
	/// Tool that can tessellate parts.
	/// </summary>
	public class TessellateCmd : CadEditCmd
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="TessellateCmd" />.
		/// </summary>
		public TessellateCmd() : base("Tessellate", "Tessellate", 5, 6)
		{
			CanExecute = true;
		}

		/// <summary>
		/// Tessellates the specified part.
		/// </summary>
		/// <param name="recipe">The recipe.</param>
		/// <param name="argsList">Argument list that only contains commands of this type.</param>
		/// <param name="progressTracker">Progress display object.</param>
		/// <param name="refreshErrorChecking"><b>true</b> to refresh transfer error information; <b>false</b> to leave it unchanged.</param>
		/// <returns>Gets resulting error status evaluation.</returns>
		public override ICommandOutputArgs ExecuteCommand(IScriptDocument recipe, IEnumerable<ICommandArgs> argsList, ProgressTracker progressTracker, bool refreshErrorChecking = true)
		{
			// Set up the tool.
			var tt = new CadTessellateTool();
			tt.Init(CoreToolkitFactory.Instance.GetCadDocument());
			tt.InitSourceVariantKey(SourceVariantKey);
			tt.InitTargetVariantKey(TargetVariantKey);

			// Get the coverage.
			ICommandCoverage c = GetCoverage(tt.Document, argsList);

			// Select the entities that are altered.
			var parts = c.GetAlteredEntities().Cast<ICadEntity>().Select(e => new { e, p = e as ICadPart }).Where(a => a.p != null).Select(a => a.p).ToArray();  // parts only

			// Tessellate the entities.
			int count = parts.Length;
			// One progress step is counted per part, and FinishedItem is called for every part
			// whether or not it was tessellated.
			progressTracker.Init(count);

			for (int i = 0; i < count; i++)
			{
				ICadPart part = parts[i];

				// Check merge coverage for skip and delete commands (a sticker has a part fingerprint
				// without occurrence fingerprints, which means that all occurrences of the part had the same coverage type).
				EntityStickerCoverage esc = c.LookupEntity(part);
				// Execute-always mode reverts the part and does not apply the governing sticker's
				// settings.
				if (esc.ExecuteMode == EExecuteType.ExecuteAlwaysMode)
				{
					tt.Revert(part);
				}
				else if (esc.GoverningSticker != null && !part.AreAllOccurrencesDeleted)
				{
					// Apply the command.
					var argTyped = (ITessellateCmdArgs)esc.GoverningSticker;
					// Facet angle is stored in degrees and converted to radians here, e.g. 15
					// degrees gives about 0.2618.
					MeshControls meshControls = new MeshControls(
						(Math.PI / 180.0) * argTyped.FacetAngle,
						argTyped.FacetChordHeight,
						argTyped.FacetMaxSize,
						argTyped.TessellateType,
						argTyped.MeshOptimizationPolygons,
						argTyped.MeshOptimizationSmoothing,
						argTyped.MeshOptimizationPreserveColorBoundaries,
						argTyped.MeshOptimizationMinHoleSize,
						argTyped.MeshOptimizationMaxHoleSize,
						argTyped.MeshOptimizationHolePlanarAngleTolerance,
						EMeshGeneration.AllMinusTransparent,
						argTyped.Fingerprint.IsRoot || esc.ExecuteMode == EExecuteType.ExecuteSetupMode,
						argTyped.IncorporateClippingPlanes,
						argTyped.JoinVertexData,
						argTyped.IgnoreFaceColors);

					tt.ExecuteTool(part, meshControls);
				}
				progressTracker.FinishedItem();
			}

			// Return the result.
			return c.FingerprintErrorStatus;
		}

		/// <summary>
		/// Creates a default command arg for this command.
		/// </summary>
		/// <returns>Default command arg for this command.</returns>
		public override ICommandArgs CreateCommandArgs()
		{
			return new TessellateCmdArgs(CommandName);
		}

		/// <summary>
		/// Gets the name of the command.
		/// </summary>
		public override string CommandName
		{
			get { return "TessellateCmd"; }
		}
	}
}
