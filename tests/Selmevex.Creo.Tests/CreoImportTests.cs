/*
 * Reads Creo model text files from a per-test temporary folder with ProEngineerAdvancedFileFormat.
 * The constructor creates an install folder holding an empty parametric.exe and points the
 * format's static paths at it. Most tests call ReadCreoDocument directly and inspect the parts,
 * attributes, GD&T annotations and views it builds. The others cover dot decimals under a
 * comma-decimal culture, host failures and a missing install, and how ReadDocument and
 * CanHandleImportFile treat licence and file type.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using Selmevex.Core.Component.Cad.Implementation.Formats;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.DynamicObjectModel;
using Selmevex.Core.Framework.Utility;
using Xunit;

namespace Selmevex.Creo.Tests
{
    /// <summary>
    /// The Creo import through the format's own read behind its licence check and mutex: the host
    /// program stand-in writes the intermediate files, which are read into the document.
    /// </summary>
    public class CreoImportTests : IDisposable
    {
        private const int ActionId = 3;
        /// <summary>
        /// xUnit creates a new instance per test, and the GUID gives each one its own folder.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "creo_" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// Two parts and an assembly that places them. The plate carries two typed parameters, a
        /// note and a toleranced dimension, and the TOP view shows that dimension and note by id
        /// and owner. Coordinates use millimetres and dot decimals.
        /// </summary>
        private const string AssemblyModel = @"#UGC:2 ASSEMBLY 1800 PLATE_ASM
<Model>
  <Part name=""PLATE"" id=""2"" units=""mm"" color=""0.2 0.4 0.8"">
    <Box min=""0 0 0"" max=""100 50 10""/>
    <Parameter name=""MATERIAL"" type=""STRING"" value=""STEEL""/>
    <Parameter name=""MASS_G"" type=""DOUBLE"" value=""392.5""/>
    <Note id=""40"" name=""NOTE_1"" text=""BREAK ALL EDGES"" at=""10 10 10"" height=""3.5""/>
    <Dimension id=""12"" name=""d12"" value=""100"" upper=""0.1"" lower=""-0.1"" at=""50 -10 10"" height=""3.5""/>
  </Part>
  <Part name=""PIN"" id=""3"" units=""mm"">
    <Box min=""0 0 0"" max=""5 5 30""/>
  </Part>
  <Assembly name=""PLATE_ASM"" id=""1"" units=""mm"">
    <Place feature=""5"" name=""PLATE"" type=""PART"" at=""0 0 0""/>
    <Place feature=""6"" name=""PIN"" type=""PART"" at=""20 20 10""/>
    <View name=""TOP"" direction=""0 0 -1"" up=""0 1 0"" zoom=""2"">
      <Show type=""DIMENSION"" id=""12"" owner=""PLATE""/>
      <Show type=""NOTE"" id=""40"" owner=""PLATE""/>
    </View>
  </Assembly>
</Model>
";

        public CreoImportTests()
        {
            Directory.CreateDirectory(folder);
            string install = Path.Combine(folder, "install");
            Directory.CreateDirectory(install);
            string parametric = Path.Combine(install, "parametric.exe");
            File.WriteAllText(parametric, "");
            // These paths are static, so every test's constructor sets them again. The install
            // path that HostFailuresAreReportedWithTheirToolkitStatus points elsewhere therefore
            // does not reach later tests.
            ProEngineerAdvancedFileFormat.ProEngineerInstallPath = install;
            ProEngineerAdvancedFileFormat.ParametricExePath = parametric;
        }

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        /// <summary>
        /// Writes the text under the given name in the test folder and returns the full path.
        /// </summary>
        private string Model(string name, string text)
        {
            string path = Path.Combine(folder, name);
            File.WriteAllText(path, text);
            return path;
        }

        [Fact]
        public void ImportReadsStructureGdtViewsAndComponentInfo()
        {
            var format = new ProEngineerAdvancedFileFormat();
            var document = new CadDocument();

            IOutputArgs result = format.ReadCreoDocument(Model("plate_asm.asm.1", AssemblyModel), document, ActionId, null, new ProgressTracker());

            Assert.True(result.Success, result.ErrorMessage);
            ICadProduct product = document.GetProduct();
            // Component info: published names are the host's owner names, names the legacy ones.
            ICadPart plate = product.Parts.Single(p => p.PublishedName == "PLATE");
            // Here the legacy name is the owner name in lower case, so PLATE becomes plate.
            Assert.Equal("plate", plate.Name);
            Assert.Contains(product.Parts, p => p.PublishedName == "PIN");
            // The plate's Box becomes a mesh of six faces, matching the sides of the 100 by 50 by
            // 10 box.
            Assert.Equal(6, plate.GetMesh().FaceCount);

            // Parameters become imported attributes keyed by their exact names. The DOUBLE arrives
            // as the number 392.5 and the STRING as text.
            Assert.Equal("STEEL", plate.GetImportedAttributeValue(new DynamicAttributeId(DynamicAttributeId.ImportedAttributeIdBase, "MATERIAL", true)));
            Assert.Equal(392.5, plate.GetImportedAttributeValue(new DynamicAttributeId(DynamicAttributeId.ImportedAttributeIdBase, "MASS_G", true)));

            ICadGdtAnnotation dimension = plate.GdtAnnotations.Single(g => g.GdtType == GdtType.Dimension);
            Assert.Equal("100", dimension.NominalValue);
            Assert.Equal("0.1", dimension.UpperTolerance);
            Assert.Equal(4, dimension.VisualRepresentation.PrimitiveGroups.Sum(g => g.VertexIndexData.Count()));
            ICadGdtAnnotation note = plate.GdtAnnotations.Single(g => g.GdtType == GdtType.Note);
            Assert.Equal("BREAK ALL EDGES", note.GetImportedAttributeValue(new DynamicAttributeId(DynamicAttributeId.ImportedAttributeIdBase, "noteText", true)));
            // A note height of 3.5 in the model's millimetres becomes 0.0035 metres.
            Assert.Equal(0.0035, note.TextHeightInMeters, 6);

            ICadAssembly top = product.Assemblies.Single(a => a.PublishedName == "PLATE_ASM");
            INamedView view = top.Views.Single(v => v.Name == "TOP");
            Assert.Equal(-1.0, view.ViewDirection.Z, 6);
            Assert.Equal(1.0, view.UpVector.Y, 6);
            // The view's Show entries are matched by id and owner to the plate's annotations, so
            // both fingerprints appear in its list.
            Assert.Contains(note.TemporaryFingerprint, view.EntitiesToShow);
            Assert.Contains(dimension.TemporaryFingerprint, view.EntitiesToShow);
        }

        [Fact]
        public void DotDecimalsAreReadOnACommaDecimalLocale()
        {
            var format = new ProEngineerAdvancedFileFormat();
            var document = new CadDocument();
            // Only the dimension's position changes, to 50.5 and -10.25. A culture-sensitive parse
            // under de-DE would misread these, because the comma is that culture's decimal
            // separator.
            string model = AssemblyModel.Replace("at=\"50 -10 10\"", "at=\"50.5 -10.25 10\"");
            CultureInfo culture = CultureInfo.CurrentCulture;
            IOutputArgs result;
            try
            {
                CultureInfo.CurrentCulture = new CultureInfo("de-DE");
                result = format.ReadCreoDocument(Model("plate_asm.asm.1", model), document, ActionId, null, new ProgressTracker());
            }
            finally
            {
                // Restoring the culture in finally keeps a failed read from leaving de-DE set for
                // the rest of the test run.
                CultureInfo.CurrentCulture = culture;
            }

            Assert.True(result.Success, result.ErrorMessage);
            ICadPart plate = document.GetProduct().Parts.Single(p => p.PublishedName == "PLATE");
            ICadGdtAnnotation dimension = plate.GdtAnnotations.Single(g => g.GdtType == GdtType.Dimension);
            Assert.Equal(50.5, dimension.QipTextLocation.X, 6);
            Assert.Equal(-10.25, dimension.QipTextLocation.Y, 6);
            ICadGdtAnnotation note = plate.GdtAnnotations.Single(g => g.GdtType == GdtType.Note);
            // The note height is checked as well, because 3.5 is also written with a dot.
            Assert.Equal(0.0035, note.TextHeightInMeters, 6);
        }

        [Fact]
        public void HostFailuresAreReportedWithTheirToolkitStatus()
        {
            var format = new ProEngineerAdvancedFileFormat();

            // The host refuses a file that is not one of its models.
            IOutputArgs invalid = format.ReadCreoDocument(Model("other.prt", "NX part\n"), new CadDocument(), ActionId, null, new ProgressTracker());
            Assert.False(invalid.Success);
            Assert.Contains("PRO_TK_INVALID_FILE", invalid.ErrorMessage);

            // Without the host program's installation nothing is started.
            ProEngineerAdvancedFileFormat.ProEngineerInstallPath = Path.Combine(folder, "missing");
            IOutputArgs noInstall = format.ReadCreoDocument(Model("plate.prt", AssemblyModel), new CadDocument(), ActionId, null, new ProgressTracker());
            Assert.False(noInstall.Success);
            Assert.Contains("ProEInstallPath", noInstall.ErrorMessage);
        }

        [Fact]
        public void ReadingNeedsTheLicenceAndOnlyHostFilesAreHandled()
        {
            var format = new ProEngineerAdvancedFileFormat();
            ICadDocument document = null;

            // ReadDocument passes through the licence check, which refuses here, unlike the direct
            // ReadCreoDocument calls above.
            IOutputArgs refused = format.ReadDocument(Model("plate.prt", AssemblyModel), ref document, ActionId, new ProgressTracker());

            Assert.False(refused.Success);
            Assert.Contains("license", refused.ErrorMessage);
            // A .prt with a numeric suffix holding the assembly model is accepted. A .prt whose
            // text starts with a NUL character and NX text is refused on its content, and a .dwg
            // is refused on its extension.
            Assert.True(format.CanHandleImportFile(Model("plate.prt.2", AssemblyModel)));
            Assert.False(format.CanHandleImportFile(Model("nxpart.prt", "\u0000NX part file\n")));
            Assert.False(format.CanHandleImportFile(Model("drawing.dwg", AssemblyModel)));
        }
    }
}
