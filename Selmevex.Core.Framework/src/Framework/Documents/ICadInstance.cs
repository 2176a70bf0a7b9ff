using System;
using System.Collections.Generic;
using Selmevex.Core.Framework.Utility;
using Selmevex.Core.Framework.Utility.Math;

namespace Selmevex.Core.Framework.Documents
{
    /// <summary>
    /// One placement of a component inside an assembly, with its transform.
    /// </summary>
    public interface ICadInstance : ICadDagBase
    {
        /// <summary>
        /// The assembly that holds this instance.
        /// </summary>
        ICadAssembly ContainerAssembly { get; set; }

        /// <summary>
        /// The placed component.
        /// </summary>
        ICadDagComponent ReferencedEntity { get; set; }

        ICadDagComponent OriginalReferencedEntity { get; set; }

        /// <summary>
        /// The referenced component as an assembly, or null.
        /// </summary>
        ICadAssembly ReferencedAssembly { get; }

        /// <summary>
        /// The referenced component as a part, or null.
        /// </summary>
        ICadPart ReferencedPart { get; }

        Matrix4x4 Transform { get; }

        Matrix4x4 OriginalTransform { get; }

        void SetTransform(Matrix4x4 transformMatrix);

        /// <summary>
        /// The id of the instance in the source CAD file, if it had one.
        /// </summary>
        uint? SourceCadId { get; }

        bool IsDeleted { get; set; }

        /// <summary>
        /// Records the trails of the assemblies that hold this instance.
        /// </summary>
        void AddOwnerAssemblyTrails(IEnumerable<SourceCadIdTrail> trails);

        ICadInstance ShallowCopy(ICadDocument ownerDocument);

        ICadInstance DeepCopy(ICadDocument ownerDocument);

        /// <summary>
        /// The occurrences that place this instance in the product tree.
        /// </summary>
        IEnumerable<ICadComponentOccurrence> InstanceOccurrences { get; }
    }
}
