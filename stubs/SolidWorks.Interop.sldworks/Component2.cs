// Stand-in for the CAD system's component interfaces (IComponent2 / Component2): an occurrence of a
// part or sub-assembly document in the tree of an assembly configuration, with its transform in the
// top assembly, referenced configuration, visibility, suppression and its own feature list (the
// "Reference" features of its children, or the part's features).
using System;
using System.Collections.Generic;
using System.Linq;
using SolidWorks.Interop.swconst;

namespace SolidWorks.Interop.sldworks
{
    /// <summary>A component.</summary>
    public partial interface IComponent2
    {
        string Name { get; set; }
        string Name2 { get; set; }
        string ReferencedConfiguration { get; set; }
        int Visible { get; set; }
        MathTransform Transform2 { get; set; }
        object GetModelDoc2();
        Component2 GetParent();
        object GetChildren();
        bool IsRoot();
        bool IsSuppressed();
        bool IsHidden(bool considerSuppressed);
        Feature FirstFeature();
        object GetBodies3(int bodyType, out object bodiesInfo);
    }

    /// <summary>A component (the class interface).</summary>
    public interface Component2 : IComponent2
    {
    }

    /// <summary>A component of the stand-in.</summary>
    public partial class SwComponent : Component2
    {
        private readonly SwConfiguration configuration;
        private readonly SwComponent parent;
        private List<SwFeature> features;

        public SwComponent(SwConfiguration configuration, SwComponent parent, string name)
        {
            this.configuration = configuration;
            this.parent = parent;
            Name2 = parent == null || parent.parent == null ? name : parent.Name2 + "/" + name;
            Name = Name2;
        }

        public string Name { get; set; }

        public string Name2 { get; set; }

        public string ReferencedConfiguration { get; set; }

        /// <summary>swComponentVisibility_e: 1 visible, 0 hidden.</summary>
        public int Visible { get; set; } = 1;

        public bool Suppressed { get; set; }

        public bool Lightweight { get; set; }

        /// <summary>The document the component places, loaded by the application.</summary>
        public SwDocument Document { get; set; }

        /// <summary>The transform relative to the parent component.</summary>
        public SwMathTransform LocalTransform { get; set; } = SwMathTransform.Identity();

        public List<SwComponent> Children { get; } = new List<SwComponent>();

        /// <summary>The transform in the top assembly.</summary>
        public SwMathTransform WorldTransform =>
            parent == null ? SwMathTransform.Identity() : (SwMathTransform)LocalTransform.Multiply(parent.WorldTransform);

        /// <summary>The transform in the top assembly; null for the root component.</summary>
        public MathTransform Transform2
        {
            get => parent == null ? null : WorldTransform;
            set => LocalTransform = parent == null ? (SwMathTransform)value
                : (SwMathTransform)((SwMathTransform)value).Multiply(parent.WorldTransform.Inverse());
        }

        /// <summary>Adds a child placing a document.</summary>
        public SwComponent AddChild(string name, SwDocument document, string referencedConfiguration, SwMathTransform transform)
        {
            var child = new SwComponent(configuration, this, name)
            {
                Document = document,
                ReferencedConfiguration = referencedConfiguration,
                LocalTransform = transform ?? SwMathTransform.Identity()
            };
            Children.Add(child);
            features = null;
            return child;
        }

        /// <summary>This component and all below it, depth first.</summary>
        public IEnumerable<SwComponent> AllComponents()
        {
            yield return this;
            foreach (var descendant in Children.SelectMany(c => c.AllComponents()))
            {
                yield return descendant;
            }
        }

        /// <summary>Null while suppressed (a suppressed component's document is not loaded).</summary>
        public object GetModelDoc2() => Suppressed ? null : Document;

        /// <summary>The parent component; null for a top-level component and for the root.</summary>
        public Component2 GetParent() => parent == null || parent.parent == null ? null : parent;

        public object GetChildren() => Children.Cast<object>().ToArray();

        public bool IsRoot() => parent == null;

        public bool IsSuppressed() => Suppressed;

        public bool IsHidden(bool considerSuppressed) => Visible == 0 || (considerSuppressed && Suppressed);

        /// <summary>
        /// The component's features: for a sub-assembly a "Reference" feature per child after the
        /// document's own non-component features; for a part, the part's features.
        /// </summary>
        public Feature FirstFeature()
        {
            if (Document == null)
            {
                return null;
            }
            if (features == null)
            {
                features = Document.Features.Where(f => f.Component == null).ToList();
                features.AddRange(Children.Select(c => new SwFeature("Reference", c.Name2.Split('/').Last()) { Component = c, Document = Document }));
                SwFeature.Link(features);
            }
            return features.FirstOrDefault();
        }

        /// <summary>
        /// The bodies of the placed part of the given type; bodiesInfo gives for each body 1 when it is
        /// the part's body as it is, 0 when assembly features changed it (the stand-in has none).
        /// </summary>
        public object GetBodies3(int bodyType, out object bodiesInfo)
        {
            var part = GetModelDoc2() as SwPartDocument;
            var bodies = part?.Bodies.Where(b => bodyType == (int)swBodyType_e.swAllBodies || b.BodyType == bodyType).Cast<object>().ToArray();
            if (bodies == null || bodies.Length == 0)
            {
                bodiesInfo = null;
                return null;
            }
            bodiesInfo = bodies.Select(b => 1).ToArray();
            return bodies;
        }
    }
}
