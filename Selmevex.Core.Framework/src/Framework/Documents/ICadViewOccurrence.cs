using System;

namespace Selmevex.Core.Framework.Documents
{
    /// <summary>
    /// The occurrence of a named view under a component occurrence.
    /// </summary>
    public interface ICadViewOccurrence : ICadChildOccurrence
    {
        INamedView View { get; }
    }
}
