using System;
using System.Collections.Generic;
using Selmevex.Core.Framework.Utility;

namespace Selmevex.Core.Framework.Documents
{
    /// <summary>
    /// An assembly component: it holds instances of other components, the current ones and the
    /// ones the source file originally had.
    /// </summary>
    public interface ICadAssembly : ICadDagComponent
    {
        IEnumerable<ICadComponentOccurrence> AssemblyOccurrences { get; }

        IEnumerable<ICadInstance> Instances { get; }

        int InstanceCount { get; }

        IEnumerable<ICadInstance> OriginalInstances { get; }

        /// <summary>
        /// Whether the assembly is exported as one collapsed component.
        /// </summary>
        bool CollapseOnExport { get; set; }

        /// <summary>
        /// Whether anything below the assembly can be drawn.
        /// </summary>
        bool ContainsAnythingThatCanBeSeen { get; }
        /// <summary>
        /// True when every instance of the assembly is deleted (or it has none).
        /// </summary>
        bool IsEmpty();

        void AddInstance(ICadInstance instance);

        void RemoveInstance(ICadInstance instance);

        void AddOriginalInstance(ICadInstance instance);

        bool ContainsInstance(ICadInstance instance);

        void ClearInstances();

        void OverwriteOriginalInstancesWithCurrentInstances();

        ICadDagComponent FindComponentBySourceCadIdTrail(SourceCadIdTrail trail, int currentIndex, int searchActionId);

        ICadInstance FindInstanceBySourceCadId(int fingerprintActionId, uint sourceCadId);

        void ForceSetNameToBeRoot();

        void ForceSetIdAndNameToBeRoot(int rootId);

        ICadAssembly ShallowCopy(ICadDocument ownerDoc);

        ICadAssembly DeepCopy(ICadDocument ownerDoc, bool keepOriginalId, bool keepOriginalSupplementalGeometryIds, bool copyAll);
    

        /// <summary>Records the current instances as the original ones.</summary>
        void SaveOriginalInstances();
    }
}
