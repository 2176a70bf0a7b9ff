/*
 * Runs the SolidWorks import end to end inside the test process and checks what lands in the
 * document: parts, instances, imported attributes, face colours, annotations and views. Import
 * fills the translator's static settings, makes the format its service channel, connects, runs
 * SWImporter.DoImport, and in every case clears the channel and exits the application afterwards.
 * Because those settings are static, each Import call sets all of them again before running. Some
 * tests read models from the output's models folder; others write a small XML model into a fresh
 * temporary folder first. ImportedValue reads an imported attribute as a string, and SetField
 * writes a private field.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceModel.Description;
using Selmevex.Core.Component.Cad.Implementation.Formats;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.DynamicObjectModel;
using Selmevex.Core.Framework.TranslationLogging;
using Selmevex.Core.Framework.Utility;
using Xunit;

namespace Selmevex.SolidWorks.Tests
{
    /// <summary>
    /// The import of the CAD system's files. The format (SolidWorksAdvancedFileFormat) normally starts the translator
    /// (CoreSWTranslator) as a process that calls back over a named pipe, which does not run under Mono here;
    /// these tests start behind the format's read licence check and do the translator's part in
    /// process: the translator's settings as its Main sets them from the arguments the format
    /// passes, with the format itself as the translator's service.
    /// </summary>
    public class SolidWorksImportTests
    {
        /// <summary>
        /// Resolved against the test binary's folder, so bracket.sldasm and sheet.slddrw must be
        /// copied into a models folder beside the built tests.
        /// </summary>
        private static readonly string Models = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "models");

        [Fact]
        public void AssemblyArrivesInTheDocumentWithColoursPropertiesAnnotationsAndViews()
        {
            ICadDocument cadDocument = Import(Path.Combine(Models, "bracket.sldasm"));
            ICadProduct product = cadDocument.GetProduct();

            // Components: the assembly under the root, its two plates sharing one part.
            ICadAssembly bracket = (ICadAssembly)product.RootAssembly.Instances.Single(i => i.Name == "bracket").ReferencedEntity;
            // Sorting the names makes the check independent of the order in which the translator
            // sends the instances.
            Assert.Equal(new[] { "plate-1", "plate-2" }, bracket.Instances.Select(i => i.Name).OrderBy(n => n).ToArray());
            Assert.Equal(1, product.PartCount);

            ICadPart plate = product.Parts.Single();
            Assert.Equal("PL-100", ImportedValue(plate, "PartNumber"));
            Assert.Equal("Example bracket", ImportedValue(bracket, "Project"));

            // Colours: the face's own colour and the body's colour on the other faces.
            var faceColours = plate.Bodies.SelectMany(b => b.GetMesh().TriStripFaceList).Select(f => f.Color).ToList();
            // Colour channels are doubles, so each one is compared within 1e-3 rather than for
            // equality.
            Assert.Contains(faceColours, c => c != null && System.Math.Abs(c.B - 0.9) < 1e-3 && System.Math.Abs(c.R - 0.1) < 1e-3);
            Assert.Contains(faceColours, c => c != null && System.Math.Abs(c.R - 0.8) < 1e-3 && System.Math.Abs(c.B - 0.2) < 1e-3);

            // AllEntities gathers annotations from the whole product, so these checks do not
            // depend on which assembly or part holds them.
            var gdts = product.AllEntities.OfType<ICadGdtAnnotation>().ToList();
            Assert.Contains(gdts, g => g.GdtType == GdtType.Note);
            Assert.Contains(gdts, g => g.GdtType == GdtType.FeatureControlFrame);
            Assert.Contains(gdts, g => g.GdtType == GdtType.DisplayDimension);
            // Single also asserts that the assembly carries exactly one feature control frame.
            ICadGdtAnnotation flatness = gdts.Single(g => g.GdtType == GdtType.FeatureControlFrame);
            Assert.Equal("Flatness1", ImportedValue(flatness, "DimXpert Annotation Name"));
            Assert.Contains(product.Views, v => v.Name == "Inspection (3D View)");
        }

        [Fact]
        public void PartAsTopDocumentArrivesWithItsFacesPropertiesAndAnnotations()
        {
            // A block of its own (no DimXpert scheme): coloured faces, a note, a flatness frame on
            // the top face and a 3D view showing both.
            string folder = Path.Combine(Path.GetTempPath(), "SWTemp", Guid.NewGuid().ToString());
            Directory.CreateDirectory(folder);
            string[] colours = { "1 0 0", "0 1 0", "0 0 1", "1 1 0", "0 1 1", "1 0 1" };
            string[] faces = { "0 0 1; 1 0 1; 1 1 1; 0 1 1", "0 0 0; 0 1 0; 1 1 0; 1 0 0", "0 0 0; 1 0 0; 1 0 1; 0 0 1",
                               "0 1 0; 0 1 1; 1 1 1; 1 1 0", "0 0 0; 0 0 1; 0 1 1; 0 1 0", "1 0 0; 1 1 0; 1 1 1; 1 0 1" };
            File.WriteAllText(Path.Combine(folder, "block.sldprt"), "<model kind='part'>"
                + "<property name='PartNumber' type='text' value='BL-7' configuration='Default'/><body name='Block'>"
                + string.Concat(faces.Select((f, i) => $"<face name='F{i}' colour='{colours[i]}'>{f}</face>"))
                + "</body><annotation-view name='*Front'/>"
                + "<annotation type='note' name='DetailItem1' view='*Front' position='0.5 1.2 1'><text>PAINT ALL FACES</text>"
                + "<display><text position='0.5 1.2 1'>PAINT ALL FACES</text></display></annotation>"
                + "<annotation type='gtol' name='DetailItem2' view='*Front' position='0.5 0.5 1.1' faces='F0'><frame values='0.05' symbols='FLAT'/>"
                + "<display><line>0.5 0.5 1.1 0.7 0.5 1.1</line><text position='0.5 0.5 1.1'>0.05</text></display></annotation>"
                + "<view3d name='Check' views='*Front'/></model>");

            ICadProduct product = Import(Path.Combine(folder, "block.sldprt")).GetProduct();

            ICadPart block = product.Parts.Single();
            Assert.Equal("BL-7", ImportedValue(block, "PartNumber"));
            var faceColours = block.Bodies.SelectMany(b => b.GetMesh().TriStripFaceList).Select(f => f.Color).ToList();
            // One colour per face of the unit cube, so six in all, including any null colours.
            Assert.Equal(6, faceColours.Count);
            Assert.Contains(faceColours, c => c != null && c.R > 0.99 && c.G < 0.01 && c.B > 0.99);

            // The part's annotations and the 3D view's copies: texts kept, the frame on the top face.
            var gdts = product.AllEntities.OfType<ICadGdtAnnotation>().ToList();
            // The *Front annotation view holds one note and one frame, and view3d 'Check' lists
            // *Front, so each arrives twice: two notes and two frames.
            Assert.Equal(2, gdts.Count(g => g.GdtType == GdtType.Note));
            Assert.All(gdts.Where(g => g.GdtType == GdtType.Note), g => Assert.Equal("PAINT ALL FACES", ImportedValue(g, "Text")));
            var frames = gdts.Where(g => g.GdtType == GdtType.FeatureControlFrame).ToList();
            Assert.Equal(2, frames.Count);
            // The single association on each frame comes from faces='F0' on the gtol annotation.
            Assert.All(frames, g => Assert.Equal(1, g.GdtAssociationCount));
            // "Frame1:Tolerance1" carries the frame's values attribute, '0.05', as written in the
            // model without a unit.
            Assert.Equal("0.05", ImportedValue(frames[0], "Frame1:Tolerance1"));
            Assert.Contains(product.Views, v => v.Name == "Check (3D View)");
        }

        [Fact]
        public void DimXpertToleranceArrivesWithItsToleranceData()
        {
            ICadProduct product = Import(Path.Combine(Models, "bracket.sldasm")).GetProduct();

            ICadGdtAnnotation flatness = product.AllEntities.OfType<ICadGdtAnnotation>().Single(g => g.GdtType == GdtType.FeatureControlFrame);
            // The DimXpert tolerance from the bracket model carries its unit, unlike the plain
            // frame value in the hand-written block.
            Assert.Equal("0.05mm", ImportedValue(flatness, "DimXpert Geometric Tolerance"));
        }

        [Fact]
        public void PartWithACenterLineInItsViewArrivesWithTheViewsOtherAnnotations()
        {
            string folder = Path.Combine(Path.GetTempPath(), "SWTemp", Guid.NewGuid().ToString());
            Directory.CreateDirectory(folder);
            // The centre line sits in the same annotation view as the note, and the test checks
            // that the note and the 3D view still arrive beside it.
            File.WriteAllText(Path.Combine(folder, "pin.sldprt"), "<model kind='part'><body name='Pin'>"
                + "<face name='F0'>0 0 0; 1 0 0; 1 1 0; 0 1 0</face></body><annotation-view name='*Front'/>"
                + "<annotation type='centerline' name='CenterLine1' view='*Front' position='0.5 0.5 0'>"
                + "<display><line>0.5 0 0 0.5 1 0</line></display></annotation>"
                + "<annotation type='note' name='DetailItem1' view='*Front' position='0.5 1.2 0'><text>PIN</text>"
                + "<display><text position='0.5 1.2 0'>PIN</text></display></annotation>"
                + "<view3d name='Check' views='*Front'/></model>");

            ICadProduct product = Import(Path.Combine(folder, "pin.sldprt")).GetProduct();

            Assert.Contains(product.AllEntities.OfType<ICadGdtAnnotation>(), g => g.GdtType == GdtType.Note);
            Assert.Contains(product.Views, v => v.Name == "Check (3D View)");
        }

        [Fact]
        public void HiddenAnnotationOfAPartIsNotImported()
        {
            string folder = Path.Combine(Path.GetTempPath(), "SWTemp", Guid.NewGuid().ToString());
            Directory.CreateDirectory(folder);
            // Only DetailItem2 is marked hidden='true'. DetailItem1 has no hidden attribute and no
            // display element.
            File.WriteAllText(Path.Combine(folder, "tab.sldprt"), "<model kind='part'><body name='Tab'>"
                + "<face name='F0'>0 0 0; 1 0 0; 1 1 0; 0 1 0</face></body><annotation-view name='*Front'/>"
                + "<annotation type='note' name='DetailItem1' view='*Front' position='0.5 1.2 0'><text>SHOWN</text></annotation>"
                + "<annotation type='note' name='DetailItem2' view='*Front' position='0.5 1.5 0' hidden='true'><text>HIDDEN</text></annotation>"
                + "</model>");

            ICadProduct product = Import(Path.Combine(folder, "tab.sldprt")).GetProduct();

            var notes = product.AllEntities.OfType<ICadGdtAnnotation>().Where(g => g.GdtType == GdtType.Note).ToList();
            // Without this check, Assert.All would pass on an empty list even if no note were
            // imported.
            Assert.NotEmpty(notes);
            Assert.All(notes, g => Assert.Equal("SHOWN", ImportedValue(g, "Text")));
        }

        [Fact]
        public void AssemblyCrossesTheServiceSerializerWithItsInstances()
        {
            // The serializer the service contract's assembly operations use on both ends of the pipe.
            var behaviour = new CoreSWTranslator.NetDataContractSerializerOperationBehavior(
                new OperationDescription("AppendAssemblyToCadDocument", new ContractDescription("ISWAdvancedFormatService")));
            // Known types are left empty, so the round trip relies on what the serializer records
            // itself.
            var serializer = behaviour.CreateSerializer(typeof(ICadAssembly), "cadAssembly", "http://tempuri.org/", new List<Type>());

            ICadProduct product = new CadDocument().GetProduct();
            ICadAssembly root = product.CreateRootAssembly();
            ICadPart plate = product.CreateCadPart();
            plate.Name = "plate";
            ICadInstance instance = product.CreateCadInstance();
            instance.Name = "plate-1";
            instance.ReferencedEntity = plate;
            root.AddInstance(instance);

            // Position is reset to 0 after writing, because ReadObject would otherwise start at
            // the end of the stream.
            var message = new MemoryStream();
            serializer.WriteObject(message, root);
            message.Position = 0;
            var received = (ICadAssembly)serializer.ReadObject(message);

            Assert.Equal("plate-1", received.Instances.Single().Name);
            // This checks that the referenced part crosses the serializer with its instance, not
            // only the instance's own name.
            Assert.Equal("plate", received.Instances.Single().ReferencedEntity.Name);
        }

        [Fact]
        public void DrawingIsRefusedByTheFormat()
        {
            var format = new SolidWorksAdvancedFormat();
            // The same format instance accepts the assembly and refuses the drawing, so the result
            // depends on the file and not on the instance's state.
            Assert.True(format.CanHandleImportFile(Path.Combine(Models, "bracket.sldasm")));
            Assert.False(format.CanHandleImportFile(Path.Combine(Models, "sheet.slddrw")));
        }

        [Fact]
        public void ReadingWithoutLicenceFails()
        {
            var format = new SolidWorksAdvancedFormat();
            ICadDocument cadDocument = new CadDocument();
            // Unlike Import, this goes through the public ReadDocument and its licence check, with
            // null as the last argument.
            IOutputArgs result = format.ReadDocument(Path.Combine(Models, "bracket.sldasm"), ref cadDocument, 1, null);
            Assert.False(result.Success);
            Assert.Contains("license", result.ErrorMessage);
        }

        /// <summary>
        /// What the format's read does once its licence check passed, with the translator run in
        /// this process instead of as CoreSWTranslator.exe.
        /// </summary>
        private static ICadDocument Import(string fileName)
        {
            // The screen resolution the annotation drawing reads, as every Windows user profile
            // has it (Mono keeps a registry of its own, without it).
            using (var desktop = Microsoft.Win32.Registry.CurrentUser.CreateSubKey("Control Panel\\Desktop"))
            {
                // A value is written only when it is missing, so an existing LogPixels entry is
                // kept; 96 is the value written otherwise.
                if (desktop.GetValue("LogPixels") == null)
                {
                    desktop.SetValue("LogPixels", 96);
                }
            }

            var format = new SolidWorksAdvancedFormat();
            ICadDocument cadDocument = new CadDocument();
            cadDocument.GetProduct().CreateRootAssembly();
            // The format's private currentDocument is set so that the translator's callbacks into
            // the format write into this document.
            SetField(format, "currentDocument", cadDocument);

            // The translator's arguments: -i -f -rootId -docId -pid -importActionId.
            SWTranslator.InputFilePath = fileName;
            // Each import gets a fresh temporary folder under SWTemp.
            SWTranslator.TempFolderPath = Path.Combine(Path.GetTempPath(), "SWTemp", Guid.NewGuid().ToString());
            Directory.CreateDirectory(SWTranslator.TempFolderPath);
            SWTranslator.RootId = cadDocument.GetProduct().RootAssembly.Id;
            // The document's current id ceiling is passed on, as the format passes it in the
            // -docId argument.
            SWTranslator.HighestAllocatedDocId = cadDocument.HighestAllocatedId;
            SWTranslator.ImportActionId = 1;

            using (var logger = new TranslationLoggerBuilder().Build())
            {
                // The logger is disposed when the using block ends, after DoImport and the cleanup
                // have run.
                SWTranslator.logger = logger;
                SWTranslator.FormatServiceChannel = format;
                // ConnectToSolidWorks is private, so it is reached by reflection and called with
                // true.
                typeof(SWTranslator).GetMethod("ConnectToSolidWorks", BindingFlags.NonPublic | BindingFlags.Static)
                    .Invoke(null, new object[] { true });
                // This is set after connecting, so it replaces whatever value ConnectToSolidWorks
                // left in the flag.
                SWTranslator.SolidWorksAlreadyRunning = false;
                try
                {
                    SWImporter.DoImport();
                }
                finally
                {
                    // Clearing the static channel in finally keeps a failed import from leaving
                    // this format as the service for the next test's import.
                    SWTranslator.FormatServiceChannel = null;
                    SWTranslator.SolidWorksApp.ExitApp();
                }
            }

            // The occurrence tree is refreshed first so that the default view is assigned over the
            // finished tree.
            cadDocument.GetProduct().RefreshOccurrenceTree();
            cadDocument.GetProduct().AutoAssignDefaultView();
            return cadDocument;
        }

        private static string ImportedValue(ICadEntity entity, string name)
        {
            // A missing attribute gives null instead of throwing, so an Assert.Equal against an
            // expected string fails with a readable message.
            return entity.GetImportedAttributeValue(new DynamicAttributeId(DynamicAttributeId.ImportedAttributeIdBase, name, true))?.ToString();
        }

        private static void SetField(object target, string name, object value)
        {
            // The field is looked up on the target's runtime type with non-public instance flags,
            // by its exact name.
            target.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(target, value);
        }
    }
}
