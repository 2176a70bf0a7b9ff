/*
 * Holds the data of one restructure step: the action kind, generic Inputs and Outputs fingerprint
 * lists, and one group of action-prefixed fingerprint properties for each action kind. Each Query
 * method matches one action kind. It hands back its command output result, and gives the live
 * product entities its fingerprints resolve to through out parameters. Three flags describe
 * whether the step creates an entity or an instance.
 */
using System;
using System.Collections.Generic;
using Selmevex.Core.Framework.CommandSets;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Fingerprints;
using Selmevex.Core.Framework.Utility.Math;

namespace Selmevex.Core.Framework.Utility
{
    /// <summary>
    /// Arguments of one restructure step of the product tree. Which fingerprints are meaningful
    /// depends on RestuctureAction.
    /// </summary>
    public interface IRestructureProductCmdArgs : IFingerprintBasedArgs
    {
        /// <summary>
        /// The property name is spelled RestuctureAction. Keep that spelling, since implementers
        /// and callers bind to it.
        /// </summary>
        ERestructureAction RestuctureAction { get; set; }

        /// <summary>
        /// These are generic lists of the fingerprints the step consumes, with Outputs below
        /// holding those it produces, alongside the action-specific properties.
        /// </summary>
        List<ICoreFingerprint> Inputs { get; }

        List<ICoreFingerprint> Outputs { get; }

        IDagEntityFingerprint MoveInstanceToAssembly_InstanceFP { get; set; }

        IDagEntityFingerprint MoveInstanceToAssembly_DestinationAssemblyFP { get; set; }

        IDagEntityFingerprint MoveInstanceToAssembly_SourceAssemblyFP { get; set; }

        /// <summary>
        /// The move step's placement of the instance. It matches the transform given to the
        /// Matrix4x4 overload of CreateMoveInstanceToAssemblyArgs.
        /// </summary>
        Matrix4x4 MoveInstanceToAssembly_InstanceTransform { get; set; }

        IDagEntityFingerprint CreateAssembly_NewAssemblyFP { get; set; }

        IDagEntityFingerprint CopyPart_SourcePartFP { get; set; }

        IDagEntityFingerprint CopyPart_DestinationPartFP { get; set; }

        IDagEntityFingerprint CopyAssembly_SourceAssemblyFP { get; set; }

        IDagEntityFingerprint CopyAssembly_DestinationAssemblyFP { get; set; }

        /// <summary>
        /// Copying an assembly also yields a list of fingerprints for the instances copied with it,
        /// besides the source and destination assembly.
        /// </summary>
        List<IDagEntityFingerprint> CopyAssembly_CopiedInstanceFPs { get; set; }

        IDagEntityFingerprint CopyInstanceToAssembly_SourceInstanceFP { get; set; }

        IDagEntityFingerprint CopyInstanceToAssembly_DestinationInstanceFP { get; set; }

        IDagEntityFingerprint CopyInstanceToAssembly_DestinationAssemblyFP { get; set; }

        /// <summary>
        /// The placement of the copied instance in the destination assembly.
        /// </summary>
        Matrix4x4 CopyInstanceToAssembly_InstanceTransform { get; set; }

        IDagEntityFingerprint CreateInstance_DestinationAssemblyFP { get; set; }

        IDagEntityFingerprint CreateInstance_SourceComponentFP { get; set; }

        IDagEntityFingerprint CreateInstance_DestinationInstanceFP { get; set; }

        IDagEntityFingerprint ChangeInstanceReference_ChangedInstanceFP { get; set; }

        /// <summary>
        /// Both the old and the new referenced component are kept. QueryChangeInstanceReference
        /// returns them as oldComponent and newComponent.
        /// </summary>
        IDagEntityFingerprint ChangeInstanceReference_OriginalComponentFP { get; set; }

        IDagEntityFingerprint ChangeInstanceReference_NewComponentFP { get; set; }

        /// <summary>
        /// The single fingerprint a collapse step has. QueryCollapseAssembly resolves it to the
        /// assembly.
        /// </summary>
        IDagEntityFingerprint CollapseAssembly_AssemblyFP { get; set; }

        /// <summary>
        /// Gets whether the step may copy onto a newly created entity.
        /// </summary>
        bool AllowCopyToNewEntity { get; }

        /// <summary>
        /// Gets whether the step creates a new entity.
        /// </summary>
        bool IsCreateEntityAction { get; }

        /// <summary>
        /// Gets whether the step creates a new instance.
        /// </summary>
        bool IsCreateInstanceAction { get; }

        bool ContainsInput(ICoreFingerprint fingerprint);

        /// <summary>
        /// Turns a collapse step of the restructure command into one of the collapse command.
        /// </summary>
        void ConvertToCollapseAssemblyArgs();

        ICommandOutputArgs QueryMoveInstanceToAssembly(out ICadAssembly sourceAssembly, out ICadInstance instance, out ICadAssembly destinationAssembly);

        /// <summary>
        /// Resolves the component being instanced, the assembly it goes into and the new instance,
        /// from the CreateInstance_ fingerprints.
        /// </summary>
        ICommandOutputArgs QueryCreateInstance(out ICadDagComponent component, out ICadAssembly destinationAssembly, out ICadInstance newInstance);

        ICommandOutputArgs QueryCopyInstanceToAssembly(out ICadInstance sourceInstance, out ICadAssembly destinationAssembly, out ICadInstance destinationInstance);

        /// <summary>
        /// Resolves the instance and its old and new component, from the ChangeInstanceReference_
        /// fingerprints.
        /// </summary>
        ICommandOutputArgs QueryChangeInstanceReference(out ICadInstance instance, out ICadDagComponent oldComponent, out ICadDagComponent newComponent);

        ICommandOutputArgs QueryCollapseAssembly(out ICadAssembly assembly);

        /// <summary>
        /// A create-assembly step resolves only its new assembly, from
        /// CreateAssembly_NewAssemblyFP.
        /// </summary>
        ICommandOutputArgs QueryCreateAssembly(out ICadAssembly newAssembly);

        ICommandOutputArgs QueryCopyPart(out ICadPart originalPart, out ICadPart newDuplicatePart);

        /// <summary>
        /// Resolves the source assembly and its duplicate, from CopyAssembly_SourceAssemblyFP and
        /// CopyAssembly_DestinationAssemblyFP.
        /// </summary>
        ICommandOutputArgs QueryCopyAssembly(out ICadAssembly originalAssembly, out ICadAssembly newDuplicateAssembly);
    }
}
