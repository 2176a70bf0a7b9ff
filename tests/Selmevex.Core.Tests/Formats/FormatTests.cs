/*
 * Tests for the file formats. A test product is exported to CGX and read back through ImportCmd, a
 * recipe is saved through the CAX script format and reopened fully and minimally, and a licensed
 * export is refused before its writer runs. Further tests cover the licence manager refusing every
 * check, named options reaching a reader, and import file names being matched by wildcard
 * extension plus a content check. Each test creates its own temporary folder in the constructor,
 * and Dispose deletes it with its contents. ProbeFormat and ProbePreferences form a minimal
 * CadFileFormat whose reader records the preferences it receives.
 */
using System;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Configuration;
using System.IO;
using System.Linq;
using Selmevex.Core.Component.Cad.Implementation.Formats;
using Selmevex.Core.Framework.CommandSets;
using Selmevex.Core.Framework.Connectors;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Documents.Script;
using Selmevex.Core.Framework.Documents.Script.CommandArgs;
using Selmevex.Core.Framework.Documents.Script.Commands;
using Selmevex.Core.Framework.DynamicObjectModel;
using Selmevex.Core.Framework.Factory;
using Selmevex.Core.Framework.Formats;
using Selmevex.Core.Framework.Licensing;
using Selmevex.Core.Framework.Preferences;
using Selmevex.Core.Framework.Utility;
using Xunit;

namespace Selmevex.Core.Tests.Formats
{
    [Collection(ProductCollection.Name)]
    public sealed class FormatTests : IDisposable
    {
        /// <summary>
        /// xUnit constructs the class once per test, so the GUID keeps every test's folder
        /// separate.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "formats-" + Guid.NewGuid().ToString("N"));

        public FormatTests()
        {
            Directory.CreateDirectory(folder);
        }

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        [Fact]
        public void CgxProductIsWrittenAndReadBackThroughTheFactory()
        {
            var product = TestProduct.Open();
            string file = Path.Combine(folder, "product.cgx");

            // Export goes through the helper. The read goes through ImportCmd with a document
            // variable that starts null, passed by ref for the import to fill.
            IOutputArgs written = ImportExportFileHelpers.ExportCgxFile(file, product.Document, new ProgressTracker());
            Assert.True(written.Success, written.ErrorMessage);

            ICadDocument read = null;
            ICommandOutputArgs result = ImportCmd.ImportCgxFile(file, ref read, null, new ProgressTracker());

            Assert.True(result.Success, result.ErrorMessage);
            ICadProduct copy = read.GetProduct();
            // Names are sorted before comparing, so the check does not depend on the order in
            // which the parts come back.
            Assert.Equal(new[] { "Bolt", "Plate" }, copy.Parts.Select(p => p.Name).OrderBy(n => n));
            Assert.Equal("Steel", copy.Parts.Single(p => p.Name == "Bolt").GetAttributeValue(DynamicAttributeId.CreateImportedId("Material")));
            // The root occurrence's child nodes carry the part names Bolt and Plate, not the
            // instance names Bolt.1 and Plate.1.
            Assert.Equal(new[] { "Bolt", "Plate" }, copy.RootOccurrence.Nodes.Select(o => o.Name).OrderBy(n => n));
        }

        [Fact]
        public void CgxFormatRefusesAFileOfAnotherKind()
        {
            string file = Path.Combine(folder, "recipe.cgx");
            // Well-formed XML whose root is CaxFileFormat, given a .cgx name, so the CGX reader
            // fails and reports the root element it found.
            File.WriteAllText(file, "<CaxFileFormat><Version>1.0</Version></CaxFileFormat>");

            ICadDocument read = null;
            ICommandOutputArgs result = ImportCmd.ImportCgxFile(file, ref read, null, new ProgressTracker());

            Assert.False(result.Success);
            Assert.Contains("root element is 'CaxFileFormat'", result.ErrorMessage);
        }

        [Fact]
        public void RecipeIsSavedAndOpenedThroughTheCaxFormat()
        {
            var recipe = new CadScriptDocument();
            var import = new ImportCmdArgs("ImportCmd") { Filename = Path.Combine(folder, "in.cgx"), SpecifiedFormatId = FormatIds.CgxFileFormat };
            import.SetOption("Selmevex.Core.CadAdapter.Import.PmiScope", "TopLevel");
            recipe.AddCommandArg(import);
            recipe.AddCommandArg(new QueryCmdArgs("QueryCmd") { Name = "Bolts" });
            recipe.AddCommandArg(new ExportCmdArgs("ExportCmd") { Filename = Path.Combine(folder, "out.cgx") });
            string file = Path.Combine(folder, "recipe.cax");

            // The CAX format is fetched from the factory by the script format type, not by a
            // format id.
            IFormat cax = CoreToolkitFactory.Instance.GetFormat(EFactoryTypes.ICadScriptFormat);
            Assert.True(cax.SaveDocument(recipe, new CoreFileConnector { FilePath = file }, new ProgressTracker()));

            // false asks for a full read, and the out error serves only as the assertion message
            // when null comes back.
            var full = (CadScriptDocument)CadScriptDocument.OpenRecipeFile(file, false, out string error, new ProgressTracker());
            Assert.True(full != null, error);
            Assert.Equal(import.Filename, full.Imports.Single().Filename);
            Assert.Equal(FormatIds.CgxFileFormat, full.Imports.Single().SpecifiedFormatId);
            Assert.Equal("TopLevel", full.Imports.Single().GetOption("Selmevex.Core.CadAdapter.Import.PmiScope"));
            Assert.Equal(new[] { "Bolts" }, full.Queries.Select(q => q.Name));
            Assert.Equal(Path.Combine(folder, "out.cgx"), full.Exports.Single().Filename);

            // A minimal read, as used to list a recipe's files, keeps the imports and exports only.
            var minimal = (CadScriptDocument)CadScriptDocument.OpenRecipeFile(file, true, out error, new ProgressTracker());
            Assert.True(minimal != null, error);
            Assert.Equal(1, minimal.ImportCount);
            Assert.Equal(1, minimal.ExportCount);
            Assert.Empty(minimal.Queries);
        }

        [Fact]
        public void ExportIsRefusedAtTheLicenceCheckAndTheWriterBehindItWorks()
        {
            var product = TestProduct.Open();
            string file = Path.Combine(folder, "licensed.cgx");
            var export = new ExportCmdArgs("ExportCmd") { Filename = file, SpecifiedFormatId = FormatIds.CgxFileFormat };

            // With no licence, ExportFile fails at its licence check with the quoted message, and
            // the File.Exists check shows that no file was created.
            IOutputArgs refused = ImportExportFileHelpers.ExportFile(product.Document, export, new ProgressTracker(), out _);

            Assert.False(refused.Success);
            Assert.Contains("Required license to write file", refused.ErrorMessage);
            Assert.False(File.Exists(file));

            // Behind the check: the format's own writer.
            var format = (ICadFileFormat)CoreToolkitFactory.Instance.GetFormat(FormatIds.CgxFileFormat);
            string documentId = null;
            // documentId starts null and is passed by ref so the writer can set it.
            IOutputArgs written = format.WriteDocument(file, product.Document, export.ActionId, new ProgressTracker(), ref documentId);
            Assert.True(written.Success, written.ErrorMessage);
            // Reading the written file back and counting two parts, Bolt and Plate, shows that the
            // writer produced the whole product without any licence.
            Assert.Equal(2, ((ICadDocument)format.RetrieveDocument(new CoreFileConnector(file, null), out _)).GetProduct().Parts.Count());
        }

        [Fact]
        public void LicenceServerRefusesEveryCheckAndTheHandlerIsTold()
        {
            // Every licensing query answers false, including a zero bit mask.
            Assert.False(CoreLicenseManager.AreBitsEnabled(CoreLicenseManager.LicensingBits.EnterpriseLicense));
            Assert.False(CoreLicenseManager.IsSolidworkAddinEnabled());
            Assert.False(CoreLicenseManager.AreBitsEnabled(0));

            var handler = new RecordingLicenseHandler();
            var watcher = new LicenseWatcher(handler);

            // The checkout fails and the watcher holds no seat. The handler receives exactly one
            // event, the error carrying LastRefusal, with no changed or deactivated events.
            Assert.False(watcher.TryCheckoutAppLicense(false));
            Assert.False(watcher.HasSeat);
            Assert.Equal(new[] { "error: " + CoreLicenseManager.LastRefusal }, handler.Events);
        }

        [Fact]
        public void NamedOptionsReachTheReaderAndABadValueNamesItsKey()
        {
            var format = new ProbeFormat();
            // The values come in mixed types: a double, lower-case enum text, the string "0.5" and
            // a float. The assertions show they are converted to the preference types, so toplevel
            // becomes EScope.TopLevel and "0.5" becomes the float 0.5.
            var options = new ListDictionary
            {
                { ProbePreferences.ChordKey, 0.25 },
                { "Selmevex.Core.CadAdapter.Import.PmiScope", "toplevel" },
                { "Selmevex.Core.CadAdapter.Import.DefaultPartColor.R", 1.0 },
                { "Selmevex.Core.CadAdapter.Import.DefaultPartColor.G", "0.5" },
                { "Selmevex.Core.CadAdapter.Import.DefaultPartColor.B", 0f },
            };

            Assert.True(format.SetNamedOptions(options).Success);
            ICadDocument document = null;
            // part.probe is never written, yet the read succeeds because ProbeFormat's reader only
            // records the chord height and never opens the file.
            Assert.True(format.ReadDocument(Path.Combine(folder, "part.probe"), ref document, 3, new ProgressTracker()).Success);

            Assert.NotNull(document);
            // 0.25 replaces the default of 0, showing that named options are applied to the
            // preferences handed to OnReadDocument.
            Assert.Equal(0.25, format.ChordSeenByReader);
            Assert.Equal(EScope.TopLevel, format.GetImportOptions().ImportPmiScope);
            Assert.Equal(0.5f, format.GetImportOptions().DefaultPartColor.G);

            // A value the setting cannot take fails the call, and the message starts with the
            // setting's key.
            IOutputArgs bad = format.SetNamedOptions(new ListDictionary { { "Selmevex.Core.CadAdapter.Import.AttributesScope", "Sideways" } });
            Assert.False(bad.Success);
            Assert.StartsWith("Selmevex.Core.CadAdapter.Import.AttributesScope has bad setting", bad.ErrorMessage);
        }

        [Fact]
        public void ImportExtensionsMatchWithWildcardsAndTheContentCheck()
        {
            var format = new ProbeFormat();
            // gear.PROBE.3 matches the .probe* pattern despite its upper case and trailing number,
            // and its content starts with PROBE.
            string accepted = Path.Combine(folder, "gear.PROBE.3");
            string refused = Path.Combine(folder, "other.probe");
            File.WriteAllText(accepted, "PROBE");
            File.WriteAllText(refused, "something else");

            Assert.True(format.CanHandleImportFile(accepted));
            // A file that does not exist yet is accepted on its extension alone, so the content
            // check is not applied to it.
            Assert.True(format.CanHandleImportFile(Path.Combine(folder, "not-yet-written.probe")));
            Assert.False(format.CanHandleImportFile(refused));
            // .prob lacks the final e, so the pattern does not match.
            Assert.False(format.CanHandleImportFile(Path.Combine(folder, "gear.prob")));
            // ProbeFormat overrides only the import extension list, and export handling is refused
            // even for a file accepted for import.
            Assert.False(format.CanHandleExportFile(accepted));
        }

        /// <summary>
        /// Records each callback as a string so a test can compare the exact sequence of licence
        /// events.
        /// </summary>
        private sealed class RecordingLicenseHandler : ILicenseEventHandler
        {
            public System.Collections.Generic.List<string> Events { get; } = new System.Collections.Generic.List<string>();

            public void onLicenseChanged() => Events.Add("changed");

            public void onLicenseDeactivated() => Events.Add("deactivated");

            public void onLicenseError(string licenseError) => Events.Add("error: " + licenseError);

            public void onLicenseRectified() => Events.Add("rectified");
        }

        /// <summary>
        /// A format that reads files starting with "PROBE" and records the settings its reader
        /// is handed.
        /// </summary>
        private sealed class ProbeFormat : CadFileFormat
        {
            /// <summary>
            /// NaN until the reader runs, so a read that never happened can be told apart from one
            /// that saw 0.
            /// </summary>
            public double ChordSeenByReader { get; private set; } = double.NaN;

            /// <summary>
            /// A new GUID on each instance gives every probe format its own id.
            /// </summary>
            public override FormatId Id { get; } = new FormatId(Guid.NewGuid(), "Probe");

            public override string GetPopularName() => "Probe";

            public override int ReadBit => 1;

            public override int WriteBit => 1;

            /// <summary>
            /// The trailing * lets suffixes after .probe match, as in gear.PROBE.3.
            /// </summary>
            public override string[] GetImportSupportedFileExtensions() => new[] { ".probe*" };

            /// <summary>
            /// The ordinal comparison makes the content check case-sensitive, unlike the extension
            /// match.
            /// </summary>
            protected override bool OnCanHandleImportFile(string fileName) => File.ReadAllText(fileName).StartsWith("PROBE", StringComparison.Ordinal);

            protected override ICoreApplicationSettings CreateImportPreferences() => new ProbePreferences();

            protected override IOutputArgs OnReadDocument(string fileName, ICadDocument cadDocument, int importActionId, ICoreApplicationSettings importPreferences, ProgressTracker progressTracker)
            {
                // The cast expects the preferences object built by CreateImportPreferences.
                ChordSeenByReader = ((ProbePreferences)importPreferences).ChordHeight;
                return CoreOutputArgs.Succeed();
            }
        }

        private sealed class ProbePreferences : CadFileFormatImportPreferences
        {
            /// <summary>
            /// The key SetNamedOptions looks up; PreferenceKey maps it onto ChordHeight.
            /// </summary>
            public const string ChordKey = "Selmevex.Core.CadAdapter.Import.Probe.ChordHeight";

            [PreferenceKey(ChordKey)]
            [UserScopedSetting]
            [DefaultSettingValue("0")]
            public double ChordHeight
            {
                // Storage is indexed by property name, not by the preference key, and the default
                // text "0" gives 0.0 when nothing is set.
                get { return (double)this["ChordHeight"]; }
                set { this["ChordHeight"] = value; }
            }
        }
    }
}
