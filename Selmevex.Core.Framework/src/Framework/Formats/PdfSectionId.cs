namespace Selmevex.Core.Framework.Formats
{
    /// <summary>
    /// The sections of a published 3D PDF, in the order the user arranges them. Several names
    /// denote one section: the settings text names the sections (TitleBlock, Template, BomTables,
    /// Objects, ExternalContent) and the publisher files the generated content under what it is
    /// (ChangeLog tables, BillOfMaterials tables, Static3DPdf object images, External3DContent).
    /// </summary>
    public enum PdfSectionId
    {
        /// <summary>Content that belongs to no section.</summary>
        Invalid = -1,
        TitleBlock = 0,
        ChangeLog = TitleBlock,
        Template = 1,
        BomTables = 2,
        Bom = BomTables,
        BillOfMaterials = BomTables,
        Objects = 3,
        Static3DPdf = Objects,
        ExternalContent = 4,
        External3DContent = ExternalContent,
        /// <summary>Spreadsheet content: only its PDF files are embedded.</summary>
        Spreadsheet = 5
    }
}
