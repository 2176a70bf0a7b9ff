// Stand-in for the CAD system's application (ISldWorks / SldWorks): it opens documents from the
// stand-in's own model files (see ModelFile.cs), keeps the open documents and the active one,
// creates new parts, and holds the math utility, the symbol environment, the selection and the
// user preferences. It runs inside the calling process.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace SolidWorks.Interop.sldworks
{
    /// <summary>The application.</summary>
    public partial interface ISldWorks
    {
        object ActiveDoc { get; }
        bool UserControl { get; set; }
        bool UserControlBackground { get; set; }
        bool CommandInProgress { get; set; }
        object GetOpenDocSpec(string fileName);
        ModelDoc2 OpenDoc7(object specification);
        object ActivateDoc3(string name, bool useUserPreferences, int option, ref int errors);
        void CloseDoc(string name);
        void QuitDoc(string name);
        bool ExitApp();
        int GetDocumentCount();
        object GetDocuments();
        void DocumentVisible(bool visible, int type);
        IMathUtility GetMathUtility();
        int IsSame(object object1, object object2);
        object GetEnvironment();
        int GetProcessID();
        string GetUserPreferenceStringValue(int userPreferenceValue);
        bool SetUserPreferenceIntegerValue(int userPreferenceValue, int value);
        object NewDocument(string templateName, int paperSize, double width, double height);
    }

    /// <summary>The application (the class interface).</summary>
    public partial interface SldWorks : ISldWorks
    {
    }

    /// <summary>A document to open: file, how, and what was wrong.</summary>
    public interface IDocumentSpecification
    {
        string FileName { get; }
        bool IgnoreHiddenComponents { get; set; }
        bool InteractiveAdvancedOpen { get; set; }
        bool Silent { get; set; }
        int Error { get; }
    }

    /// <summary>A document specification of the stand-in.</summary>
    public class SwDocumentSpecification : IDocumentSpecification
    {
        public SwDocumentSpecification(string fileName)
        {
            FileName = fileName;
        }

        public string FileName { get; }

        public bool IgnoreHiddenComponents { get; set; }

        public bool InteractiveAdvancedOpen { get; set; }

        public bool Silent { get; set; }

        /// <summary>swFileLoadError_e of the last open: 2 file not found, 1 not a model file.</summary>
        public int Error { get; internal set; }
    }

    /// <summary>The application of the stand-in.</summary>
    public partial class SldWorksClass : SldWorks
    {
        private readonly List<SwDocument> documents = new List<SwDocument>();
        private readonly Dictionary<int, int> integerPreferences = new Dictionary<int, int>();
        private readonly Dictionary<int, string> stringPreferences = new Dictionary<int, string>();
        private readonly SwMathUtility mathUtility = new SwMathUtility();
        private readonly SwEnvironment environment = new SwEnvironment();
        private SwDocument active;
        private int newDocuments;

        /// <summary>Starts the application; the default part template is the stand-in's empty part.</summary>
        public SldWorksClass()
        {
            stringPreferences[0] = "part.prtdot";
        }

        /// <summary>The selected objects.</summary>
        public List<object> Selection { get; } = new List<object>();

        public object ActiveDoc => active;

        public bool UserControl { get; set; }

        public bool UserControlBackground { get; set; }

        public bool CommandInProgress { get; set; }

        public object GetOpenDocSpec(string fileName) => new SwDocumentSpecification(fileName);

        /// <summary>Opens (or returns the open) document of a specification and makes it active; null when it cannot be read.</summary>
        public ModelDoc2 OpenDoc7(object specification)
        {
            var spec = (SwDocumentSpecification)specification;
            var document = Open(spec.FileName, out int error);
            spec.Error = error;
            if (document != null)
            {
                SetActiveDocument(document);
            }
            return document;
        }

        /// <summary>The open document of a file, loading it (and the documents it places) when needed.</summary>
        internal SwDocument Open(string fileName, out int error)
        {
            error = 0;
            var open = documents.FirstOrDefault(d => PathsEqual(d.PathName, fileName));
            if (open != null)
            {
                return open;
            }
            if (!File.Exists(fileName))
            {
                error = 2;
                return null;
            }
            try
            {
                var document = ModelFile.Load(this, fileName);
                DocumentLoaded(document);
                return document;
            }
            catch (FormatException)
            {
                error = 1;
                return null;
            }
        }

        /// <summary>Adds a document to the open ones.</summary>
        public void Register(SwDocument document)
        {
            document.Application = this;
            if (!documents.Contains(document))
            {
                documents.Add(document);
            }
        }

        private static bool PathsEqual(string a, string b) =>
            a.Length > 0 && string.Equals(Path.GetFullPath(a), Path.GetFullPath(b), StringComparison.Ordinal);

        /// <summary>Makes an open document active; errors is 1 (swGenericActivateError) when none has that name.</summary>
        public object ActivateDoc3(string name, bool useUserPreferences, int option, ref int errors)
        {
            var document = Find(name);
            if (document == null)
            {
                errors = 1;
                return null;
            }
            errors = 0;
            SetActiveDocument(document);
            return document;
        }

        private SwDocument Find(string name) =>
            documents.FirstOrDefault(d => d.PathName == name || d.GetTitle() == name);

        /// <summary>Closes a document by title or path.</summary>
        public void CloseDoc(string name)
        {
            var document = Find(name);
            if (document == null)
            {
                return;
            }
            documents.Remove(document);
            document.Destroyed();
            if (ReferenceEquals(active, document))
            {
                SetActiveDocument(documents.LastOrDefault());
            }
        }

        /// <summary>Closes a document without saving it.</summary>
        public void QuitDoc(string name) => CloseDoc(name);

        public bool ExitApp()
        {
            documents.Clear();
            active = null;
            return true;
        }

        public int GetDocumentCount() => documents.Count;

        public object GetDocuments() => documents.Cast<object>().ToArray();

        /// <summary>Shows or hides the windows of a document kind: the stand-in has no windows.</summary>
        public void DocumentVisible(bool visible, int type)
        {
        }

        public IMathUtility GetMathUtility() => mathUtility;

        /// <summary>swObjectEquality: 1 when both are the same object, else 0.</summary>
        public int IsSame(object object1, object object2) => ReferenceEquals(object1, object2) ? 1 : 0;

        public object GetEnvironment() => environment;

        /// <summary>The stand-in runs inside its caller and has no process of its own: -1.</summary>
        public int GetProcessID() => -1;

        public string GetUserPreferenceStringValue(int userPreferenceValue) =>
            stringPreferences.TryGetValue(userPreferenceValue, out string value) ? value : string.Empty;

        public bool SetUserPreferenceIntegerValue(int userPreferenceValue, int value)
        {
            integerPreferences[userPreferenceValue] = value;
            return true;
        }

        /// <summary>A new empty part from a template; it is open and active, and has no file yet.</summary>
        public object NewDocument(string templateName, int paperSize, double width, double height)
        {
            if (string.IsNullOrEmpty(templateName))
            {
                return null;
            }
            var part = new SwPartDocument(string.Empty) { UnsavedTitle = "Part" + ++newDocuments };
            part.Configurations.Add(new SwConfiguration(part, "Default"));
            part.ModelViews.Add(new SwModelView(part));
            Register(part);
            SetActiveDocument(part);
            return part;
        }
    }
}
