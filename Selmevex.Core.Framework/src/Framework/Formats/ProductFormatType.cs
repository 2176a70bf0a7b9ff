namespace Selmevex.Core.Framework.Formats
{
    /// <summary>
    /// Group types of the product's formats, made of <see cref="EFormatGroupType"/> bits.
    /// </summary>
    public enum ProductFormatType : uint
    {
        /// <summary>A 3D CAD format listed for import and export.</summary>
        CoreCADFormat = EFormatGroupType.ioImport | EFormatGroupType.ioExport,

        /// <summary>A format that publishes to a server.</summary>
        CoreServerFormat = EFormatGroupType.ioServerPublishing
    }
}
