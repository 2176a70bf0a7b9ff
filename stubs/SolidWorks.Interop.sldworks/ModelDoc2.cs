// Stand-in for the CAD system's document interfaces (IModelDoc2 / ModelDoc2): a part, assembly or
// drawing held in memory, with its features, configurations, custom properties, summary
// information, annotations, annotation views, model views and preference toggles.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace SolidWorks.Interop.sldworks
{
    /// <summary>A document.</summary>
    public partial interface IModelDoc2
    {
        object ActiveView { get; }
        ConfigurationManager ConfigurationManager { get; }
        ModelDocExtension Extension { get; }
        object MaterialPropertyValues { get; set; }
        ModelViewManager ModelViewManager { get; }
        SummaryInfoIndex SummaryInfo { get; }
        object FirstFeature();
        object GetConfigurationByName(string name);
        string GetPathName();
        string GetTitle();
        int GetType();
        bool IsExploded();
        bool ShowConfiguration2(string configurationName);
        void ClearSelection2(bool all);
        bool EditUndo2(int steps);
        ModelView GetFirstModelView();
        bool GetUserPreferenceToggle(int userPreferenceToggle);
        void ViewZoomtofit2();
        object IGet3rdPartyStorage(string streamName, bool isStoring);
        bool IRelease3rdPartyStorage(string streamName);
    }

    /// <summary>A document (the class interface).</summary>
    public interface ModelDoc2 : IModelDoc2
    {
    }

    /// <summary>Configuration-specific custom properties by configuration name ("" for the document's own).</summary>
    public class CustomPropertyManagerIndex
    {
        private readonly SwDocument document;

        internal CustomPropertyManagerIndex(SwDocument document)
        {
            this.document = document;
        }

        /// <summary>The properties of a configuration; null for a configuration the document does not have.</summary>
        public CustomPropertyManager this[string configurationName]
        {
            get
            {
                if (!string.IsNullOrEmpty(configurationName) && document.FindConfiguration(configurationName) == null)
                {
                    return null;
                }
                string key = configurationName ?? string.Empty;
                if (!document.CustomProperties.TryGetValue(key, out SwCustomPropertyManager manager))
                {
                    manager = new SwCustomPropertyManager();
                    document.CustomProperties.Add(key, manager);
                }
                return manager;
            }
        }
    }

    /// <summary>Summary information fields of a document by swSummInfoField_e value.</summary>
    public class SummaryInfoIndex
    {
        private readonly SwDocument document;

        internal SummaryInfoIndex(SwDocument document)
        {
            this.document = document;
        }

        public string this[int field]
        {
            get => document.Summary.TryGetValue(field, out string value) ? value : string.Empty;
            set => document.Summary[field] = value;
        }
    }

    /// <summary>A document of the stand-in: the base of parts, assemblies and drawings.</summary>
    public abstract partial class SwDocument : ModelDoc2
    {
        private readonly Dictionary<int, bool> toggles = new Dictionary<int, bool>();
        private readonly Dictionary<string, byte[]> thirdPartyStorage = new Dictionary<string, byte[]>();

        protected SwDocument(string pathName)
        {
            PathName = pathName ?? string.Empty;
            Extension = new SwModelDocExtension(this);
            ConfigurationManager = new SwConfigurationManager(this);
            ModelViewManager = new SwModelViewManager();
            SummaryInfo = new SummaryInfoIndex(this);
        }

        /// <summary>The application that holds the document.</summary>
        public SldWorksClass Application { get; internal set; }

        public string PathName { get; internal set; }

        /// <summary>The title of a document not saved yet (no path), such as "Part1".</summary>
        internal string UnsavedTitle { get; set; } = string.Empty;

        /// <summary>The features in tree order.</summary>
        public List<SwFeature> Features { get; } = new List<SwFeature>();

        public List<SwConfiguration> Configurations { get; } = new List<SwConfiguration>();

        /// <summary>Custom properties by configuration name ("" for the document's own).</summary>
        public Dictionary<string, SwCustomPropertyManager> CustomProperties { get; } = new Dictionary<string, SwCustomPropertyManager>();

        public Dictionary<int, string> Summary { get; } = new Dictionary<int, string>();

        /// <summary>Numeric document preferences by preference id.</summary>
        public Dictionary<int, double> Doubles { get; } = new Dictionary<int, double>();

        public List<SwAnnotation> Annotations { get; } = new List<SwAnnotation>();

        public List<SwAnnotationView> AnnotationViews { get; } = new List<SwAnnotationView>();

        /// <summary>The named 3D views of the document.</summary>
        public List<SwView3D> Views3D { get; } = new List<SwView3D>();

        /// <summary>The model views (windows) of the document; the first is the active one.</summary>
        public List<SwModelView> ModelViews { get; } = new List<SwModelView>();

        /// <summary>The DimXpert scheme of each configuration.</summary>
        public Dictionary<string, SwDimXpertManager> DimXpertManagers { get; } = new Dictionary<string, SwDimXpertManager>();

        /// <summary>Set when the document changes; cleared by a save.</summary>
        public bool Dirty { get; set; }

        public ConfigurationManager ConfigurationManager { get; }

        public ModelDocExtension Extension { get; }

        public ModelViewManager ModelViewManager { get; }

        public SummaryInfoIndex SummaryInfo { get; }

        /// <summary>The document's colour: 9 material values (r, g, b, ambient, diffuse, specular, shininess, transparency, emission) or null.</summary>
        public object MaterialPropertyValues { get; set; }

        public object ActiveView => ModelViews.FirstOrDefault();

        /// <summary>The first feature; an assembly's features end with a "Reference" feature per top-level component.</summary>
        public object FirstFeature()
        {
            if (this is SwAssemblyDocument)
            {
                return ((SwConfigurationManager)ConfigurationManager).Active?.Root.FirstFeature();
            }
            SwFeature.Link(Features);
            return Features.FirstOrDefault();
        }

        public object GetConfigurationByName(string name) => FindConfiguration(name);

        internal SwConfiguration FindConfiguration(string name) => Configurations.FirstOrDefault(c => c.Name == name);

        public string GetPathName() => PathName;

        public string GetTitle() => PathName.Length == 0 ? UnsavedTitle : Path.GetFileName(PathName);

        public abstract int GetType();

        public virtual bool IsExploded() => false;

        public bool ShowConfiguration2(string configurationName)
        {
            var configuration = FindConfiguration(configurationName);
            if (configuration == null)
            {
                return false;
            }
            ((SwConfigurationManager)ConfigurationManager).Active = configuration;
            return true;
        }

        public void ClearSelection2(bool all)
        {
            Application?.Selection.Clear();
        }

        /// <summary>What undoes each change kept for undo (note texts set), the latest on top.</summary>
        public Stack<Action> UndoSteps { get; } = new Stack<Action>();

        /// <summary>Undoes the last steps; false when there were fewer to undo.</summary>
        public bool EditUndo2(int steps)
        {
            for (int i = 0; i < steps; i++)
            {
                if (UndoSteps.Count == 0)
                {
                    return false;
                }
                UndoSteps.Pop()();
            }
            return true;
        }

        public ModelView GetFirstModelView() => ModelViews.FirstOrDefault();

        public bool GetUserPreferenceToggle(int userPreferenceToggle) => GetToggle(userPreferenceToggle);

        /// <summary>Zooms the active view to show the whole model: scale 1, no translation.</summary>
        public void ViewZoomtofit2()
        {
            if (ActiveView is SwModelView view)
            {
                view.Scale2 = 1;
                view.Translation3 = new SwMathVectorClass(new double[3]);
            }
        }

        /// <summary>
        /// A named stream of third-party data kept in the document: null when reading a stream that
        /// does not exist; a new empty one when storing.
        /// </summary>
        public object IGet3rdPartyStorage(string streamName, bool isStoring)
        {
            if (!thirdPartyStorage.TryGetValue(streamName, out byte[] data))
            {
                if (!isStoring)
                {
                    return null;
                }
                data = new byte[0];
            }
            return new SwStorageStream(data, bytes => thirdPartyStorage[streamName] = bytes);
        }

        public bool IRelease3rdPartyStorage(string streamName) => thirdPartyStorage.ContainsKey(streamName);

        /// <summary>Stores a third-party stream (as the document file holds it).</summary>
        public void SetThirdPartyStorage(string streamName, byte[] data)
        {
            thirdPartyStorage[streamName] = data;
        }

        internal bool GetToggle(int preference) => toggles.TryGetValue(preference, out bool value) && value;

        internal void SetToggle(int preference, bool value) => toggles[preference] = value;

        /// <summary>Every annotation of the document and of its features (dimensions).</summary>
        internal IEnumerable<SwAnnotation> AllAnnotations() => Annotations;
    }
}
