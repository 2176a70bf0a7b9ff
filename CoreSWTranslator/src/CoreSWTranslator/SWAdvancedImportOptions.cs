using Selmevex.Core.Framework.Kernel;

namespace CoreSWTranslator
{
    /// <summary>
    /// AdvancedOptions to be used for imports from SolidWorks
    /// </summary>
    public class SWAdvancedImportOptions : ImportOptions
    {
        /// <summary>
        /// Both flags default to false, so an import generates no PDFs unless a caller sets them,
        /// and each flag works independently of the other.
        /// </summary>
        private bool _generatePdfForTitleBlock;
        private bool _generatePdfForBillOfMaterials;

        /// <summary>
        /// Whether or not to generate a PDF of the title blocks of the drawing when importing a drawing and adding it to the PMI container
        /// </summary>
        public bool GeneratePdfForTitleBlock
        {
            get { return _generatePdfForTitleBlock; }
            set { _generatePdfForTitleBlock = value; }
        }

        /// <summary>
        /// Whether or not to generate a PDF of the bill of materials present in the drawing
        /// </summary>
        public bool GeneratePdfForBillOfMaterials
        {
            get { return _generatePdfForBillOfMaterials; }
            set { _generatePdfForBillOfMaterials = value; }
        }
    }
}
