using System;
using Selmevex.Core.Framework.Utility;

namespace Selmevex.Core.Framework.Documents
{
    /// <summary>
    /// The occurrence of a body under a part occurrence.
    /// </summary>
    public interface ICadBodyOccurrence : ICadChildOccurrence
    {
        ICadBody Body { get; }
    }
}
