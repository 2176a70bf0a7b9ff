using Selmevex.Core.Component.Cad.Interfaces.Documents;
using Selmevex.Core.Component.Cad.Interfaces.Fingerprints;
using Selmevex.Core.Framework.Implementation.DynamicObjectModel;
using Selmevex.Core.Framework.Implementation.Utility;
using Selmevex.Core.Framework.Interfaces.DynamicObjectModel;
using Selmevex.Core.Framework.Interfaces.Utility;
using Selmevex.Core.Framework.Interfaces.Utility.CustomEventArgs;
using Selmevex.Core.Framework.Interfaces.Utility.Math;
using System;
using System.Collections.Generic;
using System.Diagnostics.Contracts;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Xml;
using Selmevex.Core.Component.Cad.Interfaces.Anzu;
using Selmevex.Core.Framework.Interfaces.Logging;
using Selmevex.Core.Component.Cad.Interfaces.Documents.Primitives;

namespace Selmevex.Core.Component.Cad.Implementation.Documents
{
  /// <summary>
  /// An assembly holds part and subassembly instances; originalInstances keeps the import-time set
  /// and is what source-CAD lookups search, so it can differ from the current instances.
  /// </summary>
  [Serializable]
  public class CadDocAssembly : CadDocDagComponent, ICadAssembly
  {
    #region Fields
    private List<ICadInstance> instances;
    private bool collapseOnExport;
    private List<ICadInstance> originalInstances;
    /// <summary>
    /// Not serialized, so after deserialization this field is null; the CollapseOnExportPublisher
    /// property recreates it on first use.
    /// </summary>
    [NonSerialized]
    private CollapseOnExportPublisherObject collapseOnExportPublisher =
      new CollapseOnExportPublisherObject();
    #endregion

    public CadDocAssembly(ICadDocument inOwnerDoc)
      : base(inOwnerDoc)
    {
      instances = new List<ICadInstance>();
      originalInstances = new List<ICadInstance>();
    }

    #region Event support
    private CollapseOnExportPublisherObject CollapseOnExportPublisher
    {
      get
      {
        return collapseOnExportPublisher ??
               (collapseOnExportPublisher = new CollapseOnExportPublisherObject());
      }
    }

    public void SubscribeToCollapseOnExportChange(Action subscriber)
    {
      CollapseOnExportPublisher.CollapseOnExportChanged += subscriber;
    }

    public void UnsubscribeFromCollapseOnExportChange(Action subscriber)
    {
      CollapseOnExportPublisher.CollapseOnExportChanged -= subscriber;
    }
    #endregion
    #region Public Properties and Methods
    #region Accessors
    public IEnumerable<ICadInstance> Instances { get { return instances; } }
    public IEnumerable<ICadInstance> OriginalInstances { get { return originalInstances; } }

    public bool CollapseOnExport
    {
      get
      {
        return collapseOnExport;
      }
      set
      {
        // Setting the same value fires no event, so subscribers only hear about real changes.
        if (collapseOnExport == value) return;
        collapseOnExport = value;
        CollapseOnExportPublisher.FireEvent();
      }
    }

    #endregion
    public ICadAssembly ShallowCopy(ICadDocument ownerDoc)
    {
      // MemberwiseClone shares every field with the source, so the lists are replaced below;
      // otherwise adding to one copy would change the other.
      var newAssembly = (CadDocAssembly)MemberwiseClone();
      // Override the member variable OwnerCadDoc because OwnerCadDoc might not be initialized yet
      newAssembly.SetOwnerCadDocNoUpdate(ownerDoc);
      newAssembly.instances = new List<ICadInstance>();
      newAssembly.instances.AddRange(Instances);
      newAssembly.originalInstances = new List<ICadInstance>();
      newAssembly.originalInstances.AddRange(originalInstances);
      return newAssembly;
    }

    public ICadAssembly DeepCopy(ICadDocument ownerDoc, bool keepOriginalId, bool keepOriginalSupplementalGeometryIds, bool copyAll)
    {
      // The fast name index is cleared before copying, presumably so it cannot keep stale entries
      // while new entities are created.
      ownerDoc.GetProduct().ClearFastNameIndex();
      var newCadAssb = (CadDocAssembly)ShallowCopy(ownerDoc);
      newCadAssb.BranchFromOriginal();
      if (!keepOriginalId)
        newCadAssb.MakeNewId();
      newCadAssb.DeepCopyContainedEntities(keepOriginalSupplementalGeometryIds, copyAll);
      newCadAssb.OwnerCadDoc = ownerDoc;
      // The copy drops the source trails of the original and gets them rebuilt or set afresh.
      newCadAssb.sourceCadIdTrails = null;
      return newCadAssb;
    }

    public void AddInstance(ICadInstance instance)
    {
      // Sets the back reference before adding; the instance is not removed from any former
      // container.
      instance.ContainerAssembly = this;
      instances.Add(instance);
    }
    
    public void SaveOriginalInstances()
    {
      originalInstances = new List<ICadInstance>(Instances);
    }

    public override string ToString()
    {
      return string.Format(CultureInfo.InvariantCulture,
        "CadDocAssembly '{0}'/'{1}', id {2}, {3} instances", Name, PublishedName, Id, instances.Count);
    }
    #endregion

    public IEnumerable<ICadComponentOccurrence> AssemblyOccurrences
    {
      get
      {
        return OwnerCadDoc.GetProduct().GetOccurrencesForEntity(Id);
      }
    }

    public int InstanceCount { get { return instances.Count; } }
    public int OriginalInstanceCount { get { return originalInstances.Count; } }

    public bool ContainsAnythingThatCanBeSeen
    {
      get
      {
        if (GdtCount > 0 || SupplementalGeometryCount > 0)
          return true;
        if (InstanceCount == 0)
          return false;
        foreach (var keyVal in Instances)
        {
          // Any instance that references a part counts as visible, even if the instance is
          // deleted.
          if (keyVal.ReferencedPart != null)
            return true;
          var assembly = keyVal.ReferencedAssembly;
          if (assembly != null && assembly.ContainsAnythingThatCanBeSeen)
            return true;
        }
        return false;
      }
    }

    public void ClearInstances()
    {
      instances.Clear();
    }

    public void RemoveInstance(ICadInstance instance)
    {
      // Only the first equal occurrence is removed; a missing instance is ignored.
      if (instances.Contains(instance))
      {
        instances.Remove(instance);
      }
    }

    /// <summary>
    /// There was a bug for a long time that didn't set originalInstances when a CadDocAssembly was constructed. This is the best hacky fix.
    /// </summary>
    public void OverwriteOriginalInstancesWithCurrentInstances()
    {
      originalInstances.Clear();
      originalInstances.AddRange(Instances);
    }

    public void AddOriginalInstance(ICadInstance instance)
    {
      originalInstances.Add(instance);
    }

    public bool ContainsInstance(ICadInstance instance)
    {
      return instances.Contains(instance);
    }

    public ICadDagComponent FindComponentBySourceCadIdTrail(
      SourceCadIdTrail trail,
      int currentIndex,
      int searchActionId)
    {
      // Only instances whose ActionId equals searchActionId are matched, so the id must be a real
      // import action id.
      Contract.Requires(searchActionId > 0);
      if (currentIndex >= trail.Depth)
        return null;

      var sourceCadIdToLookFor = trail[currentIndex];
      //NOTE: All instances and subassemblies that participate in sourcecad parent/child relationships
      //from a previous RVT import will have an actionId but no ParentRef (because those actions
      //were from a previous import). This doesn't appear to cause problems, but we may have to revisit
      //this approach if we do actual diffing of source CAD that can contain multiple import actions.
      foreach (var instance in originalInstances.Where(instance => instance.SourceCadId == sourceCadIdToLookFor && instance.ActionId == searchActionId))
      {
        // At the last trail element the referenced entity is returned, whether part or assembly;
        // e.g. a trail of depth 3 matches levels 0, 1 and 2.
        if (currentIndex == trail.Depth - 1)
          return instance.ReferencedEntity;
        //Only recurse down if we need to
        if (instance.ReferencedAssembly == null)
          return null;//NOTE: we found an instance with this id, but the instance referred to a part when we were looking for an entity that would be deeper in the xtree, using this search algorithm.
        // Only the first matching instance is followed; if that branch fails the search returns
        // null without trying other matches.
        return instance.ReferencedAssembly.FindComponentBySourceCadIdTrail(trail, currentIndex + 1, searchActionId);
      }
      return null;
    }

    public ICadInstance FindInstanceBySourceCadId(int fingerprintActionId, uint sourceCadId)
    {
      return originalInstances.FirstOrDefault((i) => (i.ActionId == fingerprintActionId && i.SourceCadId == sourceCadId));
    }

    public bool IsEmpty()
    {
      // An assembly with no instances counts as empty.
      return Instances.All(instance => instance.IsDeleted);
    }

    public override IDynamicObjectType ObjectType
    {
      get
      {
        if (dynamicObject != null)
          return dynamicObject.ObjectType;
        return StandardDynamicObjectTypes.ComponentType;
      }
    }

    protected override void OnReadXml(XmlReader reader, Version documentVersion,
                                   IFingerprintCatalog fingerprintCatalog, AttributeIdAndType[] attributeIds)
    {
      // Files up to version 3.2.0.5232 have no signature attribute, so it is read only from newer
      // documents.
      if (documentVersion > new Version("3.2.0.5232"))
      {
        reader.MoveToAttribute("signature");
        GeometricSignature.FromString(reader.ReadContentAsString());
      }

      // Reset first because the collapse attribute is written only when true; its absence means
      // false.
      CollapseOnExport = false;
      if (reader.MoveToAttribute("collapse"))
        CollapseOnExport = reader.ReadContentAsBoolean();
    }

    public override int NumberOfPolygons
    {
      get { return instances.Sum(instance => instance.ReferencedEntity.NumberOfPolygons); }
    }

    public override void AddToBoundingBox(BBox boundingBox, Matrix4x4 transform, bool geometryOnly)
    {
      foreach (var instance in Instances)
      {
        // Deleted instances add nothing; the child transform is the parent transform times the
        // instance transform.
        if (instance.IsDeleted) continue;

        var referencedEntityTransform = transform.Multiply(instance.Transform);
        //Add geometry to bbox.
        instance.ReferencedEntity.AddToBoundingBox(boundingBox, referencedEntityTransform, geometryOnly);
      }

      // GDT annotations derive their bounding box from their get vertices. At this time, the visual representation
      // stores a polydata object that doesn't have a bounding box attached to it. Additionally, the gdt vertex
      // array doesn't get filled in until after loading the pmimdata object. There is time missing here to fill in
      // the gdt array without making the pmimdata object lazy loadable.
      if (!geometryOnly)
      {
        // One point is reused for every vertex to avoid allocating inside the loop.
        var vertex = new Point3d();
        // The annotations of this assembly are added once under this assembly's transform;
        // subassemblies add their own through the recursive calls above.
        foreach (var gdtAnnotation in GdtAnnotationsNotDeleted)
          foreach (var v in gdtAnnotation.VisualRepresentation.Vertices)
          {
            vertex.Set(v.X, v.Y, v.Z);
            boundingBox.Add(transform.Transform(vertex));
          }
      }
    }

    protected override void OnWriteXml(XmlWriter writer, IFingerprintCatalog fingerprintCatalog, Dictionary<DynamicAttributeId, int> idToIndexMap)
    {
      writer.WriteStartAttribute("componentRefIds");
      // Instance ids are written space-separated in list order; with no instances the attribute is
      // empty.
      for (var i = 0; i < InstanceCount; i++)
      {
        writer.WriteValue(instances[i].Id);
        if (i < InstanceCount - 1)
          writer.WriteWhitespace(" ");
      }
      writer.WriteEndAttribute();
      writer.WriteAttributeString("signature", GeometricSignature.ToString());
      // Written only when true, matching the reader that defaults to false.
      if (CollapseOnExport)
      {
        writer.WriteStartAttribute("collapse");
        writer.WriteValue(CollapseOnExport);
        writer.WriteEndAttribute();
      }
    }

    protected override string XmlElementName
    {
      get { return "Assembly"; }
    }

    public override EntityType TypeOfEntity
    {
      get { return EntityType.Assembly; }
    }

    protected override ICoreFingerprint CreateFingerprint()
    {
      // The root assembly gets a fixed fingerprint; others use id, name, signature, action id and
      // name index so changes can be tracked.
      if (this == OwnerCadDoc.GetProduct().RootAssembly)
        return new RootAssemblyFingerprint();
      else
        return new AssemblyFingerprint(Id, Name, GeometricSignature, ActionId, OwnerCadDoc.GetProduct().FindIndexOfName(this), SourceCadIdTrails);
    }

    /// <summary>
    /// Result is Undefined when no live part is reachable, Tess or SubDiv when all parts agree, and
    /// Mixed otherwise.
    /// </summary>
    public EAssemblyMeshType GetAssemblyMeshType()
    {
      EAssemblyMeshType meshTypeSoFar = EAssemblyMeshType.AssemblyMeshUndefined;
      GetAssemblyMeshTypeRecursive(this, ref meshTypeSoFar);
      return meshTypeSoFar;
    }

    private static void GetAssemblyMeshTypeRecursive(ICadAssembly assembly, ref EAssemblyMeshType meshTypeSoFar)
    {
      foreach (var instance in assembly.Instances)
      {
        if (instance.IsDeleted)
          continue;
        var cadPart = instance.ReferencedPart;

        // null means we traversed into a subassembly
        if (cadPart != null)
        {
          var meshGeneration = cadPart.GetSharableMesh().GetMeshControls().MeshGeneration;
          // A generation that is neither Subdivision nor Tessellation is treated as Tess for the
          // first part but never makes the result Mixed.
          var curIsSubdiv = meshGeneration == EMeshGeneration.Subdivision;
          if (meshTypeSoFar == EAssemblyMeshType.AssemblyMeshUndefined)
          {
            meshTypeSoFar = curIsSubdiv ? EAssemblyMeshType.SubDiv : EAssemblyMeshType.Tess;
          }
          else if (meshTypeSoFar == EAssemblyMeshType.SubDiv && meshGeneration == EMeshGeneration.Tessellation)
          {
            meshTypeSoFar = EAssemblyMeshType.Mixed;
            // Returning only leaves this level; parent loops keep going, but the Mixed state no
            // longer changes.
            return; // once we found mixed just stop doing work
          }
          else if (meshTypeSoFar == EAssemblyMeshType.Tess && curIsSubdiv)
          {
            meshTypeSoFar = EAssemblyMeshType.Mixed;
            return; // once we found mixed just stop doing work
          }
        }
        else
        {
          // A null part here means the instance references a subassembly, which is searched with
          // the same running result.
          GetAssemblyMeshTypeRecursive(instance.ReferencedAssembly, ref meshTypeSoFar);
        }
      }
    }

    public void PurgeInstancesWithActionId(int importActionId)
    {
      // Removes the given action's instances from both the original and the current lists.
      originalInstances.RemoveAll(i => i.ActionId == importActionId);
      instances.RemoveAll(i => i.ActionId == importActionId);
    }

    #region Observer Pattern
    /// <summary>
    /// The event field must keep its name for reflection-based null checks to keep working.
    /// </summary>
    [Obfuscation(Exclude = true)] // Don't trim our CollapseOnExportPublisherObject class. ToString() or reflection is checking to see if CollapseOnExportChanged is null.
    private class CollapseOnExportPublisherObject
    {
      public event Action CollapseOnExportChanged;

      public void FireEvent()
      {
        if (CollapseOnExportChanged != null)
          CollapseOnExportChanged();
      }
    }
    #endregion
  }
}
