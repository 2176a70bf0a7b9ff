/*
 * Tests export formats taken from the factory and Collada's named options. Without a licence, 3D
 * XML and Collada writes fail with a fixed message, clear the document id and create no file,
 * while CanHandleExportFile still accepts the extension. SetNamedOptions applies each known key to
 * the live options object; a bad length unit makes the result a failure and leaves the unit as it
 * was, yet later keys are still applied and do not turn the result back into success.
 */
using System.Collections.Specialized;
using System.IO;
using Selmevex.Core.Component.Cad.Implementation.Formats;
using Selmevex.Core.Framework.Factory;
using Selmevex.Core.Framework.Formats;
using Selmevex.Core.Framework.Utility;
using Selmevex.Tests;
using Xunit;

namespace Selmevex.Formats.Tests
{
    [Collection(ProductCollection.Name)]
    public class ExportFormatTests
    {
        [Fact]
        public void FactoryFormatsRefuseToWriteWithoutLicence()
        {
            // One mesh product serves as the document to export for both formats.
            var product = new MeshProduct();
            var cases = new[]
            {
                (FormatIds.Dassault3dXmlFileFormat, ".3dxml", "Required license to write 3D XML files could not be obtained."),
                (FormatIds.ColladaFileFormat, ".dae", "Required license to write Collada files could not be obtained.")
            };
            foreach (var (id, extension, message) in cases)
            {
                var format = (ICadFileFormat)CoreToolkitFactory.Instance.GetFormat(id);
                string file = TestMesh.TempFile(extension);
                // Preset so that Assert.Null shows the failed write reset the id.
                string documentId = "unset";

                IOutputArgs result = format.WriteDocument(file, product.Document, 1, null, ref documentId);

                // The extension is accepted even though the write is refused.
                Assert.True(format.CanHandleExportFile(file));
                Assert.False(result.Success);
                Assert.Equal(message, result.ErrorMessage);
                Assert.Null(documentId);
                Assert.False(File.Exists(file));
            }
        }

        [Fact]
        public void ColladaNamedOptionsRejectUnknownLengthUnit()
        {
            var format = new ColladaFileFormat();
            // Fetched once and asserted after each SetNamedOptions call, which shows the format
            // changes this same object.
            var options = (ColladaExportOptions)format.GetExportOptions();
            var settings = new ListDictionary
            {
                { ColladaFileFormatExportPreferences.LengthUnitKey, "Inches" },
                { ColladaFileFormatExportPreferences.HideEmptyAssembliesKey, false }
            };

            // "Inches" is parsed into ELengthUnit.Inches; the boolean is applied as given.
            Assert.True(format.SetNamedOptions(settings).Success);
            Assert.Equal(ELengthUnit.Inches, options.DesiredLengthUnit);
            Assert.False(options.HideEmptyAssemblies);

            settings = new ListDictionary { { ColladaFileFormatExportPreferences.LengthUnitKey, "Cubits" } };
            IOutputArgs result = format.SetNamedOptions(settings);

            Assert.False(result.Success);
            Assert.StartsWith(ColladaFileFormatExportPreferences.LengthUnitKey + " has bad setting", result.ErrorMessage);
            // The unit keeps the Inches set by the previous call.
            Assert.Equal(ELengthUnit.Inches, options.DesiredLengthUnit);

            // A valid option after the bad unit does not turn the result back into success.
            settings = new ListDictionary
            {
                { ColladaFileFormatExportPreferences.LengthUnitKey, "Cubits" },
                { ColladaFileFormatExportPreferences.Rotate90AboutXKey, true }
            };
            // ListDictionary keeps insertion order, so the bad unit is met before the rotation
            // key.
            result = format.SetNamedOptions(settings);

            Assert.False(result.Success);
            Assert.StartsWith(ColladaFileFormatExportPreferences.LengthUnitKey + " has bad setting", result.ErrorMessage);
            Assert.True(options.Rotate90AboutX);
        }
    }
}
