using System;
using Selmevex.Core.Framework.Utility;

namespace Selmevex.Core.Framework.Documents
{
    /// <summary>
    /// A child occurrence whose referenced entity is drawable.
    /// </summary>
    public interface ICadDisplayableChildOccurrence : ICadChildOccurrence
    {
        ICadDisplayableChild DisplayableChild { get; }
    }
}
