// Stand-in for the CAD system's part document interface (IPartDoc): bodies with their faces,
// entity names of faces, features made from bodies, and the part's bounding box.
using System;
using System.Collections.Generic;
using System.Linq;
using SolidWorks.Interop.swconst;

namespace SolidWorks.Interop.sldworks
{
    /// <summary>A part document.</summary>
    public partial interface IPartDoc
    {
        object GetBodies2(int bodyType, bool bVisibleOnly);
        object FeatureByName(string name);
        bool IsWeldment();
        string GetEntityName(object entity);
        bool SetEntityName(object entity, string stringValue);
        bool DeleteEntityName(object entity);
        object CreateFeatureFromBody3(object body, bool makeRefSurface, int options);
        object CreateSurfaceFeatureFromBody(object body, int options);
        object GetCorrespondingEntity(object entity);
        object GetPartBox(bool noConversion);
    }

    /// <summary>A part of the stand-in.</summary>
    public partial class SwPartDocument : SwDocument, IPartDoc
    {
        private readonly Dictionary<object, string> entityNames = new Dictionary<object, string>();

        public SwPartDocument(string pathName)
            : base(pathName)
        {
        }

        public List<SwBody> Bodies { get; } = new List<SwBody>();

        /// <summary>Whether the part is a weldment (its bodies are members of a cut list).</summary>
        public bool Weldment { get; set; }

        public override int GetType() => 1;

        public object GetBodies2(int bodyType, bool bVisibleOnly)
        {
            var bodies = Bodies.Where(b => (bodyType == (int)swBodyType_e.swAllBodies || b.BodyType == bodyType) && (!bVisibleOnly || b.Visible))
                               .Cast<object>().ToArray();
            return bodies.Length == 0 ? null : bodies;
        }

        public object FeatureByName(string name) => SwFeature.Find(Features, name);

        public bool IsWeldment() => Weldment;

        public string GetEntityName(object entity) => entityNames.TryGetValue(entity, out string name) ? name : string.Empty;

        public bool SetEntityName(object entity, string stringValue)
        {
            if (entity == null || entityNames.Values.Contains(stringValue))
            {
                return false;
            }
            entityNames[entity] = stringValue;
            return true;
        }

        public bool DeleteEntityName(object entity) => entity != null && entityNames.Remove(entity);

        /// <summary>Adds a copy of a body as a solid feature of this part; the feature owns the new faces.</summary>
        public object CreateFeatureFromBody3(object body, bool makeRefSurface, int options)
        {
            return AddBodyFeature((SwBody)body, makeRefSurface ? 1 : 0).FirstOrDefault();
        }

        /// <summary>Adds a copy of a sheet body as surface features of this part.</summary>
        public object CreateSurfaceFeatureFromBody(object body, int options)
        {
            return AddBodyFeature((SwBody)body, 1).Cast<object>().ToArray();
        }

        private IEnumerable<SwFeature> AddBodyFeature(SwBody source, int bodyType)
        {
            var body = source.CopyInto(this);
            body.BodyType = bodyType;
            Bodies.Add(body);
            var feature = new SwFeature(bodyType == (int)swBodyType_e.swSolidBody ? "Imported" : "SurfaceImported", "Imported" + Bodies.Count) { Document = this };
            feature.Faces.AddRange(body.Faces);
            foreach (var face in body.Faces)
            {
                face.Feature = feature;
            }
            body.Features.Add(feature);
            Features.Add(feature);
            Dirty = true;
            return new[] { feature };
        }

        /// <summary>The entity of this part that was copied from the given one (a face of a body used in CreateFeatureFromBody3).</summary>
        public object GetCorrespondingEntity(object entity)
        {
            return Bodies.SelectMany(b => b.Faces).FirstOrDefault(f => ReferenceEquals(f.CopiedFrom, entity));
        }

        /// <summary>Min and max corners of all bodies, 6 values.</summary>
        public object GetPartBox(bool noConversion) => SwBody.Box(Bodies.SelectMany(b => b.Faces).SelectMany(f => f.Outer));
    }

    /// <summary>A drawing of the stand-in; it holds sheets of views, none of which the translator imports.</summary>
    public class SwDrawingDocument : SwDocument
    {
        public SwDrawingDocument(string pathName)
            : base(pathName)
        {
        }

        public override int GetType() => 3;
    }
}
