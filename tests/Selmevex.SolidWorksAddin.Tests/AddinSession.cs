/*
 * Sets up one add-in test session. It creates a temporary folder and the CAD application object,
 * opens a part from a small XML model written into that folder, and loads the add-in against it.
 * The part gets a cadId, names on two faces and annotation data under a third-party storage key,
 * which tie annotation 7 to those faces and to the Front view. ActivatePartFromDrawing opens a
 * drawing and then switches back to the part. Dispose unloads the add-in by its cookie and deletes
 * the folder.
 */
using System;
using System.IO;
using System.Text;
using System.Xml;
using Selmevex.Core.Framework.Primitives;
using Selmevex.Core.Solidworks.Addin;
using SolidWorks.Interop.sldworks;

namespace Selmevex.SolidWorksAddin.Tests
{
    /// <summary>
    /// The CAD system's stand-in with a part the workstation wrote (cadId 5, faces 5000001 and
    /// 5000002, annotation 7 drawn at (40, 30) in view "Front") open, and the add-in loaded.
    /// </summary>
    internal sealed class AddinSession : IDisposable
    {
        public AddinSession()
        {
            // A unique folder per session so sessions never share files.
            Folder = Path.Combine(Path.GetTempPath(), "swaddin-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Folder);
            App = new SldWorksClass();
            // The model declares cadId 5, one solid body of three faces given as four corner
            // points each, and the Front view with an identity rotation.
            Part = (SwPartDocument)App.OpenDoc7(App.GetOpenDocSpec(Write("bracket.sldprt", @"<model kind='part'>
  <property name='cadId' type='text' value='5'/>
  <body name='Body1' type='solid'>
    <face>0 0 0; 100 0 0; 100 60 0; 0 60 0</face>
    <face>0 0 10; 100 0 10; 100 60 10; 0 60 10</face>
    <face>0 0 0; 100 0 0; 100 0 10; 0 0 10</face>
  </body>
  <annotation-view name='Front' rotation='1 0 0 0 1 0 0 0 1'/>
</model>")));
            // Only the first two faces get names. AssocFaceIds in the annotation data refers to
            // these names.
            Part.Bodies[0].Faces[0].ModelName = "5000001";
            Part.Bodies[0].Faces[1].ModelName = "5000002";
            // Written before LoadAddin, so the data is already on the part when the add-in starts.
            Part.SetThirdPartyStorage("SELMEVEX-ANNOTATIONVIZDATA", Encoding.UTF8.GetBytes(AnnotationStream()));
            Addin = new QuasaRix();
            // Dispose passes this cookie to UnloadAddin.
            Cookie = App.LoadAddin(Addin);
        }

        public string Folder { get; }
        public SldWorksClass App { get; }
        public SwPartDocument Part { get; }
        public QuasaRix Addin { get; }
        public int Cookie { get; }

        public string Write(string name, string text)
        {
            string file = Path.Combine(Folder, name);
            File.WriteAllText(file, text);
            return file;
        }

        /// <summary>Makes the part active again (as the user does), so the add-in reads its annotations.</summary>
        public void ActivatePartFromDrawing()
        {
            // Opening the drawing makes it the active document. Its file declares only its kind.
            App.OpenDoc7(App.GetOpenDocSpec(Write("sheet.slddrw", "<model kind='drawing'/>")));
            int errors = 0;
            // errors is filled through ref by the call and is not checked here.
            App.ActivateDoc3(Part.GetTitle(), false, 0, ref errors);
        }

        private static string AnnotationStream()
        {
            var primitives = new Primitives();
            // The single vertex at (40, 30, 0) that forms the annotation's drawing data.
            primitives.AddVertex(40f, 30f, 0f);
            var text = new StringBuilder();
            // No XML declaration, so the stored text starts at the SelmevexData element.
            using (var writer = XmlWriter.Create(text, new XmlWriterSettings { OmitXmlDeclaration = true, Indent = true }))
            {
                writer.WriteStartElement("SelmevexData");
                writer.WriteStartElement("Annotations");
                writer.WriteStartElement("Annotation");
                writer.WriteElementString("Id", "7");
                writer.WriteStartElement("Properties");
                writer.WriteStartElement("Property");
                writer.WriteAttributeString("Key", "Type");
                writer.WriteString("Flatness");
                writer.WriteEndElement();
                writer.WriteEndElement();
                // The ids are joined by ';' and match the ModelName values set on the part.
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
                // The view lists annotation 7 by its id.
                writer.WriteElementString("AnnIds", "7");
                writer.WriteEndElement();
                writer.WriteEndElement();
                writer.WriteEndElement();
            }
            return text.ToString();
        }

        public void Dispose()
        {
            try
            {
                // An ArgumentException from unloading is caught so the folder below is still
                // deleted.
                App.UnloadAddin(Cookie);
            }
            catch (ArgumentException)
            {
                // The add-in releases the application as a COM object last; the stand-in is not one.
            }
            Directory.Delete(Folder, true);
        }
    }
}
