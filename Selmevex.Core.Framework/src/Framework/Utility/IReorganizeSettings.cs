using System;
using Selmevex.Core.Framework.Documents;

namespace Selmevex.Core.Framework.Utility
{
    /// <summary>
    /// How an occurrence is reorganized: the kind of restructure, whether its assembly is
    /// collapsed (null: left as it is), the part it references and the occurrence it comes from.
    /// </summary>
    public interface IReorganizeSettings : ICloneable
    {
        RestructureType RestructureType { get; set; }

        bool? CollapseAssembly { get; set; }

        ICoreFingerprint ReferencedPart { get; set; }

        ICadComponentOccurrence SourceLocation { get; set; }
    }
}
