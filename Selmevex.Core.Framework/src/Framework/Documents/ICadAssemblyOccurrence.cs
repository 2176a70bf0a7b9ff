using System;
using System.Collections.Generic;

namespace Selmevex.Core.Framework.Documents
{
    /// <summary>
    /// An occurrence of an assembly; its nodes are the occurrences of the assembly's instances.
    /// </summary>
    public interface ICadAssemblyOccurrence : ICadComponentOccurrence
    {
        ICadAssembly ReferencedAssembly { get; }

        IEnumerable<ICadComponentOccurrence> Nodes { get; }

        void AddChild(ICadComponentOccurrence child);

        void RemoveChildNode(ICadComponentOccurrence occurrence);

        /// <summary>
        /// The occurrence at the given breadcrumb path below this one, or null.
        /// </summary>
        ICadComponentOccurrence FindByPath(IList<int> inBreadCrumb);

        List<ICadOccurrence> GetVisibilityChildren();
    }
}
