namespace Selmevex.Core.Component.Caching.Implementation.Common.Caches
{
    /// <summary>
    /// Licence bits of the add-on translators, used as their formats' ReadBit and WriteBit.
    /// </summary>
    public enum ELicenseType
    {
        SWAdvancedRead = 0x200000,
        SWAdvancedWrite = 0x400000
    }
}
