using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

using Selmevex.Core.Framework.CommandSets;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Documents.Script;
using Selmevex.Core.Framework.Documents.Script.CommandArgs;
using Selmevex.Core.Framework.Factory;
using Selmevex.Core.Framework.Fingerprints;
using Selmevex.Core.Framework.Logging;
using Selmevex.Core.Framework.Utility;
using Selmevex.Core.Framework.Utility.Math;

namespace Selmevex.Core.Framework.Documents.Script.Commands
{
	/// <summary>
	/// Records restructure edits as fingerprint-based command args, orders them so each action runs
	/// after the actions whose outputs it consumes, then applies or reverts them against the
	/// current product.
	/// </summary>
	public class RestructureProductCmd : CadFingerprintBasedCmd, IRestructureProductCmd
	{
		public RestructureProductCmd()
			: base("Reorganize", "Reorganize", 0, 0)
		{
			base.CanExecute = true;
		}

		private ICadDocument CadDocument
		{
			get
			{
				return CoreToolkitFactory.Instance.GetCadDocument();
			}
		}

		private ICadProduct Product
		{
			get { return CadDocument.GetProduct(); }
		}

		public override ICommandOutputArgs ExecuteCommand(IScriptDocument recipe, IEnumerable<ICommandArgs> argsList, ProgressTracker progressTracker, bool refreshErrorChecking = true)
		{
			ICommandOutputArgs outputArgs = new CoreCommandOutputArgs();

			// The ordered list holds each stored action once, upstream dependencies first. Its
			// length is compared against the supplied args so that a dependency walk that dropped
			// or gained actions fails before anything touches the product.
			List<IRestructureProductCmdArgs> orderedList = BuildExecutionOrder();
			var actionsCount = argsList.Count();
			if (orderedList.Count != actionsCount)
			{
				outputArgs.ErrorMessage = "Coding error: mismatch in RestructureProductCmd";
				return outputArgs;
			}
			// This cache maps an occurrence id to its subtree. It is shared only across a run of
			// consecutive CollapseAssembly actions.
			var occurrenceIdToSubtreeMap = new Dictionary<int, ICadOccurrence[]>();

			outputArgs.Success = true;

			// Execution does not stop at the first failure. Every action is attempted, problems
			// accumulate, and the error message ends up as the last failing action's message.
			foreach (var restructureAction in orderedList.Cast<IRestructureProductCmdArgs>())
			{
				// Every non-collapse action rebuilds the occurrence tree on success, which makes
				// cached subtrees stale. Collapse only flips a flag and never rebuilds, so
				// consecutive collapses can keep reusing the cache.
				if (restructureAction.RestuctureAction != ERestructureAction.CollapseAssembly)
				{
					occurrenceIdToSubtreeMap = new Dictionary<int, ICadOccurrence[]>();
				}
				// ExecuteMode picks the direction per action, so one ordered run can mix applies
				// and reverts.
				ICommandOutputArgs outArgs = restructureAction.ExecuteMode == EExecuteType.Apply
												? ApplyAction(restructureAction, occurrenceIdToSubtreeMap)
												: RevertAction(restructureAction);
				if (!outArgs.Success)
				{
					outputArgs.Success = false;
					outputArgs.ErrorMessage = outArgs.ErrorMessage;
					outputArgs.AddProblems(outArgs.ProblemArguments);
				}
			}

			return outputArgs;
		}

		/// <summary>
		/// Create an empty RestructureProductCmdArgs object
		/// </summary>
		/// <returns></returns>
		public override ICommandArgs CreateCommandArgs()
		{
			return new RestructureProductCmdArgs(CommandName);
		}

		public override string CommandName
		{
			get
			{
				return "RestructureProductCmd";
			} 
		}

		/// <summary>
		/// Create an empty RestructureProductCmdArgs object
		/// </summary>
		/// <returns></returns>
		protected ICommandArgs CreateCollapseAssemblyCommandArgs()
		{
			// Collapse args carry a different command name from the other restructure args,
			// although they use the same args type.
			return new RestructureProductCmdArgs("CollapseAssemblyCmd");
		}

		#region Public Properties & Methods

		/// <summary>
		/// Create RestructureProductCmdArgs structure for the MoveInstanceToAssembly action and set argument fingerprints (move contents of source instance to destination assembly)
		/// </summary>
		/// <param name="sourceOccurrence"></param>
		/// <param name="destinationAssemblyOccurrence"></param>
		/// <returns></returns>
		public IRestructureProductCmdArgs CreateMoveInstanceToAssemblyArgs(ICadComponentOccurrence sourceOccurrence, ICadComponentOccurrence destinationAssemblyOccurrence)
		{
			var sourceInstance = sourceOccurrence.Instance;
			var destinationAssembly = destinationAssemblyOccurrence.DagComponent as ICadAssembly;
			// The transform is relative to the destination assembly's resolved frame, so the moved
			// contents keep their place in world space.
			Matrix4x4 zeroSumTransform = GetZeroSumTransform(sourceOccurrence, destinationAssemblyOccurrence);

			return CreateMoveInstanceToAssemblyArgs(sourceInstance, destinationAssembly, zeroSumTransform);
		}

		/// <summary>
		/// Create RestructureProductCmdArgs structure for the MoveInstanceToAssembly action and set argument fingerprints (move contents of source instance to destination assembly)
		/// </summary>
		/// <param name="instance"> </param>
		/// <param name="destinationAssembly"> </param>
		/// <param name="transform"></param>
		/// <returns></returns>
		public IRestructureProductCmdArgs CreateMoveInstanceToAssemblyArgs(ICadInstance instance, ICadAssembly destinationAssembly, Matrix4x4 transform)
		{
			var moveInstanceToAssemblyArgs = (IRestructureProductCmdArgs) CreateCommandArgs();
			moveInstanceToAssemblyArgs.RestuctureAction = ERestructureAction.MoveInstanceToAssembly;
			moveInstanceToAssemblyArgs.MoveInstanceToAssembly_InstanceFP = instance.Fingerprint as IDagEntityFingerprint;
			moveInstanceToAssemblyArgs.MoveInstanceToAssembly_DestinationAssemblyFP = destinationAssembly.Fingerprint as IDagEntityFingerprint;
			moveInstanceToAssemblyArgs.MoveInstanceToAssembly_InstanceTransform = transform;
			// The source assembly is captured now, while the instance still sits in it, so that a
			// revert can find where to put it back.
			moveInstanceToAssemblyArgs.MoveInstanceToAssembly_SourceAssemblyFP = instance.ContainerAssembly.Fingerprint as IDagEntityFingerprint;
			return moveInstanceToAssemblyArgs;
		}

		/// <summary>
		/// Is the requested instance move a legal action?
		/// Move cannot be performed when destination assembly contains the instance being moved.
		/// This would cause a cycle in the product structure.  In most cases this is not allowed.
		/// For example, it is not legal to move Instance A containing an assembly A1 into A1
		/// but it is legal to move instance A into B1 because none of A1's sub-assemblies are B1.
		/// </summary>
		/// <param name="instance"> </param>
		/// <param name="destinationAssembly">proposed destination assembly for instance</param>
		/// <returns></returns>
		public bool IsLegalMoveInstanceToAssembly(ICadInstance instance, ICadAssembly destinationAssembly)
		{
			// Only cycles are checked here. A move into the instance's current container, or any
			// other non-cyclic target, is accepted.
			bool legalMove = !IsMoveCyclical(instance, destinationAssembly);

			return legalMove;
		}

		/// <summary>
		/// Is the requested create instance a legal action?
		/// </summary>
		/// <param name="component">component to copy</param>
		/// <param name="destinationAssembly">proposed destination assembly for instance there newComponentInstance will be created</param>
		/// <returns></returns>
		private bool IsLegalCreateInstance(ICadDagComponent component, ICadAssembly destinationAssembly)
		{
			bool legalCreateInstance = true;
			var anAssembly = component as ICadAssembly;
			if (anAssembly != null)
			{
				// Instancing an assembly inside itself, or inside any assembly it contains at any
				// depth, would make the structure cyclic.
				if (destinationAssembly.Id == anAssembly.Id)
				{
					legalCreateInstance = false;
				}
				else
				{
					var containedAssemblies = GetAllInstancedAssemblies(anAssembly);
					legalCreateInstance = containedAssemblies.All(subAssy => (!(destinationAssembly.Id == subAssy.Id)));
				}
			}

			return legalCreateInstance;
		}

		/// <summary>
		/// Create RestructureProductCmdArgs structure for the CreateInstance action and set argument fingerprints (copy component and put in destination assembly)
		/// </summary>
		/// <param name="component"> </param>
		/// <param name="destinationAssembly"> </param>
		/// <returns></returns>
		public IRestructureProductCmdArgs CreateCreateInstanceArgs(ICadDagComponent component, ICadAssembly destinationAssembly)
		{
			var createInstanceArgs = (IRestructureProductCmdArgs) CreateCommandArgs();
			createInstanceArgs.RestuctureAction = ERestructureAction.CreateInstance;
			createInstanceArgs.CreateInstance_DestinationAssemblyFP = destinationAssembly.Fingerprint as IDagEntityFingerprint;
			createInstanceArgs.CreateInstance_SourceComponentFP = component.Fingerprint as IDagEntityFingerprint;
			// The destination fingerprint is built in advance and tagged with this action's id.
			// This lets later actions depend on the instance before it exists.
			createInstanceArgs.CreateInstance_DestinationInstanceFP = NextInstanceFingerprint(component, createInstanceArgs);
			return createInstanceArgs;
		}

		/// <summary>
		/// Create RestructureProductCmdArgs structure for the CopyInstanceToAssembly action and set argument fingerprints (copy contents of source instance to destination assembly)
		/// </summary>
		/// <param name="instanceOccurrence">occurrence of instance being copied</param>
		/// <param name="destinationAssemblyOccurrence">occurrence of assembly to which to copy the instance to</param>
		/// <returns></returns>
		public IRestructureProductCmdArgs CreateCopyInstanceToAssemblyArgs(ICadComponentOccurrence instanceOccurrence, ICadComponentOccurrence destinationAssemblyOccurrence)
		{
			var sourceInstance = instanceOccurrence.Instance;
			var destinationAssembly = destinationAssemblyOccurrence.DagComponent as ICadAssembly;
			var zeroSumTransform =  GetZeroSumTransform(instanceOccurrence, destinationAssemblyOccurrence);

			return CreateCopyInstanceToAssemblyArgs(sourceInstance, destinationAssembly, zeroSumTransform);
		}

		/// <summary>
		/// Create RestructureProductCmdArgs structure for the CopyInstanceToAssembly action and set argument fingerprints (copy contents of source instance to destination assembly)
		/// </summary>
		/// <param name="instance"> </param>
		/// <param name="destinationAssembly"> </param>
		/// <param name="transform"></param>
		/// <returns></returns>
		public IRestructureProductCmdArgs CreateCopyInstanceToAssemblyArgs(ICadInstance instance, ICadAssembly destinationAssembly, Matrix4x4 transform)
		{
			var copyInstanceToAssemblyArgs = (IRestructureProductCmdArgs) CreateCommandArgs();
			copyInstanceToAssemblyArgs.RestuctureAction = ERestructureAction.CopyInstanceToAssembly;
			copyInstanceToAssemblyArgs.CopyInstanceToAssembly_SourceInstanceFP = instance.Fingerprint as IDagEntityFingerprint;
			copyInstanceToAssemblyArgs.CopyInstanceToAssembly_DestinationAssemblyFP = destinationAssembly.Fingerprint as IDagEntityFingerprint;
			// The destination fingerprint is computed from the assembly's current structure, not
			// from the transform passed in. Later edits to the transform do not change this
			// fingerprint.
			copyInstanceToAssemblyArgs.CopyInstanceToAssembly_DestinationInstanceFP = ToBeCopiedInstanceFingerprint(instance, destinationAssembly, copyInstanceToAssemblyArgs) as IDagEntityFingerprint;
			copyInstanceToAssemblyArgs.CopyInstanceToAssembly_InstanceTransform = transform;
			return copyInstanceToAssemblyArgs;
		}

		/// <summary>
		/// Create RestructureProductCmdArgs structure for the ChangeInstanceToReference action and set argument fingerprints (change reference entity of instance)
		/// </summary>
		/// <param name="instance"> </param>
		/// <param name="component"> </param>
		/// <returns></returns>
		public IRestructureProductCmdArgs CreateChangeInstanceReferenceArgs(ICadInstance instance, ICadDagComponent component)
		{
			var changeInstanceRefArgs = (IRestructureProductCmdArgs) CreateCommandArgs();
			changeInstanceRefArgs.RestuctureAction = ERestructureAction.ChangeInstanceReference;
			changeInstanceRefArgs.ChangeInstanceReference_ChangedInstanceFP = instance.Fingerprint as IDagEntityFingerprint;
			changeInstanceRefArgs.ChangeInstanceReference_OriginalComponentFP = instance.ReferencedEntity.Fingerprint as IDagEntityFingerprint;
			changeInstanceRefArgs.ChangeInstanceReference_NewComponentFP = component.Fingerprint as IDagEntityFingerprint;
			return changeInstanceRefArgs;
		}

		/// <summary>
		/// Is the requested change instance reference a legal action?
		/// Create cannot be performed when the proposed changed component is an assembly containing the instance being changed.
		/// This is the condition that creates a cycle in the product structure.  In most cases this is not allowed.
		/// For example, it is not legal to change Instance A containing an assembly A1 into A1
		/// but it is legal to change instance A into B1 because none of A1's sub-assemblies are B1.
		/// </summary>
		/// <param name="instance"> </param>
		/// <param name="component">proposed new reference for instance</param>
		/// <returns></returns>
		public bool IsLegalChangeInstanceReference(ICadInstance instance, ICadDagComponent component)
		{
			bool legalMove = true;
			var assembly = component as ICadAssembly;
			if (assembly != null)
			{
				var containedInstances = GetAllInstances(assembly);
				// The check is by containment at any depth under the proposed assembly, so
				// pointing an instance at an assembly that already holds it (directly or nested)
				// is rejected.
				legalMove = !containedInstances.Contains(instance);
			}
			return legalMove;
		}

		/// <summary>
		/// Is the requested change instance reference a legal action on all the passed instances?
		/// </summary>
		/// <param name="instances"></param>
		/// <param name="component"> </param>
		/// <returns></returns>
		public bool IsLegalChangeInstanceReference(IEnumerable<ICadInstance> instances, ICadDagComponent component)
		{
			// The result is true for an empty sequence.
			return instances.All(instance => IsLegalChangeInstanceReference(instance, component));
		}

		/// <summary>
		/// Create RestructureProductCmdArgs structure for the CollapseAssemblyChildren action and set argument fingerprints (don't render components - treat as a separate bom node)
		/// </summary>
		/// <param name="assembly"></param>
		/// <returns></returns>
		public IRestructureProductCmdArgs CreateCollapseAssemblyArgs(ICadAssembly assembly)
		{
			var inlineAssemblyChildrenArgs = (IRestructureProductCmdArgs) CreateCollapseAssemblyCommandArgs();
			inlineAssemblyChildrenArgs.RestuctureAction = ERestructureAction.CollapseAssembly;
			inlineAssemblyChildrenArgs.CollapseAssembly_AssemblyFP = assembly.Fingerprint as IDagEntityFingerprint;
			return inlineAssemblyChildrenArgs;
		}

		/// <summary>
		/// Create RestructureProductCmdArgs structure for the CreateAssembly action and set argument fingerprints (create a new assembly node)
		/// </summary>
		/// <returns></returns>
		public IRestructureProductCmdArgs CreateCreateAssemblyArgs()
		{
			var createAssemblyArgs = (IRestructureProductCmdArgs) CreateCommandArgs();
			createAssemblyArgs.RestuctureAction = ERestructureAction.CreateAssembly;
			// The name carries a fresh GUID suffix, so two CreateAssembly actions never produce
			// equal fingerprints.
			createAssemblyArgs.CreateAssembly_NewAssemblyFP = NextAssemblyFingerprint("New Assembly", createAssemblyArgs) as IDagEntityFingerprint;
			return createAssemblyArgs;
		}

		/// <summary>
		/// Create RestructureProductCmdArgs structure for the CopyPart action and set argument fingerprints (create copy of original part)
		/// </summary>
		/// <param name="part"></param>
		/// <returns></returns>
		public IRestructureProductCmdArgs CreateCopyPartArgs(ICadPart part)
		{
			var copyPartArgs = (IRestructureProductCmdArgs) CreateCommandArgs();
			copyPartArgs.RestuctureAction = ERestructureAction.CopyPart;
			copyPartArgs.CopyPart_SourcePartFP = part.Fingerprint as IDagEntityFingerprint;
			copyPartArgs.CopyPart_DestinationPartFP = ToBeCopiedPartFingerprint(part, copyPartArgs) as IDagEntityFingerprint;
			return copyPartArgs;
		}

		/// <summary>
		/// Create RestructureProductCmdArgs structure for the CopyAssembly action and set argument fingerprints (create copy of source assembly, including component fingerprints for all contained instances)
		/// </summary>
		/// <param name="assembly">source assembly to be copied</param>
		/// <returns></returns>
		public IRestructureProductCmdArgs CreateCopyAssemblyArgs(ICadAssembly assembly)
		{
			var restructureCmdArgs = (IRestructureProductCmdArgs) CreateCommandArgs();
			restructureCmdArgs.RestuctureAction = ERestructureAction.CopyAssembly;
			restructureCmdArgs.CopyAssembly_SourceAssemblyFP = assembly.Fingerprint as IDagEntityFingerprint;
			restructureCmdArgs.CopyAssembly_DestinationAssemblyFP = ToBeCopiedAssemblyFingerprint(assembly, restructureCmdArgs) as IDagEntityFingerprint;
			// Instance fingerprints are listed in the order of the source assembly's Instances.
			// Apply pairs them by index with the copy's instances, so both collections must
			// enumerate in the same order.
			restructureCmdArgs.CopyAssembly_CopiedInstanceFPs = assembly.Instances.Select(instance => ToBeCopiedInstanceFingerprint(instance, assembly, restructureCmdArgs) as IDagEntityFingerprint).ToList();
			return restructureCmdArgs;
		}

		#endregion

		#region Private helper methods
		/// <summary>
		/// Take an original restrucutre command action args and find all of the command args that 
		/// create a dependent connection to the specified one
		/// </summary>
		/// <param name="restructureAction"></param>
		/// <returns></returns>
		private IEnumerable<IRestructureProductCmdArgs> SearchForMatchingActions(IRestructureProductCmdArgs restructureAction)
		{
			// Two actions match if their fingerprints are equal or if the product resolves both
			// fingerprints to the same entity. This catches actions recorded against different
			// fingerprints of one entity.
			return CommandArgsList.Cast<IRestructureProductCmdArgs>()
								  .Where(cmdArgs =>
											cmdArgs.Fingerprint.Equals(restructureAction.Fingerprint) ||
											Product.DoBothFingerprintsReferToTheSameEntity(cmdArgs.Fingerprint, restructureAction.Fingerprint))
								  .ToList();
		}

		/// <summary>
		/// Create a fingerprint with name and restructure ID for a new assembly
		/// </summary>
		/// <param name="baseName"></param>
		/// <param name="restructureArgs"></param>
		/// <returns></returns>
		private ICoreFingerprint NextAssemblyFingerprint(string baseName, IRestructureProductCmdArgs restructureArgs)
		{
			// A throwaway assembly is created only to obtain a fingerprint in the product's
			// format. It is removed again, so the product ends unchanged.
			ICadAssembly assembly;
			CreateAssembly(out assembly);
			assembly.Name = MakeNameWithGuid(baseName);
			var fingerprint = (DagEntityFingerprint) assembly.Fingerprint;
			fingerprint.ActionId = restructureArgs.ActionId;
			// DeleteComponent refuses while any instance references the component. A freshly
			// created assembly has no such instance.
			DeleteComponent(assembly);
			return fingerprint;
		}

		/// <summary>
		/// Create a fingerprint with name and restructure ID for a new instance
		/// </summary>
		/// <param name="component"></param>
		/// <param name="restructureArgs"></param>
		/// <returns></returns>
		private IDagEntityFingerprint NextInstanceFingerprint(ICadDagComponent component, IRestructureProductCmdArgs restructureArgs)
		{
			ICadInstance instance;
			// The temporary instance exists only to produce a fingerprint. It is deleted before
			// returning.
			CreateInstance(out instance);
			instance.ReferencedEntity = component;
			instance.Name = MakeNameWithGuid(component.Name);
			var fingerprint = (DagEntityFingerprint) instance.Fingerprint;
			fingerprint.ActionId = restructureArgs.ActionId;
			DeleteInstance(instance);
			return fingerprint;
		}

		/// <summary>
		/// Calculate a zero-sum transform between a given instance's global transform and another component's global transform
		/// Zero sum correctly accounts for the fact that we're moving the instance's components and thus the part's transform
		/// incorporates the transform of the instance as well as any intermediate components between the instance and the part.
		/// </summary>
		/// <param name="instanceOccurrence"></param>
		/// <param name="destinationAssemblyOccurrence"></param>
		/// <returns></returns>
		private static Matrix4x4 GetZeroSumTransform(ICadComponentOccurrence instanceOccurrence, ICadComponentOccurrence destinationAssemblyOccurrence)
		{
            // The transform maps the instance's global frame into the destination's frame:
            // instance × inverse(destination). For example, if the destination resolves to
            // identity, the result equals the instance's global transform.
            Matrix4x4 zeroSumTransform = new Matrix4x4();
			if (instanceOccurrence != null && destinationAssemblyOccurrence != null)
			{
				Matrix4x4 instanceTransform = instanceOccurrence.GetFullyResolvedTransform();
				Matrix4x4 destAssemblyTransform = destinationAssemblyOccurrence.GetFullyResolvedTransform();
				zeroSumTransform.Set(instanceTransform.Multiply(destAssemblyTransform.Inverse()));
			}
			else
			{
				// If either occurrence is missing, the identity transform is used, so the contents
				// keep their local placement.
				zeroSumTransform.SetIdentity();
			}
			return zeroSumTransform;
		}
	
		/// <summary>
		/// Create a part fingerprint to identify a new copy of a part with a new name and correct name extension.
		/// </summary>
		/// <param name="originalPart">original part you are making a copy of</param>
		/// <param name="restructureArgs"></param>
		/// <returns></returns>
		private static ICoreFingerprint ToBeCopiedPartFingerprint(ICadPart originalPart, IRestructureProductCmdArgs restructureArgs)
		{
			return new PartFingerprint(MakeNameWithGuid("Copy of " + originalPart.Name), originalPart.GeometricSignature, restructureArgs.ActionId);
		}

		/// <summary>
		/// Create a assembly fingerprint to identify a new copy of a assembly with a new name and correct name extension.
		/// </summary>
		/// <param name="originalAssembly">original assembly you are making a copy of</param>
		/// <param name="restructureArgs">restructure command args</param>
		/// <returns></returns>
		private static ICoreFingerprint ToBeCopiedAssemblyFingerprint(ICadAssembly originalAssembly, IRestructureProductCmdArgs restructureArgs)
		{
			return new AssemblyFingerprint(MakeNameWithGuid("Copy of " + originalAssembly.Name), originalAssembly.GeometricSignature, restructureArgs.ActionId);
		}

		/// <summary>
		/// Create an instance fingerprint to identify an instance to which all sub-components will be copied
		/// Instance must be transformed such that when the sub-assembly it references is copied, the copy's position will be EXACTLY the same as the original version.
		/// This is accomplished my finding the cumulative reference frame from the root for the originalInstance's referenced entity and the cumulative reference 
		/// frame from the root to the destination assembly and calculating the transform that transforms between them.  That transform must be set on
		/// the created instance's transform.
		/// </summary>
		/// <param name="originalInstance"></param>
		/// <param name="destinationAssembly">assembly being copied to an instance in</param>
		/// <param name="restructureArgs"></param>
		/// <returns></returns>
		private ICoreFingerprint ToBeCopiedInstanceFingerprint(ICadInstance originalInstance, ICadAssembly destinationAssembly, IRestructureProductCmdArgs restructureArgs)
		{
			// The first occurrence found is used. When a component occurs several times, the
			// result depends on occurrence order.
			var transform = GetZeroSumTransform(FindFirstOccurrence(originalInstance.ReferencedEntity), FindFirstOccurrence(destinationAssembly));
			// Only the first two rows and the translation go into the signature. The third axis is
			// treated as derivable from the first two.
			var transformSignature = new CadGeometricSignature(new Vector3d(transform.M11, transform.M12, transform.M13), new Vector3d(transform.M21, transform.M22, transform.M23), transform.GetTranslate());
			return new InstanceFingerprint(((InstanceFingerprint) originalInstance.Fingerprint).ComponentFingerprint, MakeNameWithGuid(originalInstance.Name), transformSignature, restructureArgs.ActionId);
		}

		/// <summary>
		/// This tests for existence of the action by address, but does not test for equivalency
		/// To test for equivalency call SearchForMatchingActions first then use the comparison returned, not that passed to SearchForMatchingActions.
		/// </summary>
		/// <param name="restructureAction"></param>
		/// <returns></returns>
		private bool CommandArgsAlreadyExist(IRestructureProductCmdArgs restructureAction)
		{
			// Contains compares by reference, so an equivalent but separate args object is not
			// found here.
			return CommandArgsList.Contains(restructureAction);
		}
		#endregion

		#region Core Framework functions that execute RestructureCommands and validate for correctness.
		/// <summary>
		/// Revert an action to the state prior to action being applied
		/// </summary>
		/// <param name="restructureAction"></param>
		/// <returns></returns>
		public ICommandOutputArgs RevertAction(IRestructureProductCmdArgs restructureAction)
		{
			ICommandOutputArgs cmdArgs = new CoreCommandOutputArgs();
			// A revert is only meaningful for an action held in this command's list. Without one,
			// the result carries Success false.
			if (!CommandArgsAlreadyExist(restructureAction))
			{
				cmdArgs.ErrorMessage = "Restructure action does not exist";
				return cmdArgs;
			}
			cmdArgs.Success = true;
			IOutputArgs result;
			ICadAssembly destinationAssembly, sourceAssembly, newAssembly, assembly;
			ICadInstance instance, newInstance;
			ICadPart copiedPart, part;
			ICadDagComponent newComponent, originalComponent;
			switch (restructureAction.RestuctureAction)
			{
				case ERestructureAction.MoveInstanceToAssembly:
					// The out parameters are bound in the reverse order from ApplyAction. Here
					// destinationAssembly receives the assembly the instance came from, so the
					// instance moves back to its original assembly.
					result = restructureAction.QueryMoveInstanceToAssembly(out destinationAssembly, out instance, out sourceAssembly);
					if (CheckStatus(cmdArgs, result, restructureAction))
					{
						// The inverse of the stored transform undoes the transform that apply set.
						Matrix4x4 zeroSumTransform = restructureAction.MoveInstanceToAssembly_InstanceTransform.Inverse();
						result = MoveInstanceToAssembly(instance, destinationAssembly, zeroSumTransform);
						CheckStatus(cmdArgs, result, restructureAction);
					}
					break;
				case ERestructureAction.CopyInstanceToAssembly:
					// A copy or create is reverted by deleting the instance it produced. If the
					// fingerprint no longer binds, the failure is left as RebindFingerprint
					// recorded it in cmdArgs.
					var destInstance = CadCommand.RebindFingerprint(restructureAction.CopyInstanceToAssembly_DestinationInstanceFP, CadDocument, restructureAction, ref cmdArgs) as ICadInstance;
					if (destInstance != null)
					{
						result = DeleteInstance(destInstance);
						CheckStatus(cmdArgs, result, restructureAction);
					}
					break;
				case ERestructureAction.CreateInstance:
					newInstance = CadCommand.RebindFingerprint(restructureAction.CreateInstance_DestinationInstanceFP, CadDocument, restructureAction, ref cmdArgs) as ICadInstance;
					if (newInstance != null)
					{
						result = DeleteInstance(newInstance);
						CheckStatus(cmdArgs, result, restructureAction);
					}
					break;
				case ERestructureAction.CreateAssembly:
					result = restructureAction.QueryCreateAssembly(out newAssembly);
					if (CheckStatus(cmdArgs, result, restructureAction))
					{
						result = DeleteComponent(newAssembly);
						CheckStatus(cmdArgs, result, restructureAction);
					}

					break;
				case ERestructureAction.CopyPart:
					result = restructureAction.QueryCopyPart(out copiedPart, out part);
					if (CheckStatus(cmdArgs, result, restructureAction))
					{
						result = DeleteComponent(part);
						CheckStatus(cmdArgs, result, restructureAction);
					}
					break;
				case ERestructureAction.CopyAssembly:
					result = restructureAction.QueryCopyAssembly(out sourceAssembly, out assembly);
					if (CheckStatus(cmdArgs, result, restructureAction))
					{
						result = DeleteComponent(assembly);
						CheckStatus(cmdArgs, result, restructureAction);
					}
					break;
				case ERestructureAction.ChangeInstanceReference:
					result = restructureAction.QueryChangeInstanceReference(out instance, out originalComponent, out newComponent);
					if (CheckStatus(cmdArgs, result, restructureAction))
					{
						result = ChangeInstanceReference(instance, originalComponent);
						CheckStatus(cmdArgs, result, restructureAction);
					}
					break;
				case ERestructureAction.CollapseAssembly:
					result = restructureAction.QueryCollapseAssembly(out assembly);
					if (CheckStatus(cmdArgs, result, restructureAction))
					{
						// Clearing the flag reverses a collapse. The structure was never changed,
						// so clearing the flag is all that needs undoing.
						result = SetCollapseFlag(assembly, false);
						CheckStatus(cmdArgs, result, restructureAction);
					}
					break;
				default:
					throw new NotImplementedException();
			}
			// The occurrence tree is rebuilt only after a successful revert, so a failure leaves
			// the tree as it was before the revert.
			if (cmdArgs.Success)
			{
				Product.RebuildOccurrenceTree();
			}
			return cmdArgs;
		}

		/// <summary>
		/// Apply an action to the product.
		/// </summary>
		/// <param name="restructureAction"></param>
		/// <param name="occurrenceIdToSubTreeMap"></param>
		/// <returns></returns>
		public ICommandOutputArgs ApplyAction(IRestructureProductCmdArgs restructureAction, Dictionary<int, ICadOccurrence[]> occurrenceIdToSubTreeMap)
		{
			Dictionary<ICadEntity, List<EntityUsage>> usages;
			ICommandOutputArgs cmdArgs = new CoreCommandOutputArgs();
			cmdArgs.Success = true;
			IOutputArgs result;
			ICadProduct product = Product;
			bool rebuildData = false;
			ICadAssembly destinationAssembly, sourceAssembly;
			ICadInstance instance;
			ICadDagComponent originalComponent, newComponent;
			switch (restructureAction.RestuctureAction)
			{
				case ERestructureAction.MoveInstanceToAssembly:
					rebuildData = true;
					result = restructureAction.QueryMoveInstanceToAssembly(out sourceAssembly, out instance, out destinationAssembly);
					if (CheckStatus(cmdArgs, result, restructureAction))
					{
						Matrix4x4 zeroSumTransform = restructureAction.MoveInstanceToAssembly_InstanceTransform;
						result = MoveInstanceToAssembly(instance, destinationAssembly, zeroSumTransform);
						CheckStatus(cmdArgs, result, restructureAction);
					}
					break;
				case ERestructureAction.CopyInstanceToAssembly:
					rebuildData = true;
					ICadInstance sourceInstance = CadCommand.RebindFingerprint(restructureAction.CopyInstanceToAssembly_SourceInstanceFP, CadDocument, restructureAction, ref cmdArgs) as ICadInstance;
					if (sourceInstance != null)
					{
						ICadAssembly destAssembly = CadCommand.RebindFingerprint(restructureAction.CopyInstanceToAssembly_DestinationAssemblyFP, CadDocument, restructureAction, ref cmdArgs) as ICadAssembly;
						if (destAssembly != null)
						{
							ICadInstance queriedSourceInstance;
							// The query result is not checked for success. Only a null existing
							// instance matters here: an action that was already applied is skipped
							// rather than duplicated.
							restructureAction.QueryCopyInstanceToAssembly(out queriedSourceInstance, out sourceAssembly, out instance);
							if (instance == null)
							{
								Matrix4x4 zeroSumTransform = restructureAction.CopyInstanceToAssembly_InstanceTransform;
								result = CopyInstanceToAssembly(sourceInstance, destAssembly, zeroSumTransform, out instance);
								if (CheckStatus(cmdArgs, result, restructureAction))
								{
									// The precomputed fingerprint's name and signature are stamped
									// on the new instance, so later actions that rebind by that
									// fingerprint find this instance.
									instance.Name = restructureAction.CopyInstanceToAssembly_DestinationInstanceFP.Name;
									instance.GeometricSignature = restructureAction.CopyInstanceToAssembly_DestinationInstanceFP.Signature;
									instance.PublishedName = "Instance of " + sourceInstance.ReferencedEntity.PublishedName;
									instance.ActionId = restructureAction.ActionId;
								}
							}
						}
					}
					break;
				case ERestructureAction.CreateInstance:
					rebuildData = true;
					ICadDagComponent sourceComponent = CadCommand.RebindFingerprint(restructureAction.CreateInstance_SourceComponentFP, CadDocument, restructureAction, ref cmdArgs) as ICadDagComponent;
					if (sourceComponent != null)
					{
						destinationAssembly = CadCommand.RebindFingerprint(restructureAction.CreateInstance_DestinationAssemblyFP, CadDocument, restructureAction, ref cmdArgs) as ICadAssembly;
						if (destinationAssembly != null)
						{
							// If the instance already exists, nothing is created. This makes
							// applying the same action again a no-op.
							restructureAction.QueryCreateInstance(out originalComponent, out sourceAssembly, out instance);
							if (instance == null)
							{
								result = CreateInstance(sourceComponent, destinationAssembly, out instance);
								if (CheckStatus(cmdArgs, result, restructureAction))
								{
									instance.Name = restructureAction.CreateInstance_DestinationInstanceFP.Name;
									instance.GeometricSignature = restructureAction.CreateInstance_DestinationInstanceFP.Signature;
									instance.PublishedName = "Instance of " + sourceComponent.PublishedName;
									instance.ActionId = restructureAction.ActionId;
								}
							}
						}
					}
					break;
				case ERestructureAction.CreateAssembly:
				{
					rebuildData = true;
					ICadAssembly newAssembly;
					restructureAction.QueryCreateAssembly(out newAssembly);
					// If the assembly described by the fingerprint already exists, it is kept
					// rather than created a second time.
					if (newAssembly == null)
					{
						result = CreateAssembly(out newAssembly);
						if (CheckStatus(cmdArgs, result, restructureAction))
						{
							newAssembly.Name = restructureAction.CreateAssembly_NewAssemblyFP.Name;
							newAssembly.GeometricSignature = restructureAction.CreateAssembly_NewAssemblyFP.Signature;
							newAssembly.PublishedName = NewAssemblyPublishedName();
							newAssembly.ActionId = restructureAction.ActionId;
						}
					}
				}   
					break;
				case ERestructureAction.CopyPart:
					rebuildData = true;
					var copySourcePart = CadCommand.RebindFingerprint(restructureAction.CopyPart_SourcePartFP, CadDocument, restructureAction, ref cmdArgs) as ICadPart;
					if (copySourcePart != null)
					{
						ICadPart copiedPart, sourcePart;
						restructureAction.QueryCopyPart(out copiedPart, out sourcePart);
						// The test is on the second out value from QueryCopyPart. A part is copied
						// only when that value is null.
						if (sourcePart == null)
						{
                            product.CopyCadPart(copySourcePart, restructureAction.CopyPart_DestinationPartFP.Name, CopyOfPublishedName(copySourcePart.PublishedName, EntityType.Part), restructureAction.ActionId, false);
						}
					}
					break;
				case ERestructureAction.CopyAssembly:
					rebuildData = true;
					var copySourceAssembly = CadCommand.RebindFingerprint(restructureAction.CopyAssembly_SourceAssemblyFP, CadDocument, restructureAction, ref cmdArgs) as ICadAssembly;
					if (copySourceAssembly != null)
					{
						ICadAssembly copiedAssembly;
						restructureAction.QueryCopyAssembly(out sourceAssembly, out copiedAssembly);
						if (copiedAssembly == null)
						{
							ICadAssembly newCopiedAssembly;
							result = CopyAssembly(copySourceAssembly, out newCopiedAssembly);
							if (CheckStatus(cmdArgs, result, restructureAction))
							{
								newCopiedAssembly.Name = restructureAction.CopyAssembly_DestinationAssemblyFP.Name;
								newCopiedAssembly.GeometricSignature = copySourceAssembly.GeometricSignature;
								newCopiedAssembly.PublishedName = CopyOfPublishedName(copySourceAssembly.PublishedName, copySourceAssembly.TypeOfEntity);
								newCopiedAssembly.ActionId = restructureAction.ActionId;
								// The copy's instances receive the precomputed fingerprints by
								// position. Extra instances beyond the list still get the action
								// id, but keep the names from the copy.
								var fpCount = restructureAction.CopyAssembly_CopiedInstanceFPs.Count;
								var i = 0;
								foreach (var cadInstance in newCopiedAssembly.Instances)
								{
									cadInstance.ActionId = restructureAction.ActionId;
									if (i < fpCount)
									{
										var fp = restructureAction.CopyAssembly_CopiedInstanceFPs[i];
										cadInstance.Name = fp.Name;
										cadInstance.GeometricSignature = fp.Signature;
									}
									++i;
								}
							}
						}
					}
					break;
				case ERestructureAction.ChangeInstanceReference:
					rebuildData = true;
					result = restructureAction.QueryChangeInstanceReference(out instance, out originalComponent, out newComponent);
					if (CheckStatus(cmdArgs, result, restructureAction))
					{
						result = ChangeInstanceReference(instance, newComponent);
						CheckStatus(cmdArgs, result, restructureAction);
					}
					break;
				case ERestructureAction.CollapseAssembly:
				{
					ICadAssembly assembly;
					result = restructureAction.QueryCollapseAssembly(out assembly);
					if (CheckStatus(cmdArgs, result, restructureAction))
					{
						// Collapsing is refused while any occurrence in the subtree is in use.
						// Usages under collapse views that are allowed are ignored by the product
						// query.
						var childOccurrences = assembly.Occurrences.Cast<ICadAssemblyOccurrence>().ToArray();
						usages = product.GetOccurrenceUsagesIgnoringLegalCollapseViewsUnderSpecifiedAssemblyOccurrences(childOccurrences, occurrenceIdToSubTreeMap);
						if (childOccurrences.Any(occurrence => occurrence.GetSubtreeOccurrences(occurrenceIdToSubTreeMap).OfType<ICadComponentOccurrence>().Any(usages.ContainsKey)))
						{
							string usageText = GetUsageText(childOccurrences, usages);
							string problemMessage = "Assembly '" + assembly.PublishedName + "' cannot be collapsed because the child occurrence(s) are in use in the following places:\n" + usageText;
							// On the server, the refusal is also logged at information level,
							// because no user sees the problem list directly.
							if (ApplicationInfo.IsServer())
							{
								Log.Log(LoggingLevel.Information, "info", problemMessage);
							}
							result = new CoreOutputArgs { Success = false, ErrorMessage = problemMessage };
							CheckStatus(cmdArgs, result, restructureAction);
						}
						else
						{
							result = SetCollapseFlag(assembly, true);
							CheckStatus(cmdArgs, result, restructureAction);
						}
					}

				}
					break;
				default:
					throw new NotImplementedException();
			}
			// A collapse leaves rebuildData false, because the flag does not change the occurrence
			// tree.
			if (rebuildData && cmdArgs.Success)
			{
				product.RebuildOccurrenceTree();
			}
			return cmdArgs;
		}

		private static string GetUsageText(IEnumerable<ICadAssemblyOccurrence> assemblyOccurrences, Dictionary<ICadEntity, List<EntityUsage>> usages)
		{
			string usageText = "";
			// Dictionary keys remove duplicate usages, so a view reached through several
			// occurrences is listed only once.
			var usageDictionary = new Dictionary<EntityUsage, bool>();
			foreach (ICadAssemblyOccurrence assembly in assemblyOccurrences)
			{
				foreach (ICadOccurrence entity in assembly.GetSubtreeOccurrences())
				{
					List<EntityUsage> u;
					usages.TryGetValue(entity, out u);
					if (u != null)
					{
						foreach (EntityUsage usage in u)
						{
							usageDictionary[usage] = true;
						}
					}
				}
			}
			var usageList = usageDictionary.Keys.ToArray();
			for (var i = 0; i < usageList.Length; ++i)
			{
				EntityUsage usage = usageList[i];
				// Every usage type other than View is reported as an animation frame. Lines are
				// joined with newlines, with no trailing newline.
				usageText = usageText + string.Format("{0} '{1}'", usage.UsageType == EntityUsageType.View ? "View" : "Animation Frame", usage.UsageDescription);
				if (i < usageList.Length - 1)
				{
					usageText += "\n";
				}
			}
			return usageText;
		}
		
		/// <summary>
		/// Create a unique new assembly name
		/// </summary>
		/// <returns></returns>
		private string NewAssemblyPublishedName()
		{
			string newName;
			var number = 1;
			var formatProvider = CultureInfo.InvariantCulture;
			// Numbers are tried from 1 upward, and the first free one is returned. For example, if
			// "New Assembly 1" and "New Assembly 2" are taken, the result is "New Assembly 3".
			do
			{
				newName = string.Format(formatProvider, "New Assembly {0}", number);
				++number;
			} while (!IsPublishedNameUnique(newName, EntityType.Assembly));
			return newName;
		}

		/// <summary>
		/// Create a unique name for the copied item using the copy of format
		/// </summary>
		/// <returns></returns>
		private string CopyOfPublishedName(string originalPublishedName, EntityType entityType)
		{
			int copyNumber = 1;
			string basePublishedName = originalPublishedName;
			string unversionedBasePublishedName = basePublishedName;
			// An existing " copy N" suffix is stripped so that copies of copies keep counting,
			// rather than stacking "copy" onto the name. If parsing fails, the whole name is kept
			// as the base and counting starts at 1.
			var copyOfPosition = basePublishedName.LastIndexOf(" copy ", StringComparison.Ordinal);
			if (copyOfPosition != -1)
			{
				// the orginalPublishedName containing a " copy #" - try to get the "#"
				try
				{
					copyNumber = int.Parse(basePublishedName.Substring(copyOfPosition + " copy ".Length), CultureInfo.InvariantCulture);
					unversionedBasePublishedName = basePublishedName.Substring(0, copyOfPosition);
				}
				catch
				{
				}
			}
			// unused number - try it!
			string newName;
			// The loop always adds " copy N" and stops at the first N that no entity of this type
			// already uses.
			do
			{
				newName = unversionedBasePublishedName + " copy " + copyNumber.ToString();
				++copyNumber;
			} while (!IsPublishedNameUnique(newName, entityType));
			return newName;
		}

		/// <summary>
		/// Test to see if a Published Name is already in the Product
		/// </summary>
		/// <param name="publishedName"></param>
		/// <param name="entityType"> </param>
		/// <returns></returns>
		private bool IsPublishedNameUnique(string publishedName, EntityType entityType)
		{

			if (entityType == EntityType.Assembly) // is it an assembly?
			{
				// The comparison is ordinal and case-sensitive. Entity types without a branch here
				// are always treated as unique.
				return Product.Assemblies.All(assembly => !assembly.PublishedName.Equals(publishedName));
			}

			if (entityType == EntityType.Part) // is it a part?
			{
				return Product.Parts.All(part => !part.PublishedName.Equals(publishedName));
			}

			if (entityType == EntityType.Instance) // is it an instance?
			{
				return Product.Instances.All(instance => !instance.PublishedName.Equals(publishedName));
			}

			return true;
		}

		/// <summary>
		/// Check the result of a restructure action for success and update problem list as needed.
		/// When the check fails, the level of error is always Fatal.
		/// </summary>
		/// <param name="outArgs"></param>
		/// <param name="result"></param>
		/// <param name="restructureAction"></param>
		/// <returns></returns>
		private bool CheckStatus(ICommandOutputArgs outArgs, IOutputArgs result, IRestructureProductCmdArgs restructureAction)
		{
			// Failures overwrite the error message, so only the most recent one remains. Every
			// failure adds a Fatal problem tagged with the action id.
			if (!result.Success)
			{
				outArgs.Success = result.Success;
				outArgs.ErrorMessage = result.ErrorMessage;
				outArgs.AddProblem(new CommandArgumentProblems(restructureAction.ActionId, CommandName, GetRestructureTargetName(restructureAction), ECommandErrorClassification.Fatal, outArgs.ErrorMessage));
			}
			return result.Success;
		}

		/// <summary>
		/// Return the name of the item being restructured depending on the what type of restructure it is
		/// </summary>
		/// <param name="action"></param>
		/// <returns></returns>
		private static string GetRestructureTargetName(IRestructureProductCmdArgs action)
		{
			switch (action.RestuctureAction)
			{
				case ERestructureAction.MoveInstanceToAssembly:
					return action.MoveInstanceToAssembly_InstanceFP.GetTargetName();
				case ERestructureAction.CreateInstance:
					return action.CreateInstance_DestinationInstanceFP.GetTargetName();
				case ERestructureAction.CopyInstanceToAssembly:
					return action.CopyInstanceToAssembly_DestinationInstanceFP.GetTargetName();
				case ERestructureAction.ChangeInstanceReference:
					return action.ChangeInstanceReference_ChangedInstanceFP.GetTargetName();
				case ERestructureAction.CollapseAssembly:
					return action.CollapseAssembly_AssemblyFP.GetTargetName();
				case ERestructureAction.CreateAssembly:
					return action.CreateAssembly_NewAssemblyFP.GetTargetName();
				case ERestructureAction.CopyPart:
					return action.CopyPart_DestinationPartFP.GetTargetName();
				case ERestructureAction.CopyAssembly:
					return action.CopyAssembly_DestinationAssemblyFP.GetTargetName();
			}
			// An action type without a case yields an empty target name.
			return "";
		}
		
		/// <summary>
		/// Check for equivalent and dependent actions resident within the collection, optimize simple cases and append if warranted	
		/// 		This function looks at the action being added and detects when an operation is identical 
		/// 		to what has already been applied.  There are specific rules about how this happens.
		/// 		
		/// 		CASE 1A - you apply a MoveInstance to an Instance that you have already moved - replace the destination Assembly of the command you already have with the new destination for that instance.
		/// 			   A ---> B11
		/// 						|
		/// 						|
		/// 						B21 
		/// 
		///                         translates to
		/// 
		/// 			   A ---> B21
		/// 						|
		/// 						|
		/// 						B11
		/// 						
		/// 		
		/// 		CASE 1B - You apply a another change instance reference action to the same instance
		/// 
		/// 			   A ---> B11
		/// 
		///                         translates to
		/// 
		/// 			   A ---> B21
		/// 
		/// 		CASE 1C - You apply a move instance to an instance that you have already copied - repositions the copied instance with modified transform
		/// 
		/// 			   A ---> B11
		/// 
		///                         translates to
		/// 
		/// 			   A ---> B21
		/// 
		/// 		CASE 2 - None of the above - just append it to the list (restructureAction cmd args)
		/// </summary>

		public override ICommandOutputArgs AppendAction(ICommandArgs action)
		{
			var restructureAction = action as IRestructureProductCmdArgs;
			ICommandOutputArgs cmdArgs = new CoreCommandOutputArgs();

			// Exact same action is in the command list
			if (CommandArgsAlreadyExist(restructureAction))
			{
				cmdArgs.ErrorMessage = "Restructure action already exists in list";
				return cmdArgs;
			}

			cmdArgs.Success = true;
			var addCmdArgs = true;

			// loop thru existing cmdArgs finding compatible actions
			// if you find a compatible one, replace it - return
			// else add to list at the end
			foreach (var sharedReferencesCmdArgs in SearchForMatchingActions(restructureAction))
			{
				switch (sharedReferencesCmdArgs.RestuctureAction)
				{
					// A second move of an already-moved instance retargets the existing move in
					// place, so a single move reaches the final destination.
					case ERestructureAction.MoveInstanceToAssembly:
						if (restructureAction.RestuctureAction == sharedReferencesCmdArgs.RestuctureAction)
						{
							addCmdArgs = false;
							sharedReferencesCmdArgs.MoveInstanceToAssembly_DestinationAssemblyFP = restructureAction.MoveInstanceToAssembly_DestinationAssemblyFP;
							sharedReferencesCmdArgs.MoveInstanceToAssembly_InstanceTransform.Set(restructureAction.MoveInstanceToAssembly_InstanceTransform);
						}
						break;
					case ERestructureAction.ChangeInstanceReference:
						if (restructureAction.RestuctureAction == sharedReferencesCmdArgs.RestuctureAction)
						{
							addCmdArgs = false;
							sharedReferencesCmdArgs.ChangeInstanceReference_NewComponentFP = restructureAction.ChangeInstanceReference_NewComponentFP;
						}
						break;
					// Moving a copy that has not run yet retargets the copy itself, so the copy
					// lands at the move's destination and no separate move is recorded.
					case ERestructureAction.CopyInstanceToAssembly:
						if (restructureAction.RestuctureAction == ERestructureAction.MoveInstanceToAssembly)
						{
							addCmdArgs = false;
							sharedReferencesCmdArgs.CopyInstanceToAssembly_DestinationAssemblyFP = restructureAction.MoveInstanceToAssembly_DestinationAssemblyFP;
							sharedReferencesCmdArgs.CopyInstanceToAssembly_InstanceTransform.Set(restructureAction.MoveInstanceToAssembly_InstanceTransform);
						}
						break;
				}
			}

			// if we didn't find an existing matching command, add the new command and rebuild dependency list
			if (addCmdArgs)
			{
				AddCommandArgsToList(restructureAction);
			}

			// Inputs and outputs are recomputed after every append, because retargeting can change
			// which fingerprints an action reads or writes.
			CalculateInputsAndOutputs();

			return cmdArgs;
		}

		/// <summary>
		/// Find which CmdArgs' outputs this restructure is dependent on
		/// </summary>
		/// <param name="restructureAction"></param>
		/// <returns></returns>
		private IEnumerable<IRestructureProductCmdArgs> GetRequiredInputs(IRestructureProductCmdArgs restructureAction)
		{
			List<IRestructureProductCmdArgs> inputCmds = new List<IRestructureProductCmdArgs>();
			foreach (var input in restructureAction.Inputs)
			{
				foreach (var cmdArgs in CommandArgsList.Cast<IRestructureProductCmdArgs>())
				{
					// An action is never listed as its own input. Duplicates are dropped, so each
					// supplier appears once.
					if (!cmdArgs.Equals(restructureAction) && cmdArgs.Outputs.Contains(input) && !inputCmds.Contains(cmdArgs))
					{
						inputCmds.Add(cmdArgs);
					}
				}
			}
			return inputCmds;
		}

		/// <summary>
		/// Find which CmdArgs' are dependent on my outputs
		/// </summary>
		/// <param name="restructureAction"></param>
		/// <returns></returns>
		private IEnumerable<IRestructureProductCmdArgs> GetDependentOutputs(IRestructureProductCmdArgs restructureAction)
		{
			List<IRestructureProductCmdArgs> outputCmds = new List<IRestructureProductCmdArgs>();
			foreach (var output in restructureAction.Outputs)
			{
				foreach (var cmdArgs in CommandArgsList.Cast<IRestructureProductCmdArgs>())
				{
					if (!cmdArgs.Equals(restructureAction) && cmdArgs.Inputs.Contains(output) && !outputCmds.Contains(cmdArgs))
					{
						outputCmds.Add(cmdArgs);
					}
				}
			}
			return outputCmds;
		}

		/// <summary>
		/// Get all the outputs outputs our action depends on
		/// </summary>
		/// <param name="restructureAction"></param>
		/// <returns></returns>
		public List<IRestructureProductCmdArgs> GetUpstreamDependencies(IRestructureProductCmdArgs restructureAction)
		{
			// Dependencies are recalculated on every call, so the result reflects the current
			// state of the args after any edits.
			CalculateInputsAndOutputs();
			var dependents = new List<IRestructureProductCmdArgs>();
			AppendUpstreamDependencies(restructureAction, dependents);
			return dependents;
		}

		/// <summary>
		/// Get all the outputs that depend on our action
		/// </summary>
		/// <param name="restructureAction"></param>
		/// <returns></returns>
		public List<IRestructureProductCmdArgs> GetDownstreamDependencies(IRestructureProductCmdArgs restructureAction)
		{
			CalculateInputsAndOutputs();
			var dependents = new List<IRestructureProductCmdArgs>();
			AppendDownstreamDependencies(restructureAction, dependents);
			return dependents;
		}
		
		/// <summary>
		/// Append all upstream inputs to CmdArgs that the specified action depends on.
		/// </summary>
		/// <param name="restructureAction"></param>
		/// <param name="dependentsList"></param>
		private void AppendUpstreamDependencies(IRestructureProductCmdArgs restructureAction, ICollection<IRestructureProductCmdArgs> dependentsList)
		{
			// Recursion runs through every upstream action even when it is already listed. The
			// list still holds each action only once.
			foreach (var inputCmds in GetRequiredInputs(restructureAction))
			{
				if (!dependentsList.Contains(inputCmds))
				{
					dependentsList.Add(inputCmds);
				}

				AppendUpstreamDependencies(inputCmds, dependentsList);
			}
		}

		/// <summary>
		/// Append all downstream inputs to CmdArgs that depend on the specified action
		/// </summary>
		/// <param name="restructureAction"></param>
		/// <param name="dependentsList"></param>
		private void AppendDownstreamDependencies(IRestructureProductCmdArgs restructureAction, ICollection<IRestructureProductCmdArgs> dependentsList)
		{
			foreach (var outputCmds in GetDependentOutputs(restructureAction))
			{
				if (!dependentsList.Contains(outputCmds))
				{
					dependentsList.Add(outputCmds);
				}

				AppendDownstreamDependencies(outputCmds, dependentsList);
			}
		}

		/// <summary>
		/// Tag command args with with all their inputs & outputs by Fingerprint
		/// </summary>
		private void CalculateInputsAndOutputs()
		{
			foreach (var args in CommandArgsList)
			{
				((RestructureProductCmdArgs) args).CalculateInputsAndOutputs();
			}
		}

		/// <summary>
		/// Compose the execution order based on fingerprint input/output dependency
		/// </summary>
		/// <returns></returns>
		private List<IRestructureProductCmdArgs> BuildExecutionOrder()
		{
			var orderedList = new List<IRestructureProductCmdArgs>();

			foreach (var restructureAction in CommandArgsList.Cast<IRestructureProductCmdArgs>())
			{
				AppendDependenciesThenAction(restructureAction, orderedList);
			}

			return orderedList;
		}

		/// <summary>
		/// Top down and bottom up tracing of an action's inputs and outputs guided by fingerprint input/output dependency
		/// </summary>
		/// <param name="restructureAction"></param>
		/// <param name="orderedList"></param>
		private void AppendDependenciesThenAction(IRestructureProductCmdArgs restructureAction, ICollection<IRestructureProductCmdArgs> orderedList)
		{
			// Upstream actions are placed first and recursively, and each action is added only
			// once. The result is a dependency-respecting order that starts from list order.
			foreach (var dependencyAction in GetUpstreamDependencies(restructureAction))
			{
				AppendDependenciesThenAction(dependencyAction, orderedList);
			}

			if (!orderedList.Contains(restructureAction))
			{
				orderedList.Add(restructureAction);
			}
		}
		/// <summary>
		/// Make a new unique name by removing any existing GUID extension and appending a new 32 digit hex GUID.
		/// The GUID is placed at the end with a period as separator.
		/// </summary>
		/// <param name="baseName"></param>
		/// <returns></returns>
		private static string MakeNameWithGuid(string baseName)
		{
			// a guid without dashes (32) and insert a period
			string guidExtension = Guid.NewGuid().ToString("N");
			// remove any existing guid with a hex guid and a period separator
			return RemoveGuidExtension(baseName) + "." + guidExtension;
		}

		/// <summary>
		/// Remove any existing guid from the back of the name - where it is preceded by a period (the separator), + 32 typical length for a hex guid
		/// </summary>
		/// <param name="originalBaseName"></param>
		/// <returns></returns>
		private static string RemoveGuidExtension(string originalBaseName)
		{
			var result = originalBaseName;
			// A name counts as suffixed only if it is longer than 32 characters and has a period
			// 33 characters from the end. For example, "Bolt." plus 32 hex digits has length 37,
			// and index 4 is the period, so the result is "Bolt".
			if (originalBaseName.Length > 32)
			{
				var shortenedlength = originalBaseName.Length - 32 - 1;
				var c = originalBaseName[shortenedlength];
				if (c == '.') // make sure there is a period
				{
					result = originalBaseName.Substring(0, shortenedlength);
				}
			}
			return result;
		}
		/// <summary>
		/// Move the contents of instance into the destination assembly
		/// </summary>
		/// <param name="instance"></param>
		/// <param name="destinationAssembly"></param>
		/// <param name="zeroSumTransform"> </param>
		/// <returns></returns>
		private IOutputArgs MoveInstanceToAssembly(ICadInstance instance, ICadAssembly destinationAssembly, Matrix4x4 zeroSumTransform)
		{
			// Copies use the same cycle test as moves. Placing an instance inside an assembly it
			// contains would loop in either case.
			if (!IsLegalMoveInstanceToAssembly(instance, destinationAssembly))
			{
				return CoreOutputArgs.Fail("Illegal MoveInstanceToAssembly");
			}
			var originalAssembly = instance.ContainerAssembly;
			// The transform is set before re-parenting, so the instance is placed in the
			// destination already positioned.
			instance.SetTransform(zeroSumTransform);
			originalAssembly.RemoveInstance(instance);
			destinationAssembly.AddInstance(instance);
			return CoreOutputArgs.Succeed();
		}

		/// <summary>
		/// Copy the instance into the destination assembly
		/// </summary>
		/// <param name="instance"></param>
		/// <param name="destinationAssembly"></param>
		/// <param name="zeroSumTransform"> </param>
		/// <param name="newInstance"> </param>
		/// <returns></returns>
		private IOutputArgs CopyInstanceToAssembly(ICadInstance instance, ICadAssembly destinationAssembly, Matrix4x4 zeroSumTransform, out ICadInstance newInstance)
		{
			newInstance = null;
			if (!IsLegalMoveInstanceToAssembly(instance, destinationAssembly))
			{
				return CoreOutputArgs.Fail("Illegal CopyInstanceToAssembly");
			}
			newInstance = Product.CreateCadInstance();
			newInstance.ReferencedEntity = instance.ReferencedEntity;
			// The later SetTransform replaces this one. The instance ends up with the zero-sum
			// transform.
			newInstance.SetTransform(instance.Transform);
			newInstance.Name = instance.Name;
			newInstance.PublishedName = instance.PublishedName;
			newInstance.SetTransform(zeroSumTransform);
			destinationAssembly.AddInstance(newInstance);
			return CoreOutputArgs.Succeed();
		}

		/// <summary>
		/// Change the referenced entity of an instance  
		/// </summary>
		/// <param name="instance"></param>
		/// <param name="newComponent">new reference for instance</param>
		/// <returns></returns>
		private IOutputArgs ChangeInstanceReference(ICadInstance instance, ICadDagComponent newComponent)
		{
			if (!IsLegalChangeInstanceReference(instance, newComponent))
			{
				return CoreOutputArgs.Fail("Illegal ChangeInstanceReference");
			}
			instance.ReferencedEntity = newComponent;
			return CoreOutputArgs.Succeed();
		}

		/// <summary>
		/// Create a new assembly  
		/// </summary>
		/// <param name="newAssembly"></param>
		/// <returns></returns>
		private IOutputArgs CreateAssembly(out ICadAssembly newAssembly)
		{
			newAssembly = Product.CreateCadAssembly();
			return CoreOutputArgs.Succeed();
		}


		/// <summary>
		/// Copy an existing assembly  
		/// </summary>
		/// <param name="originalAssembly"></param>
		/// <param name="newAssembly"></param>
		/// <returns></returns>
		private IOutputArgs CopyAssembly(ICadAssembly originalAssembly, out ICadAssembly newAssembly)
		{
			newAssembly = Product.CopyOriginalAssembly(originalAssembly, false);
			return CoreOutputArgs.Succeed();
		}

		/// <summary>
		/// Delete a component if there is no longer an instance referring to it  
		/// </summary>
		/// <param name="component"></param>
		/// <returns></returns>
		private IOutputArgs DeleteComponent(ICadDagComponent component)
		{
			// Deletion is refused while any instance still points at the component, so removal
			// never leaves a dangling reference.
			if (Product.Instances.Any(instance => instance.ReferencedEntity.Equals(component)))
			{
				return CoreOutputArgs.Fail("DeleteComponent: Component is still referenced");
			}
			var part = component as ICadPart;
			if (part != null)
			{
				Product.RemovePart(part);
			}
			else
			{
				var assembly = component as ICadAssembly;
				if (assembly != null)
				{
					var assemblyToRemove = assembly;
					Product.RemoveAssembly(assemblyToRemove);
					// The removed assembly's own instances are also dropped from the product, so
					// none of them is left without a container.
					foreach (var assemblyInstance in assemblyToRemove.Instances)
					{
						Product.RemoveInstance(assemblyInstance);
					}
				}
				else
				{
					return CoreOutputArgs.Fail("Bad component");
				}
			}
			CadDocument.NotifyObservers();
			return CoreOutputArgs.Succeed();
		}

		/// <summary>
		/// Set the collapse flag of an assembly
		/// </summary>
		/// <param name="assembly"></param>
		/// <param name="collapseFlag"> </param>
		/// <returns></returns>
		private IOutputArgs SetCollapseFlag(ICadAssembly assembly, bool collapseFlag)
		{
			assembly.CollapseOnExport = collapseFlag;
			return CoreOutputArgs.Succeed();
		}

		/// <summary>
		/// Remove an instance from its container assembly and from the product
		/// </summary>
		/// <param name="instance"></param>
		/// <returns></returns>
		private IOutputArgs DeleteInstance(ICadInstance instance)
		{
			// The instance may have no container, for example the temporary ones used for
			// fingerprints. In that case it is removed only from the product.
			instance.ContainerAssembly?.RemoveInstance(instance);
			Product.RemoveInstance(instance);
			return CoreOutputArgs.Succeed();
		}

		/// <summary>
		/// Create a reference with no assigned referenced entity
		/// </summary>
		/// <param name="instance"></param>
		private void CreateInstance(out ICadInstance instance)
		{
			instance = Product.CreateCadInstance();
		}

		/// <summary>
		/// Add a reference to the specified assembly
		/// </summary>
		/// <param name="component"></param>
		/// <param name="destinationAssembly"></param>
		/// <param name="instance"></param>
		/// <returns></returns>
		private IOutputArgs CreateInstance(ICadDagComponent component, ICadAssembly destinationAssembly, out ICadInstance instance)
		{
			instance = null;
			// The cycle check runs before anything is created, so a refused request leaves
			// instance null and the product unchanged.
			if (!IsLegalCreateInstance(component, destinationAssembly))
			{
				return CoreOutputArgs.Fail("Illegal CreateInstance");
			}

			instance = Product.CreateCadInstance();
			instance.ReferencedEntity = component;
			instance.Name = component.Name;
			destinationAssembly.AddInstance(instance);
			return CoreOutputArgs.Succeed();
		}

		ICadComponentOccurrence FindFirstOccurrence(ICadDagComponent component)
		{
			// Components are matched by reference. Null is returned when the component has no
			// occurrence yet.
			return Product.Occurrences.FirstOrDefault(occurrence => occurrence.DagComponent == component);
		}

		/// <summary>
		/// Assemblies are collected depth-first at every level. Shared sub-assemblies appear once
		/// per path, so duplicates are possible.
		/// </summary>
		private static IEnumerable<ICadAssembly> GetAllInstancedAssemblies(ICadAssembly assembly)
		{
			var assemblies = new List<ICadAssembly>();
			foreach (var instance in assembly.Instances)
			{
				if (instance.ReferencedAssembly != null)
				{
					assemblies.Add(instance.ReferencedAssembly);
					assemblies.AddRange(GetAllInstancedAssemblies(instance.ReferencedAssembly));
				}
			}
			return assemblies;
		}

		private static List<ICadInstance> GetAllInstances(ICadAssembly assembly)
		{
			var instances = new List<ICadInstance>();
			foreach (var instance in assembly.Instances)
			{
				instances.Add(instance);
				if (instance.ReferencedAssembly != null)
				{
					instances.AddRange(GetAllInstances(instance.ReferencedAssembly));
				}
			}
			return instances;
		}

		/// <summary>
		/// Is the destination a child of the instance - would it create a cycle?
		/// </summary>
		/// <param name="instance"> </param>
		/// <param name="destinationAssembly"></param>
		/// <returns></returns>
		private static bool IsMoveCyclical(ICadInstance instance, ICadAssembly destinationAssembly)
		{
			// A part instance cannot form a cycle. Only an assembly reference, or one of its
			// nested assemblies, being the destination counts as one.
			if (instance.ReferencedAssembly != null)
			{
				if (destinationAssembly.Id == instance.ReferencedAssembly.Id)
				{
					return true;
				}
				return GetAllInstancedAssemblies(instance.ReferencedAssembly).Any(subAssy => (destinationAssembly.Id == subAssy.Id));
			}
			return false;
		}
		#endregion
	}
}
