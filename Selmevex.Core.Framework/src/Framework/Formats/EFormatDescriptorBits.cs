using System;

namespace Selmevex.Core.Framework.Formats
{
    /// <summary>
    /// Licence bits a format may give as its ReadBit or WriteBit instead of a product bit. A
    /// format whose ReadBit is <see cref="ImportNotSupported"/> cannot read: no licence holds the
    /// empty bit set.
    /// </summary>
    [Flags]
    public enum EFormatDescriptorBits
    {
        ImportNotSupported = 0,

        ExportSupported = 0x10000,

        /// <summary>The export needs the licence of the document conversion component.</summary>
        UsesDocToObsolete = 0x20000,

        /// <summary>The export needs the licence of the document save-as component.</summary>
        UsesDocSaveAs = 0x40000
    }
}
