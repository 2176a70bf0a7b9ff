using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Xml;
using Microsoft.Win32;
using Selmevex.Core.Framework.Primitives;
using Selmevex.Core.Solidworks.Addin.Support;
using SolidWorks.Interop.sldworks;

namespace Selmevex.Core.Solidworks.Addin.Example
{
    /// <summary>
    /// Plays the CAD system's part for the add-in, on the CAD system's stand-in: installs the
    /// workstation's programs where the add-in looks for them, opens a part the workstation wrote
    /// (with its annotations in the document's third-party stream), loads QuasaRix, and then does
    /// what a user does: switches documents, runs the add-in's commands, clicks an annotation, runs
    /// a command that rebuilds the bodies, opens a 3D PDF. Windows Forms dialogs need a display
    /// (run under xvfb-run); a helper timer answers them as the user would.
    /// </summary>
    public static class Program
    {
        private const string StreamName = "SELMEVEX-ANNOTATIONVIZDATA";

        [STAThread]
        public static int Main(string[] args)
        {
            string work = args.Length > 0 ? Path.GetFullPath(args[0]) : Path.Combine(Path.GetTempPath(), "swaddin-example");
            Directory.CreateDirectory(work);
            string install = Install(work);
            Console.WriteLine("Workstation installed for the add-in at " + install);

            var app = new SldWorksClass();
            var part = (SwPartDocument)app.OpenDoc7(app.GetOpenDocSpec(WritePart(work)));
            PrepareAsWrittenByWorkstation(part);

            var addin = new QuasaRix();
            int cookie = app.LoadAddin(addin);
            Console.WriteLine("ConnectToSW: cookie " + cookie);
            foreach (var command in app.CommandManagerOf(cookie).Commands)
            {
                Console.WriteLine("  command {0} ({1}): {2}, enabled: {3}", command.Name, command.CommandId, command.CallbackFunction,
                    app.IsCommandEnabled(cookie, command.CallbackFunction));
            }
            Console.WriteLine("  file-open items: " + string.Join(", ", app.FileOpenItems.Select(i => i.Key + " -> " + i.Value.Item2)));

            // The user opens a drawing: the add-in attaches nothing to it and its commands stay disabled.
            var drawing = app.OpenDoc7(app.GetOpenDocSpec(WriteModel(work, "sheet.slddrw", "<model kind='drawing'/>")));
            Console.WriteLine("Drawing active: handler attached: {0}, Publish PDF enabled: {1}",
                addin.HasOpenDoc(drawing), app.IsCommandEnabled(cookie, "PublishPdf"));

            // The user goes back to the part: the add-in reads its annotations and views.
            int errors = 0;
            app.ActivateDoc3(part.GetTitle(), false, 0, ref errors);
            Console.WriteLine("Part active: handler attached: {0}, annotations drawn: {1}", addin.HasOpenDoc(part), string.Join(",", DrawnAfterRedraw(part)));

            // The user selects the annotation view "Front" in the tree.
            var front = part.AnnotationViews.FirstOrDefault(v => v.Name == "Front");
            if (front != null)
            {
                ((SwSelectionManager)part.SelectionManager).SelectByUser(front);
                Console.WriteLine("Selected annotation view: " + front.Name);
            }

            // The user clicks the flatness annotation drawn at (40, 30).
            Pick(app, part, 41, 30);

            // The user runs command 70, which rebuilds the imported bodies: the add-in keeps the face names.
            app.RunCommand(70, null, () => part.Bodies[0].Faces[0].ModelName = "");
            Console.WriteLine("Command 70: first face name after the command: '{0}', open documents: {1}", part.Bodies[0].Faces[0].ModelName, app.GetDocumentCount());

            // The commands, as the command group calls them (the licence check only greys them out).
            Run(app, cookie, "AuthorInSelmevexCore");
            string commandLine = Path.Combine(install, "coreide-arguments.txt");
            if (WaitForFile(commandLine))
            {
                Console.WriteLine("  workstation started with: " + File.ReadAllText(commandLine).Trim());
            }
            var helper = StartUserHelper();
            Run(app, cookie, "ShowPreferences");
            Console.WriteLine("  saved preferences: AttachStepFileToPdf={0}, ExportGdtScope={1}", new AddInPreferences().AttachStepFileToPdf, new AddInPreferences().ExportGdtScope);
            Run(app, cookie, "ShowHelp");
            Run(app, cookie, "PublishPdf");
            PublishPastTheSettingsDialog(work, install, part);

            // The user opens a 3D PDF through the add-in's file-open item: the recipe runner imports it.
            string pdf = WriteModel(work, "drawing.pdf", "%PDF-1.4\n%%EOF\n");
            Console.WriteLine("Open " + pdf + " with the add-in: " + app.OpenWithAddin(pdf));
            helper.Stop();

            try
            {
                Console.WriteLine("DisconnectFromSW: " + app.UnloadAddin(cookie));
            }
            catch (ArgumentException e)
            {
                // The add-in gives the application and command manager back as COM objects; the
                // stand-in's are plain objects, so that last release fails after the clean-up ran.
                Console.WriteLine("DisconnectFromSW: handlers detached, command group removed (" + app.CommandManagerOf(cookie)?.Groups.Count
                    + " groups left); releasing the stand-in as a COM object fails: " + e.Message);
            }
            Console.WriteLine("Messages to the user: " + app.Messages.Count);
            return 0;
        }

        /// <summary>
        /// Puts the recipe runner (this program's folder holds CoreWrapper.exe and its libraries)
        /// under the name the add-in starts, with a recorder in place of the workstation's WPF start
        /// (coreide.exe, which does not run here), and registers the folder as the installer does.
        /// </summary>
        private static string Install(string work)
        {
            string install = Path.Combine(work, "install");
            Directory.CreateDirectory(install);
            foreach (var file in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory))
            {
                string name = Path.GetFileName(file);
                if (name.StartsWith("SwAddinExample") || name.StartsWith("Selmevex.Core.Solidworks.Addin"))
                {
                    continue;
                }
                string target = Path.Combine(install, name == "CoreWrapper.exe" ? "corewrapper.exe" : name);
                File.Copy(file, target, true);
            }
            string recorder = Path.Combine(install, "coreide.exe");
            File.WriteAllText(recorder, "#!/bin/sh\nprintf '%s ' \"$@\" > \"$(dirname \"$0\")/coreide-arguments.txt\"\n");
            Process.Start("chmod", "+x \"" + recorder + "\"").WaitForExit();
            using (var key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\SELMEVEX\CORE4.0\COREWORKSTATION"))
            {
                key.SetValue("PATH", install);
            }
            return install;
        }

        private static string WriteModel(string work, string name, string text)
        {
            string file = Path.Combine(work, name);
            File.WriteAllText(file, text);
            return file;
        }

        /// <summary>A part of cadId 5 with one square body; faces 5000001 and 5000002 carry the annotation.</summary>
        private static string WritePart(string work)
        {
            return WriteModel(work, "bracket.sldprt", @"<model kind='part'>
  <property name='cadId' type='text' value='5'/>
  <feature name='Plane Front' type='RefPlane'/>
  <body name='Body1' type='solid'>
    <face>0 0 0; 100 0 0; 100 60 0; 0 60 0</face>
    <face>0 0 10; 100 0 10; 100 60 10; 0 60 10</face>
    <face>0 0 0; 100 0 0; 100 0 10; 0 0 10</face>
  </body>
  <annotation-view name='Front' rotation='1 0 0 0 1 0 0 0 1'/>
</model>");
        }

        /// <summary>
        /// Gives the part what the workstation writes into a part it exports: face names and the
        /// third-party stream of annotations (semantic data, faces, drawing data) and views.
        /// </summary>
        private static void PrepareAsWrittenByWorkstation(SwPartDocument part)
        {
            part.Bodies[0].Faces[0].ModelName = "5000001";
            part.Bodies[0].Faces[1].ModelName = "5000002";
            var primitives = new Primitives();
            primitives.AddVertex(40f, 30f, 0f);
            primitives.AddVertex(60f, 30f, 0f);
            var text = new StringBuilder();
            using (var writer = XmlWriter.Create(text, new XmlWriterSettings { OmitXmlDeclaration = true, Indent = true }))
            {
                writer.WriteStartElement("SelmevexData");
                writer.WriteStartElement("Annotations");
                writer.WriteStartElement("Annotation");
                writer.WriteElementString("Id", "7");
                writer.WriteStartElement("Properties");
                foreach (var property in new[] { new[] { "Type", "Flatness" }, new[] { "Tolerance", "0.05" } })
                {
                    writer.WriteStartElement("Property");
                    writer.WriteAttributeString("Key", property[0]);
                    writer.WriteString(property[1]);
                    writer.WriteEndElement();
                }
                writer.WriteEndElement();
                writer.WriteElementString("AssocFaceIds", "5000001;5000002");
                writer.WriteStartElement("VizData");
                primitives.WriteXml(writer);
                writer.WriteEndElement();
                writer.WriteEndElement();
                writer.WriteEndElement();
                writer.WriteStartElement("Views");
                writer.WriteStartElement("View");
                writer.WriteElementString("Name", "Front");
                writer.WriteElementString("ShowMode", "true");
                writer.WriteElementString("WindowSize", "50");
                writer.WriteElementString("CameraPosition", "0 0 0");
                writer.WriteElementString("TargetDistance", "100");
                writer.WriteElementString("IsSection", "false");
                writer.WriteElementString("AnnIds", "7");
                writer.WriteEndElement();
                writer.WriteEndElement();
                writer.WriteEndElement();
            }
            part.SetThirdPartyStorage(StreamName, Encoding.UTF8.GetBytes(text.ToString()));
        }

        private static IEnumerable<int> DrawnAfterRedraw(SwPartDocument part)
        {
            ((ModelView)part.ActiveView).GraphicsRedraw(null);
            return OpenGL.LastDrawn;
        }

        /// <summary>The user clicks the part's window; the add-in picks, highlights and shows the Annotation page.</summary>
        private static void Pick(SldWorksClass app, SwPartDocument part, int x, int y)
        {
            var mouse = (SwMouse)((ModelView)part.ActiveView).GetMouse();
            try
            {
                mouse.Click(x, y, x, y, 0);
            }
            catch (Exception e) when (IsWpfMissing(e))
            {
                Console.WriteLine("  the Annotation page's WPF list (SemanticDataControl) does not run here: " + e.GetType().Name);
            }
            Console.WriteLine("Click at ({0}, {1}): picked {2}, faces highlighted: {3}", x, y, string.Join(",", OpenGL.Selected),
                string.Join(",", app.Selection.OfType<IEntity>().Select(f => f.ModelName)));
        }

        private static bool IsWpfMissing(Exception e)
        {
            for (; e != null; e = e.InnerException)
            {
                if (e is FileNotFoundException || e is TypeLoadException || e is TypeInitializationException)
                {
                    return true;
                }
            }
            return false;
        }

        private static void Run(SldWorksClass app, int cookie, string callback)
        {
            Console.WriteLine("Command " + callback + ":");
            try
            {
                app.CallAddin(cookie, callback);
            }
            catch (Exception e) when (IsWpfMissing(e))
            {
                Console.WriteLine("  its dialog hosts a WPF control, which does not run here: " + e.Message);
            }
        }

        /// <summary>
        /// PublishPdf past its WPF settings dialog, with the dialog's defaults: RecipeCreator writes
        /// the export recipe for the preferences and the recipe runner is started on it with the
        /// add-in's command line.
        /// </summary>
        private static void PublishPastTheSettingsDialog(string work, string install, SwPartDocument part)
        {
            var preferences = new AddInPreferences();
            var order = new ObjectOrderViewModel();
            order.InitFromString(preferences.ObjectOrder);
            string pdf = Path.Combine(work, Path.GetFileNameWithoutExtension(part.PathName) + ".pdf");
            string recipe = RecipeCreator.CreateExportRecipe(part.PathName, preferences.ExportGdtScope, preferences.ExportAttributeScope,
                preferences.ExportSupplementalGeometryScope, preferences.ExportVisualizationDataOnly, preferences.ExportVisualizationMeshQuality,
                pdf, Selmevex.Core.Framework.Formats.PdfLengthUnit.Millimeters, "", preferences.ToolbarVisible, preferences.SceneBackgroundColor,
                preferences.FitViewsToVisibleGDT, preferences.OptimizeForReader11, order.ObjectOrder);
            string recipeFile = Path.Combine(work, "publish.cax");
            string logFile = Path.Combine(work, "publish.log");
            File.WriteAllText(recipeFile, recipe);
            Console.WriteLine("  export recipe written: " + recipeFile);
            var process = Process.Start(Path.Combine(install, "corewrapper.exe"), string.Format("-recipeFile \"{0}\" -logFile \"{1}\" -id 1 -deletecax False -deletecad False", recipeFile, logFile));
            process.WaitForExit();
            Console.WriteLine("  corewrapper exit code {0}, log: {1}", process.ExitCode, File.Exists(logFile) ? File.ReadAllText(logFile).Trim() : "(none)");
        }

        private static bool WaitForFile(string file)
        {
            for (int i = 0; i < 50 && !File.Exists(file); i++)
            {
                System.Threading.Thread.Sleep(100);
            }
            return File.Exists(file);
        }

        /// <summary>
        /// Answers the dialogs as the user: ticks "Attach STEP file" in the preferences and presses
        /// OK; closes message boxes.
        /// </summary>
        private static Timer StartUserHelper()
        {
            var timer = new Timer { Interval = 500 };
            timer.Tick += (sender, e) =>
            {
                foreach (Form form in Application.OpenForms.Cast<Form>().ToList())
                {
                    if (form is PreferencesForm preferences && preferences.Visible)
                    {
                        preferences.AttachStepFileToPdf = true;
                        ((Button)preferences.AcceptButton).PerformClick();
                    }
                    else if (form.GetType().Name.Contains("MessageBox"))
                    {
                        Console.WriteLine("  message box: " + form.Text);
                        form.Close();
                    }
                }
            };
            timer.Start();
            return timer;
        }
    }
}
