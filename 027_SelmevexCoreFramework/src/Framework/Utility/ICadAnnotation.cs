using System;

namespace Selmevex.Core.Framework.Utility
{
    /// <summary>
    /// A text annotation kept by a named view.
    /// </summary>
    public interface ICadAnnotation
    {
        int Id { get; }

        ICadAnnotation DeepCopy();
    }
}
