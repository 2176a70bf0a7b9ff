// Stand-in for the CAD system's assembly document interfaces (IAssemblyDoc / AssemblyDoc):
// components placed with transforms, lightweight components, explode state and the box.
using System;
using System.Linq;

namespace SolidWorks.Interop.sldworks
{
    /// <summary>An assembly document.</summary>
    public interface IAssemblyDoc
    {
        object FeatureByName(string name);
        object GetBox(int options);
        int GetLightWeightComponentCount();
        int ResolveAllLightWeightComponents(bool warnUser);
        void ShowExploded(bool showIt);
    }

    /// <summary>An assembly document (the class interface).</summary>
    public partial interface AssemblyDoc : IAssemblyDoc
    {
        string GetExplodedViewConfigurationName(string explodedViewName);
        bool ViewExplodeAssembly();
    }

    /// <summary>An assembly of the stand-in.</summary>
    public partial class SwAssemblyDocument : SwDocument, AssemblyDoc
    {
        private bool exploded;

        public SwAssemblyDocument(string pathName)
            : base(pathName)
        {
        }

        public override int GetType() => 2;

        public override bool IsExploded() => exploded;

        public object FeatureByName(string name) => SwFeature.Find(Features, name);

        /// <summary>Min and max corners of the active configuration's components, 6 values.</summary>
        public object GetBox(int options)
        {
            var root = ((SwConfiguration)ConfigurationManager.ActiveConfiguration)?.Root;
            var points = root == null
                ? Enumerable.Empty<double[]>()
                : root.AllComponents().Where(c => c.Document is SwPartDocument && !c.Suppressed)
                      .SelectMany(c => ((SwPartDocument)c.Document).Bodies.SelectMany(b => b.Faces).SelectMany(f => f.Outer)
                                          .Select(p => c.WorldTransform.Apply(p)));
            return SwBody.Box(points);
        }

        public int GetLightWeightComponentCount()
        {
            var root = ((SwConfiguration)ConfigurationManager.ActiveConfiguration)?.Root;
            return root == null ? 0 : root.AllComponents().Count(c => c.Lightweight);
        }

        /// <summary>Loads every lightweight component's document fully; returns 0 when done.</summary>
        public int ResolveAllLightWeightComponents(bool warnUser)
        {
            foreach (var configuration in Configurations)
            {
                foreach (var component in configuration.Root.AllComponents())
                {
                    component.Lightweight = false;
                }
            }
            return 0;
        }

        public void ShowExploded(bool showIt)
        {
            exploded = showIt;
        }

        /// <summary>The configuration that holds the named explode view (explode views belong to one configuration).</summary>
        public string GetExplodedViewConfigurationName(string explodedViewName)
        {
            var configuration = Configurations.FirstOrDefault(c => c.ExplodeSteps.Count > 0 && (string.IsNullOrEmpty(explodedViewName) || c.ExplodeViewName == explodedViewName));
            return configuration?.Name ?? string.Empty;
        }

        public bool ViewExplodeAssembly()
        {
            exploded = !exploded;
            return true;
        }
    }
}
