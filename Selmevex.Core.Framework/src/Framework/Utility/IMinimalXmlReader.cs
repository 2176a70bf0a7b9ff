using System;

namespace Selmevex.Core.Framework.Utility
{
    /// <summary>
    /// Marks an XML reader whose reader only needs the minimal part of a recipe (its imports and
    /// exports); documents that see it skip everything else.
    /// </summary>
    public interface IMinimalXmlReader
    {
    }
}
