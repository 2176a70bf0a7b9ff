/*
 * Maps each part and instance of the product to the command argument that governs it, and tracks
 * which entities a set of arguments alters. The constructor removes duplicate arguments and
 * rebinds each fingerprint to an entity to fill the table. It then extends a root-assembly
 * argument to uncovered parts and occurrence instances and gives the remaining parts and instances
 * blank entries. Finally it marks dirty flags by walking from each argument's entity through the
 * root's parts and instances and through instance references. Looking up an unknown entity returns
 * a fresh blank entry rather than null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Selmevex.Core.Framework.CommandSets;
using Selmevex.Core.Framework.Documents;

namespace Selmevex.Core.Framework.Documents.Script.Commands
{
	public class CommandCoverage : ICommandCoverage
	{
		/// <summary>
		/// Collects the rebinding outcome while the table is built, and Success starts true.
		/// </summary>
		public ICommandOutputArgs FingerprintErrorStatus { get; }

		private readonly Dictionary<ICadEntity, EntityStickerCoverage> coverageTable = new Dictionary<ICadEntity, EntityStickerCoverage>();
		/// <summary>
		/// Holds the distinct arguments, so an argument passed more than once is added only once.
		/// </summary>
		private readonly Dictionary<ICommandArgs, bool> combinedArgsList = new Dictionary<ICommandArgs, bool>();

		public CommandCoverage(IEnumerable<ICommandArgs> generalArgs, ICadDocument cadDocument)
		{
			// The table must exist before the dirty flags are set, because SetDirtyFlag reads
			// entries from it.
			BuildCommandArgs(generalArgs);

			FingerprintErrorStatus = BuildCoverageTable(cadDocument);
			SetDirtyFlags(generalArgs, cadDocument);
		}

		public EntityStickerCoverage LookupEntity(ICadEntity entity)
		{
			// An entity that is missing gets a new blank entry that isn't stored, so callers never
			// receive null.
			return coverageTable.GetValueOrDefault(entity) ?? new EntityStickerCoverage(null, EExecuteType.ProcessNormally);
		}

		private void SetDirtyFlags(IEnumerable<ICommandArgs> scopedArgs, ICadDocument cadDocument)
		{
			var product = cadDocument.GetProduct();

			// Each argument must implement IFingerprintBasedArgs, or the typed foreach cast
			// throws.
			foreach (IFingerprintBasedArgs fingerprintBasedArgs in scopedArgs) // Loop over highest-most entities modified by child entities.
			{
				var entity = product.FindEntityByFingerprint(fingerprintBasedArgs.Fingerprint, out EFingerprintMatchCodes e);
				if (entity != null)
				{
					SetDirtyFlag(entity, cadDocument);
				}
			}
		}

		/// <summary>
		/// Dirtying the root assembly spreads to every part and root instance, and an instance
		/// spreads to the entity it references. Example: dirtying the root marks P1, P2, I1 and I2,
		/// and then I1 reaches P1, which is already visited, so it returns.
		/// </summary>
		private void SetDirtyFlag(ICadEntity entity, ICadDocument cadDocument)
		{
			EntityStickerCoverage coverage = LookupEntity(entity);

			if (coverage.IsVisited) // Prevent infinite recursion loops
			{
				return;
			}
			coverage.IsVisited = true;
			coverage.IsDirty = true;

			if (entity.Equals(cadDocument.GetProduct().RootAssembly))
			{
				foreach (var part in cadDocument.GetProduct().Parts)
				{
					SetDirtyFlag(part, cadDocument);
				}

				foreach (var instance in cadDocument.GetProduct().RootAssembly.Instances)
				{
					SetDirtyFlag(instance, cadDocument);
				}
			}

			var instEntity = entity as ICadInstance;

			if (instEntity != null)
			{
				SetDirtyFlag(instEntity.ReferencedEntity, cadDocument);
			}
		}

		private void BuildCommandArgs(IEnumerable<ICommandArgs> generalArgs)
		{
			if (generalArgs != null)
			{
				foreach (var generalArg in generalArgs)
				{
					if (!combinedArgsList.ContainsKey(generalArg))
					{
						combinedArgsList.Add(generalArg, false);
					}
				}
			}
		}
		
		public IEnumerable<ICadEntity> GetAlteredEntities()
		{
			return coverageTable.Where(kvp =>
				{
					var coverage = kvp.Value;

					return coverage.IsDirty;
				})
				.Select(kvp =>
				{
					var key = kvp.Key;

					return key;
				});
		}

		/// <summary>
		/// Later steps only fill gaps, so explicit argument entries take precedence over
		/// root-assembly coverage and blank entries. Among explicit arguments, a later one for the
		/// same entity replaces an earlier one.
		/// </summary>
		private ICommandOutputArgs BuildCoverageTable(ICadDocument cadDocument)
		{
			ICommandOutputArgs error = new CoreCommandOutputArgs();
			error.Success = true;

			coverageTable.Clear();
			var product = cadDocument.GetProduct();

			ICadEntity entity;

			foreach (IFingerprintBasedArgs fingerprintArg in combinedArgsList.Keys)
			{
				entity = CadCommand.RebindFingerprint(fingerprintArg.Fingerprint, cadDocument, fingerprintArg, ref error);

				// Occurrences are not valid table keys, so rebinding to one aborts construction.
				if (entity is ICadComponentOccurrence)
				{
					throw new Exception($"Bad occurrence entity: {entity}");
				}

				if (entity != null)
				{
					AddCmdCoverageEntry(entity, fingerprintArg, product);
				}
			}

			// Root coverage applies only when an argument targeted the root assembly, or the root
			// occurrence, which AddCmdCoverageEntry stores under the root assembly.
			var rootAsm = cadDocument.GetProduct().RootAssembly;
			if (rootAsm != null && coverageTable.ContainsKey(rootAsm))
			{
				EntityStickerCoverage rootAsmCoverage = LookupEntity(rootAsm);
				if (rootAsmCoverage != null)
				{
					foreach (var part in cadDocument.GetProduct().Parts)
					{
						if (!coverageTable.ContainsKey(part))
						{
							AddCmdCoverageEntry(part, rootAsmCoverage.GoverningSticker, product);
						}
					}
				}
			}

			//Append remaining parts as NoExecute
			foreach (var part in product.Parts)
			{
				if (!coverageTable.ContainsKey(part))
				{
					AddBlankCoverageEntry(part);
				}
			}

			rootAsm = cadDocument.GetProduct().RootAssembly;
			if (rootAsm != null && coverageTable.ContainsKey(rootAsm))
			{
				EntityStickerCoverage assemblyCoverage = LookupEntity(rootAsm);

				// The instances of the root occurrence's nodes inherit the root assembly's
				// governing argument unless they are already covered.
				foreach (var componentOccurrence in product.RootOccurrence.Nodes)
				{
					var en = componentOccurrence.Instance;
					if (!coverageTable.ContainsKey(en))
					{
						AddCmdCoverageEntry(en, assemblyCoverage.GoverningSticker, product);
					}
				}
			}

			//Append remaining instances as NoExecute
			foreach (var instance in product.Instances)
			{
				if (!coverageTable.ContainsKey(instance))
				{
					AddBlankCoverageEntry(instance);
				}
			}

			return error;
		}

		private void AddCmdCoverageEntry(ICadEntity entity, ICommandArgs args, ICadProduct product)
		{
			if (coverageTable.ContainsKey(entity))
			{
				coverageTable.Remove(entity);
			}

			// The root occurrence is stored under the root assembly key, so lookups and root
			// propagation can find it.
			if (entity == product.RootOccurrence)
			{
				entity = product.RootAssembly;
			}

			// The cast requires args to be ICadCommandArgs, and its ExecuteMode becomes the
			// entry's mode.
			coverageTable.Add(entity, new EntityStickerCoverage(args, ((ICadCommandArgs)args).ExecuteMode));
		}

		private void AddBlankCoverageEntry(ICadEntity entity)
		{
			if (coverageTable.ContainsKey(entity))
			{
				coverageTable.Remove(entity);
			}

			coverageTable.Add(entity, new EntityStickerCoverage(null, EExecuteType.ProcessNormally));
		}
	}
}
