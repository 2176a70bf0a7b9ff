namespace Selmevex.Core.Component.Cad.Implementation.Documents
{
    /// <summary>
    /// Defines types of Variants that are understood in Cad Entities
    /// </summary>
    public enum EVariantDataType
    {
        /// <summary>
        /// The numeric values follow declaration order, so EUndefined sits between EDouble and
        /// EString.
        /// </summary>
        EBool,
        EDouble,
        EUndefined,
        EString,
        EInt
    }
}
