/*
 * Represents an assembly node in a document's component graph, holding a current list of instances
 * and a separate snapshot list of original instances. The current list drives bounding boxes,
 * visibility checks, polygon counts, mesh-type classification and the XML written out. The
 * original list is used for lookups by source CAD id and action id. A collapse-on-export flag
 * raises an event through a lazily created publisher whenever it actually changes. ShallowCopy
 * builds new lists that share the instance objects, and DeepCopy starts from that copy and then
 * copies contained entities.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Xml;
using Selmevex.Core.Framework.DynamicObjectModel;
using Selmevex.Core.Framework.Fingerprints;
using Selmevex.Core.Framework.Primitives;
using Selmevex.Core.Framework.Primitives.Mesh;
using Selmevex.Core.Framework.Utility;
using Selmevex.Core.Framework.Utility.Math;

namespace Selmevex.Core.Framework.Documents
{
    [Serializable]
    public class CadDocAssembly : CadDocDagComponent, ICadAssembly
    {
        /// <summary>
        /// Both lists start empty, so counts are zero and lookups return null until instances are
        /// added.
        /// </summary>
        public CadDocAssembly(ICadDocument inOwnerDoc) : base(inOwnerDoc)
        {
            instances = new List<ICadInstance>();
            originalInstances = new List<ICadInstance>();
        }

        /// <summary>
        /// Being NonSerialized, this field is null after deserialization, so all access goes
        /// through the property below, which recreates it on demand. Subscriptions are therefore
        /// not carried across serialization.
        /// </summary>
        [NonSerialized] private CollapseOnExportPublisherObject collapseOnExportPublisher = new CollapseOnExportPublisherObject();

        private CollapseOnExportPublisherObject CollapseOnExportPublisher =>
            collapseOnExportPublisher ?? (collapseOnExportPublisher = new CollapseOnExportPublisherObject());

        public void SubscribeToCollapseOnExportChange(Action subscriber)
        {
            CollapseOnExportPublisher.CollapseOnExportChanged += subscriber;
        }

        public void UnsubscribeFromCollapseOnExportChange(Action subscriber)
        {
            CollapseOnExportPublisher.CollapseOnExportChanged -= subscriber;
        }

        public IEnumerable<ICadInstance> Instances => instances;
        public IEnumerable<ICadInstance> OriginalInstances => originalInstances;

        private List<ICadInstance> instances;

        public bool CollapseOnExport
        {
            get { return this.collapseOnExport; }
            set
            {
                // Setting the same value returns early, so subscribers hear only real changes.
                if (this.collapseOnExport == value)
                {
                    return;
                }
                this.collapseOnExport = value;
                this.CollapseOnExportPublisher.FireEvent();
            }
        }

        private bool collapseOnExport;

        private List<ICadInstance> originalInstances;

        /// <summary>
        /// MemberwiseClone copies the publisher reference, so the clone shares the source's
        /// subscribers. The instance lists are replaced so that adding to or removing from the copy
        /// leaves the source's lists alone, but both lists still hold the same instance objects.
        /// </summary>
        public ICadAssembly ShallowCopy(ICadDocument ownerDoc)
        {
            CadDocAssembly newEntity = (CadDocAssembly)this.MemberwiseClone();
            newEntity.SetOwnerCadDocNoUpdate(ownerDoc);
            newEntity.instances = new List<ICadInstance>();
            newEntity.instances.AddRange(this.Instances);
            newEntity.originalInstances = new List<ICadInstance>();
            newEntity.originalInstances.AddRange(this.originalInstances);
            return newEntity;
        }

        /// <summary>
        /// The steps run in a fixed order: shallow copy, branch, optional new id, copy of contained
        /// entities, then assigning the owner and clearing the source CAD id trails on the result.
        /// </summary>
        public ICadAssembly DeepCopy(ICadDocument ownerDoc, bool keepOriginalId, bool keepOriginalSupplementalGeometryIds, bool copyAll)
        {
            ownerDoc.GetProduct().ClearFastNameIndex();
            CadDocAssembly newAssembly = (CadDocAssembly)this.ShallowCopy(ownerDoc);
            newAssembly.BranchFromOriginal();
            if (!keepOriginalId)
            {
                newAssembly.MakeNewId();
            }
            newAssembly.DeepCopyContainedEntities(keepOriginalSupplementalGeometryIds, copyAll);
            newAssembly.OwnerCadDoc = ownerDoc;
            newAssembly.sourceCadIdTrails = null;
            return newAssembly;
        }

        /// <summary>
        /// The back-reference is set before the add. There is no duplicate check, so adding the
        /// same instance twice lists it twice.
        /// </summary>
        public void AddInstance(ICadInstance instance)
        {
            instance.ContainerAssembly = this;
            this.instances.Add(instance);
        }

        /// <summary>
        /// This swaps in a new list. OverwriteOriginalInstancesWithCurrentInstances reaches the
        /// same contents by clearing and refilling the existing list.
        /// </summary>
        public void SaveOriginalInstances()
        {
            this.originalInstances = new List<ICadInstance>(this.Instances);
        }

        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "CadDocAssembly '{0}'/'{1}', id {2}, {3} instances", Name, PublishedName, Id, this.instances.Count);
        }

        [SuppressMessage(
            "Reliability",
            "Selmevex1013:The class {0} is inconsistent with equality.",
            Justification = "This is not an equatable class.")]
        [Obfuscation(Exclude = true)]
        private class CollapseOnExportPublisherObject
        {
            public event Action CollapseOnExportChanged;

            public void FireEvent()
            {
                this.CollapseOnExportChanged?.Invoke();
            }
        }

        public IEnumerable<ICadComponentOccurrence> AssemblyOccurrences => this.OwnerCadDoc.GetProduct().GetOccurrencesForEntity(this.Id);

        public int InstanceCount => instances.Count;

        public int OriginalInstanceCount => originalInstances.Count;

        /// <summary>
        /// Seen content is any GDT or supplemental geometry, a referenced part, or a referenced
        /// assembly that itself passes this test, checked recursively. For example, an empty
        /// assembly whose one instance points to an assembly holding a part instance returns true.
        /// </summary>
        public bool ContainsAnythingThatCanBeSeen
        {
            get
            {
                if (GdtCount > 0 || SupplementalGeometryCount > 0)
                {
                    return true;
                }

                if (this.InstanceCount == 0)
                {
                    return false;
                }

                foreach (ICadInstance instance in Instances)
                {
                    //  If there's a referenced part, that part contains something that will be shown.
                    if (instance.ReferencedPart != null || 
                        (instance.ReferencedAssembly != null && instance.ReferencedAssembly.ContainsAnythingThatCanBeSeen))
                    {
                        return true;
                    }
                }

                return false;
            }
        }

        public void ClearInstances()
        {
            this.instances.Clear();
        }

        /// <summary>
        /// Only the first occurrence is removed if the instance was added more than once.
        /// </summary>
        public void RemoveInstance(ICadInstance instance)
        {
            if (instances.Contains(instance))
            {
                instances.Remove(instance);
            }
        }

        public void OverwriteOriginalInstancesWithCurrentInstances()
        {
            this.originalInstances.Clear();
            originalInstances.AddRange(this.Instances);
        }

        public void AddOriginalInstance(ICadInstance instance)
        {
            this.originalInstances.Add(instance);
        }

        public bool ContainsInstance(ICadInstance instance)
        {
            return this.instances.Contains(instance);
        }

        /// <summary>
        /// Each call matches one trail step against this assembly's original instances, then
        /// descends into the matched instance's assembly for the next step. For a trail [7, 12, 4],
        /// it matches 7 here, 12 one level down, and 4 at the last step, returning that instance's
        /// referenced entity. The first matching instance decides the outcome, and an index past
        /// the trail's depth yields null.
        /// </summary>
        public ICadDagComponent FindComponentBySourceCadIdTrail(SourceCadIdTrail trail, int currentIndex, int searchActionId)
        {
            if (currentIndex >= trail.Depth) return null;
            var trailValue = trail[currentIndex];

            foreach (var instance in originalInstances)
            {
                if (instance.SourceCadId == trailValue && instance.ActionId == searchActionId)
                {
                    if (currentIndex == trail.Depth - 1)
                    {
                        return instance.ReferencedEntity;
                    }
                    if (instance.ReferencedAssembly == null) return null;
                    return instance.ReferencedAssembly.FindComponentBySourceCadIdTrail(trail, currentIndex + 1, searchActionId);
                }
            }
            return null;
        }

        public ICadInstance FindInstanceBySourceCadId(int fingerprintActionId, uint sourceCadId)
        {
            // Searches original instances, not current ones, and returns null when nothing matches
            // both ids.
            return originalInstances.FirstOrDefault(i => i.ActionId == fingerprintActionId && i.SourceCadId == sourceCadId);
        }

        public bool IsEmpty()
        {
            // All on an empty sequence is true, so an assembly with no instances counts as empty.
            return this.Instances.All(instance => instance.IsDeleted);
        }

        public override IDynamicObjectType ObjectType => this.dynamicObject != null ? this.dynamicObject.ObjectType : StandardDynamicObjectTypes.ComponentType;

        protected override void OnReadXml(XmlReader reader, Version documentVersion, IFingerprintCatalog fingerprintCatalog, AttributeIdAndType[] attributeIds)
        {
            // Only documents with a version above 3.2.0.5232 carry a signature attribute, so older
            // files skip it.
            if (documentVersion > new Version("3.2.0.5232"))
            {
                reader.MoveToAttribute("signature");
                GeometricSignature.FromString(reader.ReadContentAsString());
            }

            // The flag is reset first so a missing collapse attribute means false. This matches
            // the writer, which emits the attribute only when the flag is true. Assigning through
            // the property raises the change event when the value differs.
            CollapseOnExport = false;
            if (reader.MoveToAttribute("collapse"))
            {
                CollapseOnExport = reader.ReadContentAsBoolean();
            }
        }

        /// <summary>
        /// Sums the polygon counts of every referenced entity in the current instance list.
        /// </summary>
        public override int NumberOfPolygons => Instances.Sum((instance) => instance.ReferencedEntity.NumberOfPolygons);

        public override void AddToBoundingBox(BBox boundingBox, Matrix4x4 transform, bool geometryOnly)
        {
            foreach (var instance in Instances)
            {
                if (instance.IsDeleted) continue;

                // Each instance's local transform is composed with the parent transform before its
                // entity adds itself, so nested assemblies build world transforms level by level.
                // Deleted instances are skipped.
                var worldTransform = instance.Transform.Multiply(transform);
                instance.ReferencedEntity.AddToBoundingBox(boundingBox, worldTransform, geometryOnly);
            }

            // GDT vertices are added only when non-geometry content is wanted, and they use this
            // assembly's transform directly.
            if (!geometryOnly)
            {
                foreach (var gdt in this.GdtAnnotationsNotDeleted)
                {
                    foreach (ImmutablePrimitiveCoord vertex in gdt.VisualRepresentation.Vertices)
                    {
                        boundingBox.AddTransformed(vertex.X, vertex.Y, vertex.Z, transform);
                    }
                }
            }
        }

        protected override void OnWriteXml(XmlWriter writer, IFingerprintCatalog fingerprintCatalog, Dictionary<DynamicAttributeId, int> idToIndexMap)
        {
            // Current instance ids are written space-separated, for example "4 9 11" for three
            // instances with ids 4, 9 and 11.
            writer.WriteStartAttribute("componentRefIds");
            for (int c = 0; c < InstanceCount; ++c)
            {
                writer.WriteValue(instances[c].Id);

                if (c < InstanceCount - 1)
                {
                    writer.WriteWhitespace(" ");
                }
            }
            writer.WriteEndAttribute();

            writer.WriteAttributeString("signature", this.GeometricSignature.ToString());

            if (CollapseOnExport)
            {
                writer.WriteStartAttribute("collapse");
                writer.WriteValue(CollapseOnExport);
                writer.WriteEndAttribute();
            }
        }

        protected override string XmlElementName => "Assembly";

        public override EntityType TypeOfEntity => EntityType.Assembly;

        protected override ICoreFingerprint CreateFingerprint()
        {
            // The product's root assembly gets a root fingerprint. Every other assembly gets a
            // fingerprint built from its id, name, signature, action id, name index and source CAD
            // id trails.
            if (this == OwnerCadDoc.GetProduct().RootAssembly)
            {
                return new RootAssemblyFingerprint();
            }
            else
            {
                return new AssemblyFingerprint(Id, Name, GeometricSignature, ActionId, OwnerCadDoc.GetProduct().FindIndexOfName(this), SourceCadIdTrails);
            }
        }

        /// <summary>
        /// Stays Unknown when no non-deleted part instance exists anywhere below this assembly.
        /// </summary>
        public EAssemblyMeshType GetAssemblyMeshType()
        {
            EAssemblyMeshType result = EAssemblyMeshType.Unknown;
            GetAssemblyMeshTypeRecursive(this, ref result);
            return result;
        }

        /// <summary>
        /// The first part found sets Rend or CAM, where any generation other than Renderable counts
        /// as CAM. A later part of the other kind sets ContainsBoth. The return only leaves the
        /// current level, but ContainsBoth matches no branch, so it is never changed afterwards.
        /// For example, parts seen as Renderable and then CAM give Rend and then ContainsBoth.
        /// Instances without a part are searched recursively through their referenced assembly.
        /// </summary>
        private static void GetAssemblyMeshTypeRecursive(ICadAssembly assembly, ref EAssemblyMeshType meshTypeSoFar)
        {
            foreach (var instance in assembly.Instances)
            {
                if (instance.IsDeleted) continue;
                if (instance.ReferencedPart != null)
                {
                    var meshControls = instance.ReferencedPart.GetSharableMesh().GetMeshControls();
                    var generation = meshControls.MeshGeneration;
                    if (meshTypeSoFar == EAssemblyMeshType.Unknown)
                    {
                        meshTypeSoFar = generation == EMeshGeneration.Renderable ? EAssemblyMeshType.Rend : EAssemblyMeshType.CAM;
                        continue;
                    }

                    if (meshTypeSoFar == EAssemblyMeshType.Rend && generation == EMeshGeneration.CAM)
                    {
                        meshTypeSoFar = EAssemblyMeshType.ContainsBoth;
                        return;
                    }

                    if (meshTypeSoFar == EAssemblyMeshType.CAM && generation == EMeshGeneration.Renderable)
                    {
                        meshTypeSoFar = EAssemblyMeshType.ContainsBoth;
                        return;
                    }

                    continue;
                }

                GetAssemblyMeshTypeRecursive(instance.ReferencedAssembly, ref meshTypeSoFar);
            }
        }

        /// <summary>
        /// Removes matching instances from both the original and the current lists.
        /// </summary>
        public void PurgeInstancesWithActionId(int importActionId)
        {
            originalInstances.RemoveAll(i => i.ActionId == importActionId);
            instances.RemoveAll(i => i.ActionId == importActionId);
        }
    }
}
