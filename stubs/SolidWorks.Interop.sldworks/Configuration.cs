// Stand-in for the CAD system's configurations (IConfigurationManager, IConfiguration): each
// configuration has its root component, display states with component visibility, suppressed
// components and the steps of its explode view.
using System;
using System.Collections.Generic;
using System.Linq;

namespace SolidWorks.Interop.sldworks
{
    /// <summary>The configurations of a document.</summary>
    public interface IConfigurationManager
    {
        Configuration ActiveConfiguration { get; }
    }

    /// <summary>The configurations of a document (the class interface).</summary>
    public interface ConfigurationManager : IConfigurationManager
    {
    }

    /// <summary>A configuration.</summary>
    public interface IConfiguration
    {
        string Name { get; }
        Component2 GetRootComponent3(bool resolve);
        bool ApplyDisplayState(string displayStateName);
        object GetDisplayStates();
        object GetDisplayStateComponentVisibility(string displayStateName, bool getTopLevelOnly, bool getVisibilityByComponent, out object components);
        bool GetComponentSuppressionState(string componentName);
        int GetNumberOfExplodeSteps();
        object GetExplodeStep(int explodeStepIndex);
    }

    /// <summary>A configuration (the class interface).</summary>
    public interface Configuration : IConfiguration
    {
    }

    /// <summary>The configuration manager of a stand-in document.</summary>
    public class SwConfigurationManager : ConfigurationManager
    {
        private readonly SwDocument document;
        private SwConfiguration active;

        internal SwConfigurationManager(SwDocument document)
        {
            this.document = document;
        }

        /// <summary>The shown configuration; the first one until another is shown.</summary>
        public SwConfiguration Active
        {
            get => active ?? document.Configurations.FirstOrDefault();
            set => active = value;
        }

        public Configuration ActiveConfiguration => Active;
    }

    /// <summary>A configuration of a stand-in document.</summary>
    public class SwConfiguration : Configuration
    {
        public SwConfiguration(SwDocument document, string name)
        {
            Document = document;
            Name = name;
            Root = new SwComponent(this, null, System.IO.Path.GetFileNameWithoutExtension(document.GetTitle())) { Document = document, ReferencedConfiguration = name };
        }

        public SwDocument Document { get; }

        public string Name { get; }

        /// <summary>The root component: the document itself, whose children are the top-level components.</summary>
        public SwComponent Root { get; }

        /// <summary>Display states by name: hidden component names (Name2) of each.</summary>
        public Dictionary<string, HashSet<string>> DisplayStates { get; } = new Dictionary<string, HashSet<string>>();

        public string ExplodeViewName { get; set; } = string.Empty;

        public List<SwExplodeStep> ExplodeSteps { get; } = new List<SwExplodeStep>();

        public Component2 GetRootComponent3(bool resolve) => Root;

        /// <summary>Shows the display state: components it hides turn hidden, the others visible.</summary>
        public bool ApplyDisplayState(string displayStateName)
        {
            if (displayStateName == null || !DisplayStates.TryGetValue(displayStateName, out HashSet<string> hidden))
            {
                return false;
            }
            foreach (var component in Root.AllComponents().Skip(1))
            {
                component.Visible = hidden.Contains(component.Name2) ? 0 : 1;
            }
            return true;
        }

        public object GetDisplayStates() => DisplayStates.Count == 0 ? null : DisplayStates.Keys.ToArray();

        /// <summary>Visibility of each component in a display state (-1 hidden, 1 shown) and the components in the same order.</summary>
        public object GetDisplayStateComponentVisibility(string displayStateName, bool getTopLevelOnly, bool getVisibilityByComponent, out object components)
        {
            var list = getTopLevelOnly ? Root.Children.ToList() : Root.AllComponents().Skip(1).ToList();
            components = list.Cast<object>().ToArray();
            DisplayStates.TryGetValue(displayStateName ?? string.Empty, out HashSet<string> hidden);
            return list.Select(c => hidden != null && hidden.Contains(c.Name2) ? -1 : 1).ToArray();
        }

        public bool GetComponentSuppressionState(string componentName) =>
            Root.AllComponents().Any(c => c.Name2 == componentName && c.Suppressed);

        public int GetNumberOfExplodeSteps() => ExplodeSteps.Count;

        public object GetExplodeStep(int explodeStepIndex) => ExplodeSteps[explodeStepIndex];
    }

    /// <summary>A step of an explode view: components moved by one transform.</summary>
    public interface IExplodeStep
    {
        string Name { get; }
        int GetNumOfComponents();
        object GetComponent(int index);
        object GetComponentXform();
    }

    /// <summary>An explode step of the stand-in.</summary>
    public class SwExplodeStep : IExplodeStep
    {
        public string Name { get; set; }

        public List<SwComponent> Components { get; } = new List<SwComponent>();

        /// <summary>The offset applied to the components, as transform values.</summary>
        public double[] Transform { get; set; } = SwMathTransform.Identity().ArrayData as double[];

        public int GetNumOfComponents() => Components.Count;

        public object GetComponent(int index) => Components[index];

        public object GetComponentXform() => Transform.Clone();
    }

    /// <summary>Custom properties of a document or configuration.</summary>
    public interface ICustomPropertyManager
    {
        object GetNames();
        int GetType2(string fieldName);
        int Get4(string fieldName, bool useCached, out string valOut, out string resolvedValOut);
    }

    /// <summary>Custom properties (the class interface).</summary>
    public interface CustomPropertyManager : ICustomPropertyManager
    {
    }

    /// <summary>Custom properties kept in insertion order: name, swCustomInfoType_e type and value text.</summary>
    public class SwCustomPropertyManager : CustomPropertyManager
    {
        private readonly List<Tuple<string, int, string>> properties = new List<Tuple<string, int, string>>();

        /// <summary>Adds or replaces a property.</summary>
        public void Set(string name, int type, string value)
        {
            properties.RemoveAll(p => p.Item1 == name);
            properties.Add(Tuple.Create(name, type, value));
        }

        public object GetNames() => properties.Count == 0 ? null : properties.Select(p => p.Item1).ToArray();

        public int GetType2(string fieldName) => properties.FirstOrDefault(p => p.Item1 == fieldName)?.Item2 ?? 0;

        /// <summary>The value text and its resolved form ($PRP:"x" resolved to property x); returns 0, or 1 when absent.</summary>
        public int Get4(string fieldName, bool useCached, out string valOut, out string resolvedValOut)
        {
            var property = properties.FirstOrDefault(p => p.Item1 == fieldName);
            valOut = property?.Item3 ?? string.Empty;
            resolvedValOut = Resolve(valOut, 0);
            return property == null ? 1 : 0;
        }

        private string Resolve(string value, int depth)
        {
            const string prefix = "$PRP:\"";
            if (depth > 8 || !value.StartsWith(prefix, StringComparison.Ordinal) || !value.EndsWith("\"", StringComparison.Ordinal))
            {
                return value;
            }
            var target = properties.FirstOrDefault(p => p.Item1 == value.Substring(prefix.Length, value.Length - prefix.Length - 1));
            return target == null ? string.Empty : Resolve(target.Item3, depth + 1);
        }
    }
}
