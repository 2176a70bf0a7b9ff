/*
 * Holds one shared FormatId per known format adapter, each built from a fixed Guid literal and a
 * name string that repeats the field name. All fields are static readonly, so they are created
 * together the first time the class is touched and cannot be reassigned afterwards. Recipes store
 * these ids and the factory looks formats up by them, so each Guid has to stay unchanged and
 * distinct from every other entry. The fields are listed in alphabetical order of their names.
 */
using System;
using Selmevex.Core.Framework.Formats;

namespace Selmevex.Core.Framework.Utility
{
    /// <summary>
    /// The ids of the known format adapters. A format reports one of these as its Id, recipes store
    /// them in import and export steps, and the factory looks formats up by them.
    /// </summary>
    public static class FormatIds
    {
        /// <summary>
        /// Each Guid literal must remain a valid Guid string. A malformed one throws while the
        /// class initializes, which makes every field of this class unusable, not just this one.
        /// </summary>
        public static readonly FormatId BmpExportFileFormat = new FormatId(new Guid("1cdbfd8a-ed5b-4663-9e2e-302ecf92a140"), "BmpExportFileFormat");

        /// <summary>
        /// Catia has three separate ids: this one and the V4 and V5 file formats below. A step
        /// stored with one of them is found only under that id.
        /// </summary>
        public static readonly FormatId CatiaIntegrationFormat = new FormatId(new Guid("6cdb242d-1b6f-4987-8bae-517779a0226d"), "CatiaIntegrationFormat");

        public static readonly FormatId CatiaV4FileFormat = new FormatId(new Guid("489dc08c-7004-44e0-a0ab-5c8afc9c5c5c"), "CatiaV4FileFormat");

        public static readonly FormatId CatiaV5FileFormat = new FormatId(new Guid("1ede07d7-b00c-456e-9e93-544985009c12"), "CatiaV5FileFormat");

        /// <summary>
        /// The recipe file format (.cax).
        /// </summary>
        public static readonly FormatId CaxFileFormat = new FormatId(new Guid("f785edda-1ead-44ad-9dc5-9932b6c605ab"), "CaxFileFormat");

        /// <summary>
        /// The cached geometry format (.cgx) that the document model itself reads and writes.
        /// </summary>
        public static readonly FormatId CgxFileFormat = new FormatId(new Guid("358b0b1b-4f74-43cf-8c63-8ea17d17ed16"), "CgxFileFormat");

        public static readonly FormatId ColladaFileFormat = new FormatId(new Guid("bdfa9d21-bed7-4efe-b293-48b671d6e4ff"), "ColladaFileFormat");

        /// <summary>
        /// The project file format (.cpx).
        /// </summary>
        public static readonly FormatId CpxFileFormat = new FormatId(new Guid("60d1066b-9e21-47b3-b1b2-713e39dec5c3"), "CpxFileFormat");

        /// <summary>
        /// The name argument is the same text as the field name, and every entry in this class
        /// keeps the two identical. Keep them in step when renaming a field.
        /// </summary>
        public static readonly FormatId CsvFileFormat = new FormatId(new Guid("266baf4d-fbd2-4d67-bd13-0619ea17e125"), "CsvFileFormat");

        public static readonly FormatId Dassault3dXmlFileFormat = new FormatId(new Guid("84594b98-f0bb-41bc-856b-02958baa9d95"), "Dassault3dXmlFileFormat");

        public static readonly FormatId DwgFileFormat = new FormatId(new Guid("b6abdc02-fb36-4d39-b480-8b9ca04400e2"), "DwgFileFormat");

        public static readonly FormatId ExcelFormat = new FormatId(new Guid("950f5e02-512f-4f8a-bee8-38c115a8ae81"), "ExcelFormat");

        public static readonly FormatId GenericFileImportFileFormat = new FormatId(new Guid("93060eba-dce7-416a-90a4-02a329581777"), "GenericFileImportFileFormat");

        /// <summary>
        /// Bmp, Gif, Jpeg, Png and Tiff appear here only as Export entries, while
        /// ImageImportFileFormat is a single entry of its own.
        /// </summary>
        public static readonly FormatId GifExportFileFormat = new FormatId(new Guid("e25dc4b0-9b5c-41a4-bde6-f98aefa008c1"), "GifExportFileFormat");

        public static readonly FormatId IgesFileFormat = new FormatId(new Guid("21109f81-30c6-46d8-8e5b-7a2e659cfbb9"), "IgesFileFormat");

        public static readonly FormatId ImageImportFileFormat = new FormatId(new Guid("edc07af3-be3b-4de8-a7a8-a1f08d33d542"), "ImageImportFileFormat");

        /// <summary>
        /// Inventor, ProEngineer and SolidWorks each have both an Advanced entry and a plain entry,
        /// and the two are distinct ids with distinct Guids.
        /// </summary>
        public static readonly FormatId InventorAdvancedFileFormat = new FormatId(new Guid("de183cac-fdd9-4ea5-939a-98b2a3adee02"), "InventorAdvancedFileFormat");

        public static readonly FormatId InventorFileFormat = new FormatId(new Guid("908d92b6-96bc-44b0-9869-49b58d90910e"), "InventorFileFormat");

        public static readonly FormatId JpegExportFileFormat = new FormatId(new Guid("74553287-5808-491e-8918-23724694443b"), "JpegExportFileFormat");

        public static readonly FormatId JtFileFormat = new FormatId(new Guid("f5dfe787-88f7-4bd1-9d1b-50c468c4eef1"), "JtFileFormat");

        /// <summary>
        /// Not every name has the form ...FileFormat: this one, ExcelFormat and
        /// CatiaIntegrationFormat differ. Code should not build or strip that suffix to get from a
        /// name to a field.
        /// </summary>
        public static readonly FormatId MBEWebFormat = new FormatId(new Guid("83428e04-67cc-44ff-81f1-f54e2edf4ba4"), "MBEWebFormat");

        public static readonly FormatId NXAdvancedFileFormat = new FormatId(new Guid("d10c384a-8140-44ca-9373-121d561b568c"), "NXAdvancedFileFormat");

        public static readonly FormatId ObjFileFormat = new FormatId(new Guid("b530d56e-a4c0-4457-8b78-e4246a373434"), "ObjFileFormat");

        /// <summary>
        /// Pdf2dFileFormat and PdfFileFormat are two distinct ids, so choosing one over the other
        /// selects a different entry in any lookup by id.
        /// </summary>
        public static readonly FormatId Pdf2dFileFormat = new FormatId(new Guid("efaa3d1b-12d5-4747-9129-393ce64297f2"), "Pdf2dFileFormat");

        public static readonly FormatId PdfFileFormat = new FormatId(new Guid("cde4b88c-b23e-4ccf-932c-0856f398ccf8"), "PdfFileFormat");

        public static readonly FormatId PngExportFileFormat = new FormatId(new Guid("bec069d9-7fee-408b-99f6-15b901bb642e"), "PngExportFileFormat");

        public static readonly FormatId PrcFileFormat = new FormatId(new Guid("4777f686-e22b-4d4c-be40-14f14c1b5292"), "PrcFileFormat");

        public static readonly FormatId ProEngineerAdvancedFileFormat = new FormatId(new Guid("083abe6f-4cb7-47e8-8c50-0b5065689cb0"), "ProEngineerAdvancedFileFormat");

        public static readonly FormatId ProEngineerFileFormat = new FormatId(new Guid("f5481e5d-a349-47d8-8b00-93b6f0da657a"), "ProEngineerFileFormat");

        public static readonly FormatId SolidWorksAdvancedFileFormat = new FormatId(new Guid("d872e14e-27cb-40df-9ae9-4549dc703cb5"), "SolidWorksAdvancedFileFormat");

        public static readonly FormatId SolidWorksFileFormat = new FormatId(new Guid("98f211a6-a3f6-4769-bd54-b07d410a9ff0"), "SolidWorksFileFormat");

        public static readonly FormatId StepFileFormat = new FormatId(new Guid("5bcb211f-df12-49b5-a939-458dcd556eb1"), "StepFileFormat");

        public static readonly FormatId TiffExportFileFormat = new FormatId(new Guid("5415a1f8-226a-4d7a-b473-b6c404ff59af"), "TiffExportFileFormat");

        public static readonly FormatId UnigraphicsFileFormat = new FormatId(new Guid("6213c1d7-1695-48a4-beec-6d7f68d23c24"), "UnigraphicsFileFormat");

        public static readonly FormatId VdaFileFormat = new FormatId(new Guid("b6cb9f00-73aa-47aa-9529-33b6266a13cf"), "VdaFileFormat");

        /// <summary>
        /// WmvFileFormat and the image export entries sit among the other formats. Nothing in this
        /// class marks an entry as import-only or export-only.
        /// </summary>
        public static readonly FormatId WmvFileFormat = new FormatId(new Guid("23145639-af19-4703-adc1-c366cd666c58"), "WmvFileFormat");

        public static readonly FormatId XmlFileFormat = new FormatId(new Guid("574f3175-9540-403d-ad01-bc11c6708d61"), "XmlFileFormat");

        public static readonly FormatId XtFileFormat = new FormatId(new Guid("f0ddce76-3e0c-481a-999d-7151f2aeb262"), "XtFileFormat");
    }
}
