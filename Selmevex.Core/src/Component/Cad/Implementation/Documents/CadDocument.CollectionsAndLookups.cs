/*
 * Collects per-entity attribute data for export, holds one shelved temporary object, and exposes
 * combined entity, component, layer and animation views of the document. It also keeps id-indexed
 * dictionaries of GDT annotations, supplemental geometry and bodies, and resolves fingerprints to
 * entities. When a GDT or supplemental geometry is added and its visual representation is a
 * remoting proxy, the primitives are copied into a local Primitives and the proxy's sponsor is
 * unregistered. Fingerprint lookups try the occurrence form first, then the definition form; each
 * finds the parent occurrence or component and passes the fingerprint on to it. The enumerations
 * are lazy LINQ chains that are rebuilt on each access, so counting them walks every source
 * collection again.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Xml.Serialization;
using Selmevex.Core.Component.Cad.Implementation.Documents;
using Selmevex.Core.Component.Cad.Implementation.Documents.Primitives;
using Selmevex.Core.Component.Cad.Implementation.ProcessModel;
using Selmevex.Core.Component.Cad.Implementation.ProcessPlanning;
using Selmevex.Core.Component.Cad.Interfaces.Documents;
using Selmevex.Core.Component.Cad.Interfaces.Documents.OpenGl;
using Selmevex.Core.Component.Cad.Interfaces.Documents.Primitives;
using Selmevex.Core.Component.Cad.Interfaces.Documents.ScribbleOverlay;
using Selmevex.Core.Component.Cad.Interfaces.DynamicObjectModel;
using Selmevex.Core.Component.Cad.Interfaces.Examine;
using Selmevex.Core.Component.Cad.Interfaces.Fingerprints;
using Selmevex.Core.Component.Cad.Interfaces.Measure;
using Selmevex.Core.Framework.Implementation.DynamicObjectModel;
using Selmevex.Core.Framework.Implementation.Utility;
using Selmevex.Core.Framework.Interfaces.Caching;
using Selmevex.Core.Framework.Interfaces.Documents;
using Selmevex.Core.Framework.Interfaces.DynamicObjectModel;
using Selmevex.Core.Framework.Interfaces.Modules;
using Selmevex.Core.Framework.Interfaces.Session;
using Selmevex.Core.Framework.Interfaces.Utility;
using Selmevex.Core.Framework.Interfaces.Utility.Messages;

namespace Selmevex.Core.Component.Cad.Implementation.Documents
{
    public partial class CadDocument : MarshalByRefObject, ICadDocument, ICadProduct, IHideableEntityProvider, IFastEntityProvider, IXmlSerializable
    {
        #region Shelved Data

	/// <summary>
	/// Runs the private overload once for each flag set in entityTypes; the bits are tested
	/// independently, so several flags combine, and a value of zero returns an empty dictionary.
	/// dataTypeMap is shared across those calls, so each CLR data type is inspected only once. If
	/// the same entity id comes back for two selected object types, the later call replaces that
	/// id's list.
	/// </summary>
	public IDictionary<int, IList<AttributeData>> GetAttributeData(EntityType entityTypes)
        {
                Dictionary<Type, KeyValuePair<bool, string>> dataTypeMap = new Dictionary<Type, KeyValuePair<bool, string>>();

                Dictionary<int, IList<AttributeData>> allAttributes;
                // The capacity is only a sizing hint: the four collection counts plus 1000 spare
                // slots for workspace, GDT, view and page entities. The dictionary still grows if
                // more ids arrive.
                allAttributes = new Dictionary<int, IList<AttributeData>>(
                                                                    this.allParts.Count +
                                                                    this.allAssemblies.Count +
                                                                    this.allInstances.Count +
                                                                    this.allComponentOccurrences.Count + 1000);

                if ((EntityType.Workspace & entityTypes) != 0)
                    {
                    GetAttributeData(StandardDynamicObjectTypes.WorkspaceType, allAttributes, dataTypeMap);
                    }
                if ((EntityType.ComponentBase & entityTypes) != 0)
                    GetAttributeData(StandardDynamicObjectTypes.ComponentType, allAttributes, dataTypeMap);
                if ((EntityType.Instance & entityTypes) != 0)
                    GetAttributeData(StandardDynamicObjectTypes.InstanceType, allAttributes, dataTypeMap);
                // The combined occurrence/assembly-node flag reads OccurrenceType, while the next
                // flag reads ComponentOccurrenceType.
                if ((EntityType.ComponentOccurrenceAndAssemblyNode & entityTypes) != 0)
                    GetAttributeData(StandardDynamicObjectTypes.OccurrenceType, allAttributes, dataTypeMap);
                if ((EntityType.ComponentOccurrence & entityTypes) != 0)
                    GetAttributeData(StandardDynamicObjectTypes.ComponentOccurrenceType, allAttributes, dataTypeMap);
                if ((EntityType.Gdt & entityTypes) != 0)
                    GetAttributeData(StandardDynamicObjectTypes.GdtType, allAttributes, dataTypeMap);
                if ((EntityType.SupplementalGeometry & entityTypes) != 0)
                    GetAttributeData(StandardDynamicObjectTypes.SupplementalGeometryType, allAttributes, dataTypeMap);
                if ((EntityType.View & entityTypes) != 0)
                    GetAttributeData(StandardDynamicObjectTypes.ViewType, allAttributes, dataTypeMap);
                if ((EntityType.Document & entityTypes) != 0)
                    GetAttributeData(StandardDynamicObjectTypes.DocumentType, allAttributes, dataTypeMap);
                if ((EntityType.Page & entityTypes) != 0)
                    GetAttributeData(StandardDynamicObjectTypes.DocumentPageType, allAttributes, dataTypeMap);

                return allAttributes;
	}

	/// <summary>
	/// Holds a single object: shelving again overwrites whatever was stored before.
	/// </summary>
	public void ShelveTemporaryData(object data)
	{
		temporaryData = data;
	}

	public object UnshelveTemporaryData()
	{
		// Hands back the stored object and clears the slot, so a second call without a new shelve
		// returns null.
		object retVal = temporaryData;
		temporaryData = null;

		return retVal;
	}

        /// <summary>
        /// First gives every entity of the type an empty list, so entities without attribute values
        /// still appear in the result. Then, for each attribute type, it walks all entities and
        /// appends one AttributeData for each non-deleted, non-null value.
        /// </summary>
        private void GetAttributeData(IDynamicObjectType objectType, IDictionary<int, IList<AttributeData>> allAttributes, Dictionary<Type, KeyValuePair<bool, string>> dataTypeMap)
        {
            ICadEntity[] entities = this.GetDynamicObjectCollectionByObjectType(objectType.Id, false, false).Cast<ICadEntity>().ToArray();
            // Caps the initial list capacity at 100: an object type with 250 attributes gets 100,
            // one with 12 gets 12.
            int attributeCountCapacity = objectType.AttributeCount < 100 ? objectType.AttributeCount : 100;
            for (int i = 0; i < entities.Length; i++)
                allAttributes[entities[i].Id] = new List<AttributeData>(attributeCountCapacity);

            foreach (IDynamicAttributeType attribute in objectType.Attributes)
            {
                DynamicAttributeId attributeId = attribute.Id;
                Type dataType = attribute.DataType;
                bool isStringType = dataType == typeof(string);
                string attributeName = attribute.DisplayName;

                bool isSystemAttribute = attribute.IsSystemAttribute;
                // Caches, per data type, whether it carries [Serializable] and its optimized type
                // string, so reflection runs once for each type across all object types.
                if (!dataTypeMap.ContainsKey(dataType))
                    dataTypeMap.Add(dataType, new KeyValuePair<bool, string>(dataType.GetCustomAttributes(typeof(SerializableAttribute), false).Length > 0,
                        AttributeXmlHelpers.GetOptimizedTypeString(dataType)));
                bool isSerializable = dataTypeMap[dataType].Key;
                string typeString = dataTypeMap[dataType].Value;
                for (int i = 0; i < entities.Length; i++)
                {
                    ICadEntity entity = entities[i];
                    // Deleted attributes and null values are skipped entirely, so an entity's list
                    // holds only attributes that have a value.
                    if (!entity.IsAttributeDeleted(attributeId))
                    {
                        object attributeValue = entity.GetAttributeValue(attributeId);
                        if (attributeValue != null)
                        {
                            // String values serve as their own text; other values are converted by
                            // the entity itself.
                            string textValue = isStringType ? (string)attributeValue : entity.GetAttributeValueAsText(attributeId);
                            // The raw value is stored only for [Serializable] types when the text
                            // is a different object from the value (a reference comparison). For a
                            // string attribute the text is the value itself, so the raw slot is
                            // null. A boxed int, for example, keeps both the value and its text.
                            allAttributes[entity.Id].Add(new AttributeData(attributeName, typeString, isSystemAttribute,
                                (isSerializable && (object)textValue != (object)attributeValue) ? attributeValue : null, textValue));
                        }
                    }
                }
            }
        }

        #endregion Shelved Data

        #region Collections

        #region Views

        /// <summary>
        /// Returns the first view flagged as default, or null when none is.
        /// </summary>
        public INamedView GetDefaultView()
        {
            return Views.FirstOrDefault(v => v.IsDefault);
        }

        #endregion Views

        #region Entities

        public IEnumerable<ICadEntity> AllEntities
        {
            // Occurrences are appended only when a root occurrence exists, and the root itself is
            // never included.
            get { return (this.rootOccurrence == null) ? this.AllEntitiesExceptOccurrences : this.AllEntitiesExceptOccurrences.Concat(this.AllOccurrencesExceptRoot); }
        }

        public IEnumerable<ICadEntity> AllEntitiesExceptOccurrences
        {
            get
            {
                // Order is parts, assemblies, instances, GDT annotations, supplemental geometry,
                // then imported views. Nothing is evaluated until the sequence is enumerated.
                return this.Components.Select(c => (ICadEntity)c)
                    .Concat(this.Instances.Select(i => (ICadEntity)i))
                    .Concat(this.GdtAnnotations.Select(g => (ICadEntity)g))
                    .Concat(this.SupplementalGeometry.Select(s => (ICadEntity)s))
                    .Concat(this.ImportedViews.Select(v => (ICadEntity)v));
            }
        }

        #endregion Entities

        #region Components

        public IEnumerable<ICadDagComponent> Components
        {
            get
            {
                return this.Parts.Select(p => (ICadDagComponent)p).Concat(this.Assemblies.Select(a => (ICadDagComponent)a));
            }
        }

        public IEnumerable<ICadDagComponent> ComponentsNotDeleted
        {
            get
            {
                // Filters through IsDagEntityDeleted, which checks every occurrence of each
                // component.
                return Components.Where(c => !IsDagEntityDeleted(c));
            }
        }

        public int ComponentsNotDeletedCount
        {
            get
            {
                // Re-enumerates all components and their occurrences on every read; cache the
                // value if it is needed in a loop.
                return ComponentsNotDeleted.Count();
            }
        }

        #endregion Components

        #region GDTs

        public void AddGdt(ICadGdtAnnotation gdt)
        {
            // Indexes by id, replacing any earlier annotation with the same id. Then, if the
            // visual representation is a remoting proxy, swaps in a local copy.
            this.gdtIdToGdtIndex[gdt.Id] = gdt;
            var newVisualRepresentation = this.PopulatePrimitiveData(gdt.VisualRepresentation);
            if (newVisualRepresentation != null)
            {
                gdt.VisualRepresentation = newVisualRepresentation;
            }
        }

        public void RemoveGdt(ICadGdtAnnotation gdt)
        {
            this.gdtIdToGdtIndex.Remove(gdt.Id);
        }

        #endregion GDTs

        #region Supplemental Geometry

        public void AddSupplementalGeometry(ICadSupplementalGeometry sup)
        {
            // Same pattern as AddGdt: index by id, then localize a proxied visual representation.
            this.supIdToSupIndex[sup.Id] = sup;
            var newVisualRepresentation = this.PopulatePrimitiveData(sup.VisualRepresentation);
            if (newVisualRepresentation != null)
            {
                sup.VisualRepresentation = newVisualRepresentation;
            }
        }

        public void RemoveSupplementalGeometry(ICadSupplementalGeometry sup)
        {
            this.supIdToSupIndex.Remove(sup.Id);
        }

        #endregion Supplemental Geometry

        #region Bodies

        public void AddBody(ICadBody bod)
        {
            // Bodies are only indexed; their primitives are not copied.
            this.bodIdToBodIndex[bod.Id] = bod;
        }

        public void RemoveBody(ICadBody bod)
        {
            this.bodIdToBodIndex.Remove(bod.Id);
        }

        #endregion Bodies

        /// <summary>
        /// Returns null when the primitives are not a transparent proxy, so callers keep the object
        /// they already hold. Otherwise it returns a locally built copy.
        /// </summary>
        private IPrimitives PopulatePrimitiveData(IPrimitives proxyPrimitives)
        {
            if (!System.Runtime.Remoting.RemotingServices.IsTransparentProxy(proxyPrimitives))
                return null;

           
            // Scalar settings are copied first; vertices, normals and groups follow one by one, so
            // each proxied element is read across the boundary once.
            Implementation.Documents.Primitives.Primitives newPrimitives = new Implementation.Documents.Primitives.Primitives
            {
                Compressed = proxyPrimitives.Compressed,
                PrimitiveSignature = proxyPrimitives.PrimitiveSignature,
                ObjectType = proxyPrimitives.ObjectType,
                FixedSize = proxyPrimitives.FixedSize,
                FixedSizeScaleFactor = proxyPrimitives.FixedSizeScaleFactor,
                FixedSizeOrigin = proxyPrimitives.FixedSizeOrigin,
                ReferencePlane = proxyPrimitives.ReferencePlane
            };


            foreach (var vertex in proxyPrimitives.Vertices)
            {
                newPrimitives.AddVertex(vertex);
            }
            foreach (var normal in proxyPrimitives.Normals)
            {
                newPrimitives.AddNormal(normal);
            }
            // Each group must be the concrete PrimitiveGroup class for this cast. It is cloned
            // through its copy constructor rather than shared.
            foreach (Implementation.Documents.Primitives.PrimitiveGroup primitiveGroup in proxyPrimitives.PrimitiveGroups)
            {
                newPrimitives.AddPrimitiveGroup(new Implementation.Documents.Primitives.PrimitiveGroup(primitiveGroup));
            }

            //UnRegistering Here To Avoid Future Expensive Marshalling.
            ((Selmevex.Core.Component.Cad.Implementation.Documents.Primitives.Primitives)proxyPrimitives).UnRegisterSponsor();

            // After the sponsor is unregistered, only this local copy should be used.
            return newPrimitives;
        }

        #endregion Collections

        #region Lookups

        #region ICadProduct Members

        public ICadEntity FindGdtByFingerprint(ICoreFingerprint fingerprint)
        {
            // Occurrence fingerprints are tested before definition fingerprints; any other
            // fingerprint kind yields null.
            GdtOccurrenceFingerprint gdtOccFp = fingerprint as GdtOccurrenceFingerprint;
            if (gdtOccFp != null)
                return FindGdtOccurrenceByFingerprint(gdtOccFp);

            GdtFingerprint gdtFp = fingerprint as GdtFingerprint;
            if (gdtFp != null)
                return FindGdtDefinitionByFingerprint(gdtFp);
            return null;
        }

        public ICadEntity FindSupplementalGeometryByFingerprint(ICoreFingerprint fingerprint)
        {
            SupplementalGeometryOccurrenceFingerprint supOccFp = fingerprint as SupplementalGeometryOccurrenceFingerprint;
            if (supOccFp != null)
                return FindSupplementalGeometryOccurrenceByFingerprint(supOccFp);

            SupplementalGeometryFingerprint supFp = fingerprint as SupplementalGeometryFingerprint;
            if (supFp != null)
                return FindSupplementalGeometryDefinitionByFingerprint(supFp);
            return null;
        }

        public ICadEntity FindViewByFingerprint(ICoreFingerprint fingerprint)
        {
            ViewOccurrenceFingerprint viewOccFp = fingerprint as ViewOccurrenceFingerprint;
            if (viewOccFp != null)
            {
                // A view occurrence is resolved by first finding its parent occurrence, then
                // asking that occurrence; a missing parent yields null.
                ICadComponentOccurrence parentOcc = FindOccurrenceByFingerprint(viewOccFp.ParentOccurrenceFingerprint);
                return parentOcc == null ? null : parentOcc.FindViewOccurrenceByFingerprint(viewOccFp);
            }

            ViewFingerprint viewFp = fingerprint as ViewFingerprint;
            if (viewFp != null)
            {
                // A view definition is found by name on its component; an unknown component falls
                // through to null.
                ICadDagComponent comp = FindComponentByFingerprint(viewFp.ComponentFingerprint);
                if (comp != null)
                    return comp.GetViewByName(viewFp.ViewName);
            }

            return null;
        }

        #endregion

        #region Private helpers

        private ICadEntity FindGdtOccurrenceByFingerprint(GdtOccurrenceFingerprint gdtOccurrenceFingerprint)
        {
            // Datum GDTs always resolve against RootOccurrenceForExport, and their parent
            // occurrence fingerprint is ignored.
            var parentOccurrence = gdtOccurrenceFingerprint.GdtFingerprint.GdtType == GdtType.Datum
                                        ? RootOccurrenceForExport
                                        : FindOccurrenceByFingerprint(gdtOccurrenceFingerprint.ParentOccurrenceFingerprint);
            return parentOccurrence == null ? null : parentOccurrence.FindGdtOccurrenceByFingerprint(gdtOccurrenceFingerprint);
        }

        private ICadEntity FindSupplementalGeometryOccurrenceByFingerprint(SupplementalGeometryOccurrenceFingerprint supplementalGeometryOccurrenceFingerprint)
        {
            ICadComponentOccurrence parentOccurrence = FindOccurrenceByFingerprint(supplementalGeometryOccurrenceFingerprint.ParentOccurrenceFingerprint);
            return parentOccurrence == null ? null : parentOccurrence.FindSupplementalGeometryOccurrenceByFingerprint(supplementalGeometryOccurrenceFingerprint);
        }

        private ICadEntity FindBodyOccurrenceByFingerprint(BodyOccurrenceCaxFingerprint fp)
        {
            // The parent must be a part occurrence. The first body node whose body name equals the
            // fingerprint's target name wins, and nodes without a body are skipped.
            var parentOccurrenceComponent = FindOccurrenceByFingerprint(fp.ParentOccurrenceFingerprint) as ICadPartOccurrence;
            if (parentOccurrenceComponent == null)
                return null;
            foreach (var bodyNode in parentOccurrenceComponent.BodyNodes)
            {
                if ((bodyNode.Body != null) && (bodyNode.Body.Name == fp.GetTargetName()))
                    return bodyNode;
            }

            return null;
        }

        private ICadEntity FindGdtDefinitionByFingerprint(GdtFingerprint gdtFingerprint)
        {
            // An explicit EntityId bypasses the component search and goes straight to the id
            // lookup.
            if (gdtFingerprint.EntityId.HasValue)
                return this.GdtById(gdtFingerprint.EntityId.Value);

            // As with occurrences, datum GDT definitions are looked up on RootComponentForExport
            // rather than on their fingerprinted component.
            var parentComponent = gdtFingerprint.GdtType == GdtType.Datum
                                        ? RootComponentForExport
                                        : FindComponentByFingerprint(gdtFingerprint.ComponentFingerprint);
            return parentComponent == null ? null : parentComponent.FindGdtByFingerprint(gdtFingerprint);
        }

        private ICadEntity FindSupplementalGeometryDefinitionByFingerprint(SupplementalGeometryFingerprint supplementalGeometryFingerprint)
        {
            // Same short-circuit as for GDTs: a stored EntityId is looked up directly.
            if (supplementalGeometryFingerprint.EntityId.HasValue)
                return this.SupplementalGeometryById(supplementalGeometryFingerprint.EntityId.Value);

            var parentComponent = FindComponentByFingerprint(supplementalGeometryFingerprint.ComponentFingerprint);
            return parentComponent == null ? null : parentComponent.FindSupplementalGeometryByFingerprint(supplementalGeometryFingerprint);
        }

        private bool IsDagEntityDeleted(ICadDagBase entity)
        {
            // Enumerable.All returns true on an empty sequence, so an entity with no occurrences
            // counts as deleted. An entity counts as not deleted as soon as one occurrence is not
            // deleted.
            return this.GetOccurrencesForEntity(entity.Id).All(occurrence => occurrence.IsDeleted);
        }

        #endregion Private helpers

        #endregion Lookups

        #region User defined view helpers

        public void AddUserDefinedView(INamedView view)
        {
            // Duplicates are rejected through ContainsUserDefinedView, so adding the same view
            // twice leaves one entry.
            if (!ContainsUserDefinedView(view))
            {
                allUserDefinedViews.Add(view);
            }
        }

        /// <summary>
        /// Every entity the view references gains one shared EntityUsage carrying the view's
        /// published name. Fingerprints that resolve to nothing are skipped, and a fingerprint
        /// listed twice adds the usage twice.
        /// </summary>
        private void AddEntityUsages(IDictionary<ICadEntity, List<EntityUsage>> usages, INamedView view, EntityUsageType usageType)
        {
            var allPrimaryEntityFingerprints = view.AllEntities;
            EntityUsage usage = new EntityUsage(usageType, view.PublishedName);
            foreach (var coreFingerprint in allPrimaryEntityFingerprints)
            {
                ICadEntity primaryEntity = FindEntityByFingerprint(coreFingerprint);
                if (primaryEntity != null)
                {
                    List<EntityUsage> entityUsages;
                    // The list is created on first sight of an entity, then reused by later views
                    // that reference it.
                    usages.TryGetValue(primaryEntity, out entityUsages);
                    if (entityUsages == null)
                    {
                        entityUsages = new List<EntityUsage>();
                        usages.Add(primaryEntity, entityUsages);
                    }
                    entityUsages.Add(usage);
                }
            }
        }

        #endregion User defined view helpers

        #region Layer helpers

        public IEnumerable<string> Layers
        {
            get
            {
                // The dictionary serves as a set: layers "A", null, "A", "B" yield "A" and "B".
                // Null layers are dropped, and the key order is not a sorted order.
                Dictionary<string, bool> temp = new Dictionary<string, bool>();
                foreach (var component in this.Components)
                {
                    var l = component.Layer;
                    if (l != null)
                        temp[l] = true;
                }

                return temp.Keys; // return only the unique layer names
            }
        }

        #endregion Layer helpers

        #region Animation Helpers

        public IList<IEvaluatedAnimationSequence> Animations
        {
            get
            {
                //lazily compute so that we don't slow importing
                return this.orderedAnimations.Select(sequence => this.evaluatedAnimationSequenceGenerator.Evaluate(ProcessPlanning, sequence, Workspace, AllOccurrencesExceptRoot)).ToList().AsReadOnly();
            }
        }

        public int AnimationCount
        {
            // Counts the stored allAnimations collection directly, without evaluating any
            // sequence.
            get { return this.allAnimations.Count; }
        }
        #endregion Animation Helpers
    }
}
