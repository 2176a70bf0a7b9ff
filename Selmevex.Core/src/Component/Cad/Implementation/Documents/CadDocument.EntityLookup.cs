using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;
using System;
using Selmevex.Core.Component.Cad.Interfaces.Documents;
using Selmevex.Core.Component.Cad.Interfaces.Fingerprints;
using Selmevex.Core.Component.Cad.Interfaces.Documents.Primitives;
using Selmevex.Core.Framework.Implementation.Caching;
using Selmevex.Core.Framework.Implementation.DynamicObjectModel;
using Selmevex.Core.Framework.Implementation.OS;
using Selmevex.Core.Framework.Implementation.Utility;
using Selmevex.Core.Framework.Interfaces.Applications;
using Selmevex.Core.Framework.Interfaces.DynamicObjectModel;
using Selmevex.Core.Framework.Interfaces.Documents;
using Selmevex.Core.Framework.Interfaces.Utility;
using BBox = Selmevex.Core.Framework.Interfaces.Utility.Math.BBox;
using EntityType = Selmevex.Core.Framework.Interfaces.Utility.EntityType;

namespace Selmevex.Core.Component.Cad.Implementation.Documents
{
  public partial class CadDocument : MarshalByRefObject, ICadDocument
  {
    public ICadComponentOccurrence RootOccurrenceForExport
    {
      get
      {
        ICadDagComponent rootComponent = RootComponentForExport;
        if (rootComponent == null)
        {
          return null;
        }

        //  We traditionally export the root assembly, but if we decide that we are not going to export it because it provides no value,
        //  then we need to figure out which occurrence to export.
        //  The simplest thing to do is to export the top-level occurrence because that's what we've always done when the assembly hasn't been collapsed.
        if (RootAssembly.Id != rootComponent.Id)
        {
          // The root was collapsed to a single part or sub-assembly, so export its first
          // non-deleted occurrence; First throws if every occurrence is deleted.
          return rootComponent.Occurrences.First(o => !o.IsDeleted);
        }
        else
        {
          return rootOccurrence;
        }
      }
    }

    /// <summary>
    /// The top-level component, either an Assembly or a single Part depending on whether we can collapse the top-level assembly.
    /// </summary>
    public ICadDagComponent RootComponentForExport
    {
      get
      {        
        //  If the root assembly is not collapsable, then that should be the root component in all cases
        if (rootDagAssembly != null && !rootDagAssembly.CollapseOnExport && rootDagAssembly.GdtCount == 0 && rootDagAssembly.SupplementalGeometryCount == 0)
        {
          //  If there's only one child assebmly and we have a single identity relationship, then we can collapse
          ICadInstance[] instances = rootDagAssembly.Instances.Where(i => !i.IsDeleted).ToArray();
          // Deleted instances are filtered out first, so an assembly with one live child and any
          // number of deleted ones still collapses.
          if (instances.Length == 1)
          {
            ICadInstance inst = instances[0];
            // Only an identity transform lets the child stand in for the root without shifting its
            // geometry.
            if (inst.Transform.IsIdentity())
            {
              // The child may be a part or an assembly; no further levels are collapsed.
              return inst.ReferencedEntity;
            }
          }         
        }
        // else: couldn't collapse: return the top-level assy itself.
        return RootAssembly;
      }
    }

    public int AssemblyCount { get { return allAssemblies.Count; } }
    public int InstanceCount { get { return allInstances.Count; } }
    public int OccurrenceCount { get { return allComponentOccurrences.Count; } }

    public ICadPart PartById(int partId)
    {
      return allParts.FindByPrimaryId(partId);
    }

    public ICadPart PartByName(string name)
    {
      return Parts.FirstOrDefault(p => p.Name == name);
    }

    /// <summary>
    /// Finds the part that is the nameIndex-th (zero-based) one with the given name.
    /// </summary>
    public ICadPart PartByNameAndCount(string name, int nameIndex)
    {
      // Counts name matches seen so far; with nameIndex 2 and parts named A, B, A, A, the fourth
      // part is returned.
      int nameMatches = 0;
      foreach (var p in Parts)
      {
        if (p.Name == name)
        {
          if (nameMatches == nameIndex)
          {
            return p;
          }
          nameMatches++;
        }
      }
      // Also returned for a negative nameIndex or one past the last match.
      return null;
    }

    /// <summary>
    /// Only identifies if there exists a part with a unique name.
    /// </summary>
    public ICadPart PartByNameUnique(string name)
    {
      ICadPart foundPart = null;
      // Every part is scanned, so duplicates are counted; zero matches and two or more matches
      // both return null.
      int nameMatches = 0;
      foreach (var p in Parts)
      {
        if (p.Name == name)
        {
          foundPart = p;
          nameMatches++;
        }
      }
      // Ambiguous names give null rather than an arbitrary match.
      if (nameMatches > 1)
      {
        return null;
      }
      return foundPart;
    }

    /// <summary>
    /// Only identifies if there exists a part with a unique published name.
    /// </summary>
    public ICadPart PartByPublishedNameUnique(string name)
    {
      ICadPart foundPart = null;
      int nameMatches = 0;
      foreach (var p in Parts)
      {
        if (p.PublishedName == name)
        {
          foundPart = p;
          nameMatches++;
        }
      }
      if (nameMatches > 1)
      {
        return null;
      }
      return foundPart;
    }

    public ICadAssembly AssemblyById(int assemblyId)
    {
      return allAssemblies.FindByPrimaryId(assemblyId);
    }

    public ICadAssembly AssemblyByName(string name)
    {
      return Assemblies.FirstOrDefault(assy => assy.Name == name);
    }

    /// <summary>
    /// Finds the assembly that is the nameIndex-th (zero-based) one with the given name.
    /// </summary>
    public ICadAssembly AssemblyByNameAndCount(string name, int nameIndex)
    {
      int nameMatches = 0;
      foreach (var assy in Assemblies)
      {
        if (assy.Name == name)
        {
          if (nameMatches == nameIndex)
          {
            return assy;
          }
          nameMatches++;
        }
      }
      return null;
    }

    /// <summary>
    /// Finds the first assembly with the given name and actionId.
    /// </summary>
    public ICadAssembly AssemblyByNameAndActionId(string name, int actionId)
    {
      foreach (var assy in Assemblies)
      {
        if (assy.Name == name && assy.ActionId == actionId)
        {
          return assy;
        }
      }
      return null;
    }

    /// <summary>
    /// Only identifies if there exists an assembly with a unique name.
    /// </summary>
    public ICadAssembly AssemblyByNameUnique(string name)
    {
      CadDocAssembly foundAssy = null;
      int nameMatches = 0;
      foreach (var assy in Assemblies)
      {
        if (assy.Name == name)
        {
          // The cast requires every assembly in Assemblies to be a CadDocAssembly, or it throws
          // InvalidCastException.
          foundAssy = (CadDocAssembly)assy;
          nameMatches++;
        }
      }
      if (nameMatches > 1)
      {
        return null;
      }
      return foundAssy;
    }

    /// <summary>
    /// Only identifies if there exists an assembly with a unique published name.
    /// </summary>
    public ICadAssembly AssemblyByPublishedNameUnique(string name)
    {
      CadDocAssembly foundAssy = null;
      int nameMatches = 0;
      foreach (var assy in Assemblies)
      {
        if (assy.PublishedName == name)
        {
          foundAssy = (CadDocAssembly)assy;
          nameMatches++;
        }
      }
      if (nameMatches > 1)
      {
        return null;
      }
      return foundAssy;
    }

    public ICadInstance InstanceById(int instanceId)
    {
      return allInstances.FindByPrimaryId(instanceId);
    }

    public ICadInstance InstanceByName(string name)
    {
      return Instances.FirstOrDefault(instance => instance.Name == name);
    }

    /// <summary>
    /// Finds the instance that is the nameIndex-th (zero-based) one with the given name.
    /// </summary>
    public ICadInstance InstanceByNameAndCount(string name, int nameIndex)
    {
      int nameMatches = 0;
      foreach (var instance in Instances)
      {
        if (instance.Name == name)
        {
          if (nameMatches == nameIndex)
          {
            return instance;
          }
          nameMatches++;
        }
      }
      return null;
    }

    /// <summary>
    /// Only identifies if there exists an instance with a unique name.
    /// </summary>
    public ICadInstance InstanceByNameUnique(string name)
    {
      return FindInstanceByNameUnique(name);
    }

    #region IHideableEntityProvider Members

    public ICadEntity FindHideableEntityByFingerprint(ICoreFingerprint fingerprint)
    {
      // Occurrence fingerprints are checked before the GD&T and supplemental-geometry types; the
      // order matters only if one fingerprint type derives from another.
      if (fingerprint is OccurrenceFingerprint)
        return FindOccurrenceByFingerprint(fingerprint);
      if (fingerprint is GdtOccurrenceFingerprint || fingerprint is GdtFingerprint)
        return FindGdtByFingerprint(fingerprint);
      if (fingerprint is SupplementalGeometryOccurrenceFingerprint || fingerprint is SupplementalGeometryFingerprint)
        return FindSupplementalGeometryByFingerprint(fingerprint);
      if (fingerprint is EntityIdFingerprint)
        return FindEntityByCoreEntityId(((EntityIdFingerprint)fingerprint).EntityId);
      if (fingerprint is BodyOccurrenceCaxFingerprint)
        return FindBodyOccurrenceByFingerprint((BodyOccurrenceCaxFingerprint)fingerprint);
      // Null for any fingerprint type not listed, including face fingerprints.
      return null;
    }

    #endregion

    public ICadGdtAnnotation FindGdtAnnotationByName(int componentId, string name)
    {

      // Parts are searched first; when a part and an assembly share an id, the part wins.
      ICadDagComponent comp = this.PartById(componentId) ?? (ICadDagComponent)this.AssemblyById(componentId);

      if (comp == null) return null;
      return comp.GdtAnnotations.FirstOrDefault(p => p.Name == name);

    }

    public ICadGdtAnnotation GdtAnnotationById(int componentId, int gdtId)
    {
      // componentId is not used; the GD&T is found by its id alone.
      return GdtById(gdtId);
    }

    //  Skip anything occurring in an instance or assembly that is marked to collapse on export
    public Dictionary<ICadEntity, List<EntityUsage>> GetOccurrenceUsagesIgnoringLegalCollapseViewsUnderSpecifiedAssemblyOccurrences(IEnumerable<ICadAssemblyOccurrence> assemblyOccurrences, Dictionary<int, ICadOccurrence[]> occurrenceIdToSubTreeMap)
    {
      Dictionary<ICadEntity, List<EntityUsage>> entityToUsageMap = new Dictionary<ICadEntity, List<EntityUsage>>();

      //  Cache all of the views that we can ignore if they are present under a spec of an assembly occurrence
      Dictionary<INamedView, INamedView> importedViewsToIgnore = new Dictionary<INamedView, INamedView>();
      foreach (var owningAssemblyOccurrence in assemblyOccurrences)
      {
        ICadOccurrence[] subtreeOccurrences = owningAssemblyOccurrence.GetSubtreeOccurrences(occurrenceIdToSubTreeMap);
        
        //  First, cache all the views in the specification of this assembly that imported views were visible for.
        //  We can then remove any usages of the view.
        foreach (INamedView autoView in owningAssemblyOccurrence.ReferencedAssembly.Views)
        {
          //  We need to evaluate the view with respect to the owning occurrence: transformed occurrences will appear at their transformed location
          EvaluatedNamedView evView = new EvaluatedNamedView(autoView.TransformWithRespectToOwnerOccurrence(owningAssemblyOccurrence, this), this, occurrenceIdToSubTreeMap);
          var visibleOccurrences = evView.GetAllVisibleOccurrences().ToDictionary(o => o, o => o);
          // True when every non-child occurrence in the subtree is visible in the evaluated view;
          // despite its name, a true value is what marks the view to be ignored.
          bool anySpecOccNotVisible = subtreeOccurrences.All(o => (o is ICadChildOccurrence) || (visibleOccurrences.ContainsKey(o)));
          if (anySpecOccNotVisible)
          {
            // A dictionary keyed by the view acts as a set, so a view reached from several
            // assembly occurrences is stored once.
            importedViewsToIgnore[autoView] = autoView;
          }
        }

        // View occurrences whose parent is a deeper occurrence came from nested assemblies, so
        // their views are ignored as well; only views attached directly to the owning occurrence
        // are kept.
        foreach (ICadViewOccurrence viewOccurrence in subtreeOccurrences.OfType<ICadViewOccurrence>())
        {
          if (viewOccurrence.Parent != owningAssemblyOccurrence)
          {
            importedViewsToIgnore[viewOccurrence.View] = viewOccurrence.View;
          }
        }
      }

      //  Ok, now we'll go through and bucket the dag entities based on all of the usages that should be considered
      //  Tags
      foreach (var view in this.ImportedViews.Where(v=> !importedViewsToIgnore.ContainsKey(v)))
      {
        // Imported views are tagged only when they were not ignored above; user-defined views are
        // always tagged.
        AddEntityUsages(entityToUsageMap, view, EntityUsageType.Tag);
      }
      foreach (var view in this.allUserDefinedViews)
      {
        AddEntityUsages(entityToUsageMap, view, EntityUsageType.Tag);
      }
      //  Animation       
      foreach (var anim in orderedAnimations)
      {
        // Null frames are skipped so ContainedView is never read on a null frame.
        foreach (var frame in anim.Frames.Where(s => s != null))
        {
          AddEntityUsages(entityToUsageMap, frame.ContainedView, EntityUsageType.Animation);
        }
      }
      //  Work Instructions
      foreach (KeyValuePair<string, IEnumerable<Tuple<ICadComponentOccurrence, bool>>> keyValue in processPlanning.StepAssignments)
      {
        // One usage object is shared by every occurrence assigned to the same step key.
        EntityUsage keyUsage = new EntityUsage(EntityUsageType.WorkInstruction, keyValue.Key);
        foreach (var tuple in keyValue.Value)
        {
          ICadComponentOccurrence occurrence = tuple.Item1;
          List<EntityUsage> usages;
          // TryGetValue leaves usages null when the occurrence has no entry yet, which the next
          // check relies on.
          entityToUsageMap.TryGetValue(occurrence, out usages);
          if (usages == null)
          {
            usages = new List<EntityUsage>();
            entityToUsageMap.Add(occurrence, usages);
          }
          usages.Add(keyUsage);
        }
      }
      return entityToUsageMap;
    }

    #region EntityProvider Members

    public object GetOfflineValue(IDynamicObject nativeAndDynamicObjectContext, DynamicAttributeId attributeId)
    {
      // Values are keyed by the object's UniqueId and the attribute id, so two object instances
      // with the same UniqueId share offline values.
      CacheKey cacheKey = new CacheKey(nativeAndDynamicObjectContext.UniqueId, attributeId);
      OfflineValue ov;
      offlineValues.TryGetValue(cacheKey, out ov);
      // A missing entry and a stored null value both read back as null.
      if (ov == null) return null;
      return ov.Value;
    }

    public void SetOfflineAttributeValue(IDynamicObject nativeAndDynamicObjectContext, DynamicAttributeId attributeId, object attributeValue)
    {
      CacheKey cacheKey = new CacheKey(nativeAndDynamicObjectContext.UniqueId, attributeId);
      // Overwrites any earlier value for the same object and attribute.
      offlineValues[cacheKey] = new OfflineValue(attributeValue);
    }

    #endregion
    #region ICadProduct Members

    public Framework.Interfaces.Utility.Math.BBox BoundingBox
    {
      get
      {
        // With no root component the box is a default BBox rather than null.
        return RootComponentForExport?.CalculateBoundingBox(false) ?? new BBox();
      }
    }

    public Framework.Interfaces.Utility.Math.BBox BoundingBoxGeometryOnly
    {
      get
      {        
        // true restricts the box to geometry, unlike BoundingBox, which passes false.
        return RootComponentForExport?.CalculateBoundingBox(true) ?? new BBox();
      }
    }

    #endregion
    #region IDocument Members
    /// <summary>
    /// Gets the original CAD document, or this document if there is no original.
    /// </summary>
    /// <value>The original cad document.</value>
    public ICadDocument OriginalCadDocument
    {
      get { return originalCadDocument ?? this; }
    }
    #endregion
    #region ICadDocument Members

    /// <summary>
    /// Event broker to which documents can send events.
    /// </summary>
    public IEventBroker EventBroker { get; set; }

    /// <summary>
    /// Sends an event to any interested subscribers.
    /// </summary>
    /// <param name="eventType">Type of the event.</param>
    /// <param name="data">The data.</param>
    public void SendBrokeredEvent(BrokeredEventType eventType, IEnumerable data)
    {
      // Copied to a local so a concurrent reset to null between check and call cannot cause a
      // NullReferenceException.
      IEventBroker eb = EventBroker;
      if (eb != null)
        eb.ReceiveEvent(eventType, data);
    }

    #endregion

    public ICadViewOccurrence CreateViewOccurrence(INamedView view, ICadComponentOccurrence parentOccurrence)
    {
      return new CadDocViewOccurrence(this, view, parentOccurrence);
    }

    public ICadDagBase DagEntityByFingerprint(ICoreFingerprint fingerprint)
    {
      ICadEntity e = this.FindEntityByFingerprint(fingerprint);
      // Component occurrences are not DAG entities here, so a fingerprint resolving to one is
      // treated as an error rather than returned as null.
      if (e is ICadComponentOccurrence) throw new Exception("Bad occurrence entity: " + fingerprint);
      return e as ICadDagBase;
    }

    public ICadEntity FindEntityByFingerprint(ICoreFingerprint fingerprint)
    {
      EFingerprintMatchCodes c;
      // The match codes are discarded; callers needing them must use the overload with the out
      // parameter.
      return FindEntityByFingerprint(fingerprint, out c);
    }

    public IFingerprintable FindFingerprintableByCoreEntityId(CoreEntityId coreId)
    {
      if (coreId.EntityType == EntityType.Face)
      {
        // Faces are routed separately because FindEntityByCoreEntityId throws for the Face type.
        return FindFaceByCoreEntityId(coreId);
      }
      else
      {
        return FindEntityByCoreEntityId(coreId);
      }
    }

    public IFingerprintable FindFingerprintableByFingerprint(ICoreFingerprint fingerprint)
    {
      if (fingerprint is FaceFingerprint)
      {
        EFingerprintMatchCodes matchCodes;
        return FaceByFingerprint((FaceFingerprint)fingerprint, out matchCodes);
      }
      return FindEntityByFingerprint(fingerprint);
    }
    public ICadEntity FindEntityByCoreEntityId(CoreEntityId coreId)
    {
      switch (coreId.EntityType) //  opportunity to split down the switch if necessary like below with Face
      {
        case global::Selmevex.Core.Framework.Interfaces.Utility.EntityType.Assembly:
          return this.AssemblyById(coreId.EntityId);
        case global::Selmevex.Core.Framework.Interfaces.Utility.EntityType.Part:
          return this.PartById(coreId.EntityId);
        case global::Selmevex.Core.Framework.Interfaces.Utility.EntityType.Instance:
          return this.InstanceById(coreId.EntityId);
        case global::Selmevex.Core.Framework.Interfaces.Utility.EntityType.Gdt:
          // An empty breadcrumb means the definition itself; a non-empty one locates a GD&T
          // occurrence under that occurrence path.
          if (coreId.OccurrenceBreadcrumb.Count == 0)
          {
            return GdtById(coreId.EntityId);            
          }
          else
          {
            return GdtOccurrenceById(coreId);
          }
        case global::Selmevex.Core.Framework.Interfaces.Utility.EntityType.SupplementalGeometry:
          if (coreId.OccurrenceBreadcrumb.Count == 0)
            return SupplementalGeometryById(coreId.EntityId);
          else
            return SupplementalGeometryOccurrenceById(coreId);
        case global::Selmevex.Core.Framework.Interfaces.Utility.EntityType.Occurrence:
        case global::Selmevex.Core.Framework.Interfaces.Utility.EntityType.ChildOccurrence:
        case global::Selmevex.Core.Framework.Interfaces.Utility.EntityType.ViewOccurrence:
          if (coreId.OccurrenceBreadcrumb.Count == 0)
            return this.OccurrenceById(coreId.EntityId);
          else
          {
            // For occurrence types with a breadcrumb, the path alone identifies the occurrence and
            // EntityId is not used.
            ICadOccurrence owningOccurrence = RootOccurrence.FindByPath(coreId.OccurrenceBreadcrumb);
            return owningOccurrence;
          }
        case global::Selmevex.Core.Framework.Interfaces.Utility.EntityType.Body:
          if(coreId.OccurrenceBreadcrumb.Count==0)
            return this.BodyById(coreId.EntityId);
          else
          {
            return BodyOccurrenceById(coreId);
          }
        case global::Selmevex.Core.Framework.Interfaces.Utility.EntityType.ImportedView:
          return GetImportedViewById(coreId.EntityId);
        case global::Selmevex.Core.Framework.Interfaces.Utility.EntityType.Face:
          // Faces and edges are not ICadEntity lookups here; the dedicated face and edge methods
          // must be used.
          throw new Exception("FindEntityByCoreEntityId:  use FindFaceByCoreEntityId instead");
        case global::Selmevex.Core.Framework.Interfaces.Utility.EntityType.Edge:
          throw new Exception("FindEntityByCoreEntityId: use FindEdgeByCoreEntityId instead");

      }

      // Reached for any entity type without a case above.
      throw new Exception("FindEntityByCoreEntityId");
    }

    private ICadEntity SupplementalGeometryOccurrenceById(CoreEntityId coreId)
    {
      var owningOccurrence = RootOccurrence.FindByPath(coreId.OccurrenceBreadcrumb);
      // A breadcrumb that no longer resolves gives null instead of throwing.
      if (owningOccurrence == null)
        return null;
      else
        return owningOccurrence.GetSupplementalGeometryOccurrenceBySupplementalId(coreId.EntityId);
    }

    private ICadEntity GdtOccurrenceById(CoreEntityId coreId)
    {

      var owningOccurrence = RootOccurrence.FindByPath(coreId.OccurrenceBreadcrumb);
      if (owningOccurrence == null)
        return null;
      else
      {
        ICadOccurrence o = owningOccurrence.GetGdtOccurrenceByGdtId(coreId.EntityId);
        return o;
      }   
    }

    private ICadEntity BodyOccurrenceById(CoreEntityId coreId)
    {
      var owningOccurrence = RootOccurrence.FindByPath(coreId.OccurrenceBreadcrumb);
      if (owningOccurrence == null)
        return null;
      return owningOccurrence.GetBodyOccurrenceByBodyId(coreId.EntityId);
    }

    public ICadFace FindFaceByCoreEntityId(CoreEntityId coreId)
    {
      if (coreId.EntityType != EntityType.Face)
        throw new Exception();
      if (coreId.OccurrenceBreadcrumb.Count == 0)
      {
        // For a part face, ParentId holds the part id and EntityId the face's persistent id.
        var part = this.PartById(coreId.ParentId);
        return part == null ? null : part.FindFaceByPid(coreId.EntityId);
      }
      else
      {
        ICadOccurrence owningOccurrence = RootOccurrence.FindByPath(coreId.OccurrenceBreadcrumb);
        // Null when the path does not resolve or the occurrence has no instance or referenced
        // part.
        var part = owningOccurrence?.Instance?.ReferencedPart;
        return part == null ? null : part.FindFaceByPid(coreId.EntityId);
      } 
    }

    public IEdgeCurve FindEdgeCurveByCoreEntityId(CoreEntityId coreId)
    {
      if (coreId.EntityType != EntityType.Edge)
      {
        throw new Exception("Attempting FindEdgeByCoreEntityId with incorrect type: " + coreId.EntityType);
      }

      if (coreId.OccurrenceBreadcrumb.Count == 0) //  Part edge
      {
        var part = this.PartById(coreId.ParentId);

        return part == null ? null : part.FindEdgeByPid(coreId.EntityId);
      }

      // Edges given with an occurrence breadcrumb always return null.
      return null;
    }

    public IEnumerable<ICadComponentOccurrence> FindFacePartOccurrencesByCoreEntityId(CoreEntityId coreId)
    {
      if (coreId.EntityType != EntityType.Face)
      {
        throw new Exception("Attempting FindFacePartOccurrencesByCoreEntityId with incorrect type: " + coreId.EntityType);
      }

      List<ICadComponentOccurrence> list = new List<ICadComponentOccurrence>();
      if (coreId.OccurrenceBreadcrumb.Count == 0) //  Part face
      {
        var part = this.PartById(coreId.ParentId);

        // A part face yields every occurrence of the part; an unknown part gives an empty list.
        return part == null ? list : part.Occurrences;
      }

      // With a breadcrumb, at most one occurrence, the one at that path, is returned.
      ICadComponentOccurrence finalOccurrence = RootOccurrence.FindByPath(coreId.OccurrenceBreadcrumb);
      if (finalOccurrence != null)
      {
        list.Add(finalOccurrence);
      }
      return list;
    }
  }
}
