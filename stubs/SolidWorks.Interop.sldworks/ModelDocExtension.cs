// Stand-in for the CAD system's document extension interface (IModelDocExtension / ModelDocExtension):
// annotations and annotation views, custom properties, DimXpert managers, preference toggles,
// entity correspondence and "save as" (a part saves its bodies as the geometry kernel stand-in's
// transmit file, see PartExport.cs).
using System;
using System.Linq;

namespace SolidWorks.Interop.sldworks
{
    /// <summary>More members of a document.</summary>
    public partial interface IModelDocExtension
    {
        object AnnotationViews { get; }
        int AnnotationViewCount { get; }
        CustomPropertyManagerIndex CustomPropertyManager { get; }
        object GetAnnotations();
        int GetAnnotationCount();
        bool GetUserPreferenceToggle(int userPreferenceValue, int userPreferenceOption);
        bool SetUserPreferenceToggle(int userPreferenceValue, int userPreferenceOption, bool value);
        double GetUserPreferenceDouble(int userPreferenceValue, int userPreferenceOption);
        IDimXpertManager get_DimXpertManager(string configurationName, bool createSchema);
        object GetCorresponding(object entity);
        bool IsExploded(out string explodedViewName);
        object GetSectionProperties2(object sections);
        int Get3DViewCount();
        object Get3DViewNames();
        View3D Get3DView(string name);
        bool SaveAs(string name, int version, int options, object exportData, ref int errors, ref int warnings);
    }

    /// <summary>More members of a document (the class interface).</summary>
    public interface ModelDocExtension : IModelDocExtension
    {
    }

    /// <summary>The extension of a stand-in document.</summary>
    public partial class SwModelDocExtension : ModelDocExtension
    {
        private readonly SwDocument document;

        internal SwModelDocExtension(SwDocument document)
        {
            this.document = document;
            CustomPropertyManager = new CustomPropertyManagerIndex(document);
        }

        public CustomPropertyManagerIndex CustomPropertyManager { get; }

        public object AnnotationViews => document.AnnotationViews.Cast<object>().ToArray();

        public int AnnotationViewCount => document.AnnotationViews.Count;

        public object GetAnnotations()
        {
            var annotations = document.AllAnnotations().Cast<object>().ToArray();
            return annotations.Length == 0 ? null : annotations;
        }

        public int GetAnnotationCount() => document.AllAnnotations().Count();

        public bool GetUserPreferenceToggle(int userPreferenceValue, int userPreferenceOption) => document.GetToggle(userPreferenceValue);

        public bool SetUserPreferenceToggle(int userPreferenceValue, int userPreferenceOption, bool value)
        {
            document.SetToggle(userPreferenceValue, value);
            return true;
        }

        /// <summary>A detailing value (text heights and the like), in metres; 0 when the document sets none.</summary>
        public double GetUserPreferenceDouble(int userPreferenceValue, int userPreferenceOption) =>
            document.Doubles.TryGetValue(userPreferenceValue, out double value) ? value : 0;

        /// <summary>
        /// The DimXpert manager of a configuration; when the configuration has no scheme and none
        /// is to be made, a manager whose DimXpertPart is null.
        /// </summary>
        public IDimXpertManager get_DimXpertManager(string configurationName, bool createSchema)
        {
            if (!document.DimXpertManagers.TryGetValue(configurationName ?? string.Empty, out SwDimXpertManager manager))
            {
                if (!createSchema)
                {
                    return new SwDimXpertManager(null);
                }
                manager = new SwDimXpertManager(new SolidWorks.Interop.swdimxpert.SwDimXpertPart());
                document.DimXpertManagers[configurationName ?? string.Empty] = manager;
            }
            return manager;
        }

        /// <summary>The entity in the context of the active assembly that stands for the given one of a component's part.</summary>
        public object GetCorresponding(object entity) => entity;

        public bool IsExploded(out string explodedViewName)
        {
            var assembly = document as SwAssemblyDocument;
            var active = (SwConfiguration)document.ConfigurationManager.ActiveConfiguration;
            explodedViewName = active?.ExplodeViewName ?? string.Empty;
            return assembly != null && assembly.IsExploded();
        }

        /// <summary>Area and centre of planar faces: [area, cx, cy, cz]; null when given no face.</summary>
        public object GetSectionProperties2(object sections)
        {
            var faces = (sections as object[] ?? new[] { sections }).OfType<SwFace>().ToArray();
            if (faces.Length == 0)
            {
                return null;
            }
            double area = faces.Sum(f => f.Area());
            var c = new double[3];
            foreach (var f in faces)
            {
                var fc = f.Centroid();
                for (int i = 0; i < 3; i++)
                {
                    c[i] += fc[i] * f.Area() / (area == 0 ? 1 : area);
                }
            }
            return new[] { area, c[0], c[1], c[2] };
        }

        public int Get3DViewCount() => document.Views3D.Count;

        public object Get3DViewNames() => document.Views3D.Select(v => v.Name).ToArray();

        public View3D Get3DView(string name) => document.Views3D.FirstOrDefault(v => v.Name == name);

        /// <summary>Saves a part's bodies in the active configuration to a kernel transmit file (.x_t/.x_b).</summary>
        public bool SaveAs(string name, int version, int options, object exportData, ref int errors, ref int warnings)
        {
            if (document is SwPartDocument part && PartExport.IsKernelFile(name))
            {
                errors = PartExport.Write(part, name);
                return errors == 0;
            }
            errors = 1;
            return false;
        }
    }
}
