using System;

namespace Selmevex.Core.Framework.Documents
{
    /// <summary>
    /// An occurrence of a component's child (GD&amp;T, view, supplemental geometry, body or
    /// overlay text box) under one component occurrence.
    /// </summary>
    public interface ICadChildOccurrence : ICadOccurrence
    {
        /// <summary>
        /// The child entity this occurrence stands for.
        /// </summary>
        ICadEntity ReferencedEntity { get; }

        /// <summary>
        /// Points the parent and the referenced entity at the entities of another document.
        /// </summary>
        void FixYourReferences(ICadDocument newOwnerDoc);
    }
}
