/*
 * Builds the argument objects for each kind of product-tree restructure step, with one factory
 * method per step kind, and checks whether an instance may be re-referenced to another component.
 * Occurrence-based overloads name the source and the destination by occurrence. The other
 * overloads take an instance, an assembly and an explicit Matrix4x4 placement.
 * GetDownstreamDependencies works from a step's arguments to find the later steps built on its
 * outputs.
 */
using System;
using System.Collections.Generic;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Utility.Math;

namespace Selmevex.Core.Framework.Utility
{
    /// <summary>
    /// The command that restructures the product tree: it creates, copies, moves and re-references
    /// assemblies, parts and instances.
    /// </summary>
    public interface IRestructureProductCmd : ICadFingerprintBasedCmd
    {
        IRestructureProductCmdArgs CreateMoveInstanceToAssemblyArgs(ICadComponentOccurrence sourceOccurrence, ICadComponentOccurrence destinationAssemblyOccurrence);

        /// <summary>
        /// Unlike the occurrence overload, the caller supplies the placement transform of the moved
        /// instance.
        /// </summary>
        IRestructureProductCmdArgs CreateMoveInstanceToAssemblyArgs(ICadInstance instance, ICadAssembly destinationAssembly, Matrix4x4 transform);

        IRestructureProductCmdArgs CreateCreateInstanceArgs(ICadDagComponent component, ICadAssembly destinationAssembly);

        IRestructureProductCmdArgs CreateCopyInstanceToAssemblyArgs(ICadComponentOccurrence instanceOccurrence, ICadComponentOccurrence destinationAssemblyOccurrence);

        /// <summary>
        /// Same as the occurrence overload, but the copy's placement in the destination assembly is
        /// passed in as a transform.
        /// </summary>
        IRestructureProductCmdArgs CreateCopyInstanceToAssemblyArgs(ICadInstance instance, ICadAssembly destinationAssembly, Matrix4x4 transform);

        IRestructureProductCmdArgs CreateChangeInstanceReferenceArgs(ICadInstance instance, ICadDagComponent component);

        bool IsLegalChangeInstanceReference(ICadInstance instance, ICadDagComponent component);

        /// <summary>
        /// Checks a whole group of instances against one new component at once.
        /// </summary>
        bool IsLegalChangeInstanceReference(IEnumerable<ICadInstance> instances, ICadDagComponent component);

        IRestructureProductCmdArgs CreateCreateAssemblyArgs();

        IRestructureProductCmdArgs CreateCopyPartArgs(ICadPart part);

        /// <summary>
        /// Copies an assembly. The matching arguments also keep one fingerprint per copied
        /// instance.
        /// </summary>
        IRestructureProductCmdArgs CreateCopyAssemblyArgs(ICadAssembly assembly);

        /// <summary>
        /// Gets the later restructure actions that depend on the outputs of the given one.
        /// </summary>
        List<IRestructureProductCmdArgs> GetDownstreamDependencies(IRestructureProductCmdArgs restructureAction);
    }
}
