/*
 * Keeps the document's occurrence tree in step with its assemblies, instances and parts, and
 * answers lookups by entity id, breadcrumb path and fingerprint. RebuildOccurrenceTree uses mark
 * and sweep: MarkAllOccurrencesAsStale flags every occurrence, BuildTree walks down from the root
 * assembly and reuses each occurrence that FindOccurrence matches (clearing its flag) or creates a
 * new one, and RemoveStaleOccurrences drops whatever is still flagged. RefreshOccurrenceTree only
 * adds missing direct children of the root. ShallowCopy clones the entities into a new document
 * and rewires their references through a lookup table. Most mutators clear the fast name index
 * first and rebuild it or raise an event at the end.
 */
using Selmevex.Core.Component.Cad.Interfaces.Documents;
using Selmevex.Core.Component.Cad.Interfaces.Fingerprints;
using Selmevex.Core.Framework.Interfaces.Documents;
using Selmevex.Core.Framework.Interfaces.Utility;
using System.Collections.Generic;

namespace Selmevex.Core.Component.Cad.Implementation.Documents
{
  public partial class CadDocument : ICadDocument
  {
    #region ICadDocument

    /// <summary>
    /// Tries an exact path match first. If that fails and the other occurrence has a parent, it
    /// finds this document's occurrence at the parent's path and picks the child whose instance id
    /// equals the second-to-last id in the other's path. For example, with path [10, 20, 30] (Depth
    /// 3), index 1 gives 20, so a child under the same instance still matches after the instance's
    /// referenced component changes.
    /// </summary>
    public ICadComponentOccurrence FindMatchingOccurrence(ICadComponentOccurrence otherOccurrence)
    {
      ICadComponentOccurrence candidateMatch = RootOccurrence.FindByPath(otherOccurrence.BreadCrumbPath.Path);
      if (candidateMatch == null && otherOccurrence.Parent != null)
      {
        // this is the harder case
        int ancestorIndex = otherOccurrence.BreadCrumbPath.Depth - 2;
        if (ancestorIndex >= 0)
        {
          int ancestorId = otherOccurrence.BreadCrumbPath[ancestorIndex];
          // The explicit cast throws InvalidCastException if the occurrence at the parent path is
          // not an assembly occurrence.
          ICadAssemblyOccurrence ancestorOccurrence = (ICadAssemblyOccurrence)RootOccurrence.FindByPath(otherOccurrence.Parent.BreadCrumbPath.Path);
          if (ancestorOccurrence != null)
          {
            foreach (ICadComponentOccurrence child in ancestorOccurrence.Nodes)
            {
              if (child.Instance.Id == ancestorId)
              {
                candidateMatch = child;
                break;
              }
            }
          }
        }
      }
      // Null when neither the exact path nor the sibling search found anything, and also when the
      // other occurrence has no parent.
      return candidateMatch;
    }

    /// <summary>
    /// Returns all component occurrence (they could be ICadPartOccurrences or ICadAssemblyOccurrences)
    /// that refer to an entity (they could be ICadParts or ICadAssemblies).
    /// Highest performance method.
    /// </summary>
    public IEnumerable<ICadComponentOccurrence> GetOccurrencesForEntity(int entityId)
    {
      // Delegates to the private overload, which already wraps the list read-only; the public
      // signature narrows it to IEnumerable.
      return GetOccurrencesforEntityPrivate(entityId);
    }

    /// <summary>
    /// If you own this document, and you have a child that you know is child of the owner of
    /// this document, this method returns all ICadChildOccurrences that refer to that entity.
    /// </summary>
    public IEnumerable<ICadChildOccurrence> GetChildOccurrencesForEntity(int entityId)
    {
      // A missing map entry yields an empty read-only list, so callers never receive null and
      // cannot modify the map's list.
      return ( childEntityIdToChildOccurrenceMap.GetList(entityId)
                  ?? new List<ICadChildOccurrence>(0) )
             .AsReadOnly();
    }

    /// <summary>
    /// Returns all component occurrence (they could be ICadPartOccurrences or ICadAssemblyOccurrences)
    /// that refer to an entity (they could be ICadParts or ICadAssemblies).
    /// Highest performance method.
    /// </summary>
    private IList<ICadComponentOccurrence> GetOccurrencesforEntityPrivate(int entityId)
    {
      // The read-only wrapper stops callers from changing the map's own list, and a fresh empty
      // list stands in for an entity with no occurrences.
      return ( entityToOccurrencesMap.GetList(entityId)
                  ?? new List<ICadComponentOccurrence>(0) )
             .AsReadOnly();
    }

    /// <summary>
    /// Zero for an entity id that has no entry in the map.
    /// </summary>
    public int GetOccurrenceCountForEntity(int entityId)
    {
      return GetOccurrencesforEntityPrivate(entityId).Count;
    }

    /// <summary>
    /// Returns the first entry in map order, or null when the entity has no occurrences.
    /// </summary>
    public ICadComponentOccurrence GetFirstOccurrenceOfEntity(int entityId)
    {
      IList<ICadComponentOccurrence> occurrences = GetOccurrencesforEntityPrivate(entityId);
      if (occurrences.Count > 0)
      {
        return occurrences[0];
      }
      return null;
    }

    public int HighestAllocatedId
    {
      get
      {
        // Reports the id generator's current high-water mark, the same value ShallowCopy passes to
        // the clone.
        return cadDocIdGenerator.HighestKnownIdSnapshot;
      }
    }

    /// <summary>
    /// Drops the roots and empties every index, so lookups return nothing until entities are added
    /// and the tree is rebuilt.
    /// </summary>
    public void Clear()
    {
      rootDagAssembly = null;
      rootOccurrence = null;
      allAssemblies.Clear();
      allInstances.Clear();
      // Parts are disposed before the list is cleared, while the loop can still reach them.
      foreach (ICadPart part in allParts)
      {
        part.Dispose();
      }
      allParts.Clear();
      allComponentOccurrences.Clear();
      entityToOccurrencesMap.Clear();
      // The cached occurrence list is reset rather than cleared; ShallowCopy resets it the same
      // way.
      allOccurrencesExceptRoot = null;
      gdtIdToGdtIndex.Clear();
      supIdToSupIndex.Clear();
      bodIdToBodIndex.Clear();
      childEntityIdToChildOccurrenceMap.Clear();

      ResourceManager.Clear();
      documents.Clear();

      // Raised last, after every collection is empty, so listeners observe an empty document.
      SendBrokeredEvent(Selmevex.Core.Framework.Interfaces.Applications.BrokeredEventType.CadDocumentCleared, null);
    }

    /// <summary>
    /// Copies entities in three passes (assemblies, instances, parts), records each
    /// original-to-clone pair, then rewires assembly-to-instance and instance-to-component links
    /// through that table. The clone gets no occurrence tree unless the flag is set.
    /// </summary>
    public ICadDocument ShallowCopy(bool copyUserDefinedViewsAndAnimationsAndProcessPlanAndOverrideColors)
    {
      allOccurrencesExceptRoot = null;

      // Clone all of the entities, with the exception of the root occurrence,
      // and save them in a lookup table so we can hook them together afterwards.

      Dictionary<ICadEntity, ICadEntity> clonesLookupTable = new Dictionary<ICadEntity,ICadEntity>();

      CadDocument clone = new CadDocument();
      // Incrementing the counter gives each clone its own document id.
      clone.docId = ++documentIdCounter;
      clone.Workspace = Workspace;
      // The clone continues id allocation from this document's high-water mark.
      clone.SetHighestAllocatedId(cadDocIdGenerator.HighestKnownIdSnapshot);
      clone.originalCadDocument = OriginalCadDocument;

      //copy queries
      foreach (QueryInfo query in queries)
        clone.AddQueryInfo(query);

      // Assembly clone must happen first, because other entities refer to it.
      foreach (ICadAssembly assembly in Assemblies)
      {
        ICadAssembly assemblyClone = assembly.ShallowCopy(clone);
        // The table is keyed by the source entity; Dictionary.Add throws ArgumentException if the
        // same entity appears twice.
        clonesLookupTable.Add((ICadEntity)assembly, (ICadEntity)assemblyClone);
        clone.AddAssembly(assemblyClone);
      }

       foreach (ICadInstance instance in Instances)
      {
        ICadInstance instanceClone = instance.ShallowCopy(clone);
        clonesLookupTable.Add((ICadEntity)instance, (ICadEntity)instanceClone);
        clone.AddInstance(instanceClone);
      }

      foreach (ICadPart part in Parts)
      {
        ICadPart partClone = part.ShallowCopy(clone);
        clonesLookupTable.Add((ICadEntity)part, (ICadEntity)partClone);
        clone.AddPart(partClone);
      }

      // Hook components together.
      foreach (ICadAssembly cadAssemblyClone in clone.Assemblies)
      {
        // The cloned assembly's instance list is copied before ClearInstances empties it.
        List<ICadInstance> childInstances = new List<ICadInstance>();
        childInstances.AddRange(cadAssemblyClone.Instances);
        cadAssemblyClone.ClearInstances();
        foreach (ICadInstance childInstanceClone in childInstances)
        {
          // Each listed instance is used as a key into the table, so the list must still hold
          // source-document instances. Any instance that was not cloned above throws
          // KeyNotFoundException.
          cadAssemblyClone.AddInstance((ICadInstance)clonesLookupTable[(ICadEntity)childInstanceClone]);
        }
      }

      foreach (ICadInstance instanceClone in clone.Instances)
      {
        ICadDagComponent originalReferencedEntity = instanceClone.ReferencedEntity;
        // Points each cloned instance at the cloned part or assembly. The referenced entity must
        // also have been cloned in the passes above.
        ICadDagComponent newReferencedEntity = (ICadDagComponent)clonesLookupTable[(ICadEntity)originalReferencedEntity];
        instanceClone.ReferencedEntity = newReferencedEntity;
      }

      // shallow copy this list.  We're not deep copying it.
      clone.processPlanning = processPlanning;
      clone.temporaryData = temporaryData;
      clone.inspectionPlanning = inspectionPlanning;

      // The root assembly is mapped to its clone. The root occurrence stays null, so the clone has
      // no occurrence tree until RebuildOccurrenceTree runs, which here happens only when the flag
      // is true.
      clone.rootDagAssembly = (CadDocAssembly)clonesLookupTable[(ICadEntity)rootDagAssembly];
      clone.rootOccurrence = null;

      if (copyUserDefinedViewsAndAnimationsAndProcessPlanAndOverrideColors)
      {
        // Iterates over a snapshot list of the source product's user-defined views.
        List<INamedView> viewsToCopy = new List<INamedView>(GetProduct().UserDefinedViews);
        foreach (INamedView view in viewsToCopy)
          clone.AddUserDefinedView(view);
        GetProduct().CopyAnimationSequencesForCollapse(clone);

        clone.RebuildOccurrenceTree(); // In order to successfully duplicate color overrides and process planning, we need to rebuild the tree in the clone product

        // Runs after the rebuild, because the process plan copy needs the clone's occurrences to
        // exist.
        clone.ProcessPlanning = ProcessPlanning.CopyAndFixupForCollapse(clone);

        // Duplicate color overrides
        clone.ApplyOccurrenceOverrideColorMap(GetOccurrenceOverrideColorMap());
      }

      return clone;
    }

    /// <summary>
    /// Checks id uniqueness before adding, then registers the assembly's GDT annotations and
    /// supplemental geometry in their id indexes. The added event fires only after everything is
    /// registered.
    /// </summary>
    public void AddAssembly(ICadAssembly assembly)
    {
      ClearFastNameIndex();

      int id = assembly.Id;
      CheckForUniqueId(id);

      allAssemblies.Add(assembly);
      foreach (ICadGdtAnnotation gdt in assembly.GdtAnnotations)
      {
        AddGdt(gdt);
      }
      foreach (ICadSupplementalGeometry geo in assembly.SupplementalGeometry)
      {
        AddSupplementalGeometry(geo);
      }

      FireDagEntityAdded(id);
    }

    /// <summary>
    /// Passes isNewTree as true only when there are no occurrences yet, so BuildTree skips the
    /// FindOccurrence search. Otherwise matching occurrences are reused, and anything not revisited
    /// stays stale and is removed afterwards.
    /// </summary>
    public void RebuildOccurrenceTree()
    {
      ClearFastNameIndex();

      if (rootDagAssembly == null)
      {
        // With no root assembly the method returns early, leaving the name index cleared and the
        // existing occurrences untouched.
        return;
      }
      bool newTreeCaused = rootOccurrence == null;

      MarkAllOccurrencesAsStale();

      CadDocBreadCrumbPath emptyParentPath = new CadDocBreadCrumbPath();

      // RootOccurence is referenced inside the recursive tree building algorithm, need to set it first
      // this will get rid of an inconsistent state of the product
      rootOccurrence = BuildTree(rootDagAssembly, emptyParentPath, null, null, allComponentOccurrences.Count == 0) as CadDocAssemblyOccurrence;

      RemoveStaleOccurrences();

      // RootOccurrenceCreated fires only when there was no root occurrence before this call and
      // the build produced one.
      if (newTreeCaused && rootOccurrence != null)
      {
        RootOccurrenceCreated?.Invoke(this, new EntityIdEventArgs(rootOccurrence.Id));
      }

      RebuildFastNameIndex();
    }

    /// <summary>
    /// Does not mark or remove stale occurrences and does not revisit existing subtrees. It only
    /// builds subtrees for direct root instances whose occurrence path is missing; a null root
    /// occurrence triggers a full rebuild instead.
    /// </summary>
    public void RefreshOccurrenceTree()
    {
      ClearFastNameIndex();

      if (rootDagAssembly == null)
      {
        return;
      }

      if (rootOccurrence == null)
      {
        RebuildOccurrenceTree();
        return;
      }

      // Only scan the direct sub-assembly of the root.  Everything else is already built.
      foreach (CadDocInstance instance in rootDagAssembly.Instances)
      {
        // add the root id to the path and then add just this child and descendant path
        CadDocBreadCrumbPath breadCrumbPath = new CadDocBreadCrumbPath();
        breadCrumbPath.AddId(rootDagAssembly.Id);

        // add subassy id to the path with this child id and descendant path
        CadDocBreadCrumbPath childBreadCrumbPath = new CadDocBreadCrumbPath();
        // Builds the path BuildTree would produce for this instance. For root 1, instance 5
        // referencing component 9, that is [1, 5, 9], which is then looked up under the root
        // occurrence.
        childBreadCrumbPath.AddId(rootDagAssembly.Id);
        childBreadCrumbPath.AddId(instance.Id);
        childBreadCrumbPath.AddId(instance.ReferencedEntity.Id);

        ICadComponentOccurrence childOccurrence;
        // if this component occurrence does not exist, build it for the first time
        childOccurrence = rootOccurrence.FindByPath(childBreadCrumbPath.Path);
        if (childOccurrence == null)
        {
          ICadComponentOccurrence result;
          // Starts from [root id] because BuildTree appends the instance id and then the
          // referenced component id, giving the same path as childBreadCrumbPath.
          result = BuildTree(instance, breadCrumbPath, rootOccurrence, rootDagAssembly, false);
          rootOccurrence.AddChild(result);
        }
      }

      RebuildFastNameIndex();
    }

    /// <summary>
    /// Flags every component occurrence and all of its child nodes. BuildTree and
    /// BuildChildOccurrenceTree clear the flag on each occurrence they reuse.
    /// </summary>
    private void MarkAllOccurrencesAsStale()
    {
      foreach (ICadComponentOccurrence o in allComponentOccurrences)
      {
        o.IsStale = true;
        foreach (ICadChildOccurrence c in o.ChildNodes)
        {
          c.IsStale = true;
        }
      }
    }

    /// <summary>
    /// Iterates over a snapshot copy of the occurrence list. Each occurrence's stale child
    /// occurrences are removed before the occurrence itself.
    /// </summary>
    private void RemoveStaleOccurrences()
    {
      foreach (ICadComponentOccurrence o in new List<ICadComponentOccurrence>(allComponentOccurrences))
      {
        foreach (ICadChildOccurrence c in o.RemoveStaleChildOccurrences())
        {
          RemoveOccurrence(c);
        }
        if (o.IsStale)
        {
          RemoveOccurrence(o);
        }
      }
    }

    /// <summary>
    /// Removes the instance only from the instance index. Assemblies that list it and any
    /// occurrences built from it stay until the tree is rebuilt.
    /// </summary>
    public void RemoveInstance(ICadInstance instance)
    {
      ClearFastNameIndex();

      allInstances.RemoveById(instance.Id);

      FireDagEntityRemoved(instance.Id);
    }

    public void AddInstance(ICadInstance instance)
    {
      ClearFastNameIndex();

      int id = instance.Id;
      CheckForUniqueId(id);

      allInstances.Add(instance);

      FireDagEntityAdded(id);
    }

    /// <summary>
    /// Checks for subscribers first, so raising the event with no handlers does nothing.
    /// </summary>
    private void FireDagEntityAdded(int entityId)
    {
      if (DagEntityAdded != null)
      {
        this.DagEntityAdded(this, new EntityIdEventArgs(entityId));
      }
    }

    private void FireDagEntityRemoved(int entityId)
    {
      if (DagEntityRemoved != null)
      {
        this.DagEntityRemoved(this, new EntityIdEventArgs(entityId));
      }
    }

    /// <summary>
    /// Recursive tree builder. An instance creates no occurrence of its own: its id is appended to
    /// the path and the walk continues into its referenced part or assembly, with the instance
    /// passed as dagParent. For example, assembly 1 → instance 5 → part 9 gives a part occurrence
    /// with path [1, 5, 9].
    /// </summary>
    private ICadComponentOccurrence
    BuildTree(
      ICadEntity currentEntity,
      CadDocBreadCrumbPath parentBreadCrumbPath,
      ICadAssemblyOccurrence parentAssyOcc,
      ICadDagBase dagParent,
      bool isNewTree)
    {
      // Build the breadcrumb path for the current entity

      CadDocBreadCrumbPath currentBreadCrumbPath = new CadDocBreadCrumbPath();
      currentBreadCrumbPath.AddPath(parentBreadCrumbPath);
      currentBreadCrumbPath.AddId(currentEntity.Id);

      CadDocInstance currentInstance;
      if ((currentInstance = currentEntity as CadDocInstance) != null)
      {
        return BuildTree(
                currentInstance.ReferencedEntity,
                currentBreadCrumbPath,
                parentAssyOcc,
                currentInstance,
                isNewTree);
      }

      CadDocPart currentPart;
      CadDocAssembly currentAssembly;
      if ((currentPart = currentEntity as CadDocPart) != null)
      {
        // A part occurrence is reused if FindOccurrence matches it on path, component and parent
        // instance; otherwise a new one is created and registered.
        ICadPartOccurrence currentOccurrence = isNewTree ? null : FindOccurrence(currentPart, currentBreadCrumbPath, dagParent) as ICadPartOccurrence;
        if (currentOccurrence == null)
        {
          // dagParent is the instance that led here, or null for the root call, so the root
          // occurrence has no instance.
          currentOccurrence = new CadDocPartOccurrence(this, currentPart, currentBreadCrumbPath, currentPart.PublishedName, parentAssyOcc, dagParent as CadDocInstance);
          AddOccurrence(currentOccurrence);
        }
        else
        {
          currentOccurrence.IsStale = false;
        }

        BuildChildOccurrenceTree(currentPart, currentOccurrence);

        return currentOccurrence;
      }
      else if ((currentAssembly = currentEntity as CadDocAssembly) != null)
      {
        // Assemblies follow the same reuse-or-create rule as parts before their child instances
        // are processed.
        ICadAssemblyOccurrence currentOccurrence = isNewTree ? null : FindOccurrence(currentAssembly, currentBreadCrumbPath, dagParent) as ICadAssemblyOccurrence;
        if (currentOccurrence == null)
        {
          currentOccurrence = new CadDocAssemblyOccurrence(this, currentAssembly, currentBreadCrumbPath, currentAssembly.PublishedName, parentAssyOcc, dagParent as CadDocInstance);
          AddOccurrence(currentOccurrence);
        }
        else
        {
          currentOccurrence.IsStale = false;
        }

        foreach (CadDocInstance instance in currentAssembly.Instances)
        {
          // Each child instance is built with this assembly as dagParent; the recursion resolves
          // the instance to its referenced component.
          ICadComponentOccurrence childOcc = BuildTree(instance, currentBreadCrumbPath, currentOccurrence, currentAssembly, isNewTree);
          if (childOcc != null)
          {
            currentOccurrence.AddChild(childOcc);
          }
        }

        BuildChildOccurrenceTree(currentAssembly, currentOccurrence);

        return currentOccurrence;
      }
      else // something went terribly wrong...
      {
        // Any entity that is not an instance, part or assembly stops the build with an exception.
        throw new System.Exception("BuildTree: unknown thing");
      }
    }

    /// <summary>
    /// For GDT annotations, supplemental geometry, bodies (parts only) and views, reuses the
    /// matching child occurrence and clears its stale flag, or creates, attaches and registers a
    /// new one. Anything not matched here keeps the flag set by MarkAllOccurrencesAsStale and is
    /// later removed.
    /// </summary>
    private void BuildChildOccurrenceTree(ICadDagComponent parentDagComponent, ICadComponentOccurrence parentOccurrence)
    {
      // add / reset gdtOccurrences
      foreach (ICadGdtAnnotation gdt in parentDagComponent.GdtAnnotations)
      {
        ICadGdtOccurrence currentGdtOccurrence = parentOccurrence.GetGdtOccurrenceByGdtId(gdt.Id);
        if (currentGdtOccurrence == null)
        {
          currentGdtOccurrence = new CadDocGdtOccurrence(this, gdt, parentOccurrence);
          parentOccurrence.AddGdtOccurrence(currentGdtOccurrence);
          AddOccurrence(currentGdtOccurrence);
        }
        else
        {
          currentGdtOccurrence.IsStale = false;
        }
      }
      // add / reset supplemental geometry occurrences
      foreach (ICadSupplementalGeometry sgt in parentDagComponent.SupplementalGeometry)
      {
        ICadSupplementalGeometryOccurrence currentSupOccurence = parentOccurrence.GetSupplementalGeometryOccurrenceBySupplementalId(sgt.Id);
        if (currentSupOccurence == null)
        {
          currentSupOccurence = new CadDocSupplementalGeometryOccurrence(this, sgt, parentOccurrence);
          parentOccurrence.AddSupplementalGeometryOccurrence(currentSupOccurence);
          AddOccurrence(currentSupOccurence);
        }
        else
        {
          currentSupOccurence.IsStale = false;
        }
      }

      if (parentDagComponent is ICadPart)
      {
        foreach (ICadBody body in ((ICadPart)((System.Object)parentDagComponent)).Bodies)
        {
          ICadBodyOccurrence currentBodOccurence = parentOccurrence.GetBodyOccurrenceByBodyId(body.Id);
          if (currentBodOccurence == null)
          {
            currentBodOccurence = new CadDocBodyOccurrence(this, body, parentOccurrence);
            parentOccurrence.AddBodyOccurrence(currentBodOccurence);
            AddOccurrence(currentBodOccurence);
          }
          else
          {
            currentBodOccurence.IsStale = false;
          }
        }
      }

      #region Processing for child ICadViewOccurrence under parentOccurrence at the breadcrumb

      foreach (var view in parentDagComponent.Views)
      {
        // Views are matched by comparing the View property, not by id as the other kinds are.
        ICadViewOccurrence currentViewOccurrence = System.Linq.Enumerable.FirstOrDefault(parentOccurrence.ViewNodes, (ICadViewOccurrence v) => v.View == view);
        if (currentViewOccurrence == null)
        {
          currentViewOccurrence = CreateViewOccurrence(view, parentOccurrence);
          parentOccurrence.AddViewOccurrence(currentViewOccurrence);
          AddOccurrence(currentViewOccurrence);
        }
        else
        {
          currentViewOccurrence.IsStale = false;
        }
      }

      #endregion Processing for child ICadViewOccurrence under parentOccurrence at the breadcrumb
    }

    /// <summary>
    /// Scans the occurrences recorded for this component and returns the first one whose Matches
    /// accepts the path and parent instance. It returns null when there are no candidates or none
    /// match.
    /// </summary>
    private ICadComponentOccurrence
    FindOccurrence(
      ICadDagComponent occurrenceComponent,
      CadDocBreadCrumbPath breadCrumbPath,
      ICadDagBase parentDagEntity
    )
    {
      // parentInstance is null when the parent is not an instance, such as for the root call.
      ICadInstance parentInstance = parentDagEntity as ICadInstance;
      List<ICadComponentOccurrence> candidates = entityToOccurrencesMap.GetList(occurrenceComponent.Id);
      if (candidates != null)
      {
        foreach (ICadComponentOccurrence candidate in candidates)
        {
          if (candidate.Matches(breadCrumbPath, occurrenceComponent, parentInstance))
          {
            return candidate;
          }
        }
      }

      return null;
    }

    public ICadDagComponent ComponentById(int componentId)
    {
      // Parts are checked before assemblies; the first non-null result wins.
      return (ICadDagComponent)PartById(componentId)
             ?? (ICadDagComponent)AssemblyById(componentId);
    }

    public ICadEntity EntityById(int id)
    {
      // The workspace id is tested before any index. After that the lookups run in a fixed order
      // and the first hit is returned, or null if none match.
      if (id == Workspace.Id)
      {
        return Workspace;
      }
      return (ICadEntity)ComponentById(id)
          ?? (ICadEntity)InstanceById(id)
          ?? (ICadEntity)BodyById(id)
          ?? (ICadEntity)OccurrenceById(id)
          ?? (ICadEntity)ChildOccurrenceById(id)
          ?? (ICadEntity)GdtById(id)
          ?? (ICadEntity)SupplementalGeometryById(id)
          ?? (ICadEntity)GetDocument(id)
          ?? (ICadEntity)GetDocumentPage(id);
    }

    private ICadGdtAnnotation GdtById(int id)
    {
      ICadGdtAnnotation gdt;
      // TryGetValue leaves the out value at null when the id is absent.
      gdtIdToGdtIndex.TryGetValue(id, out gdt);
      return gdt;
    }

    private ICadSupplementalGeometry SupplementalGeometryById(int id)
    {
      ICadSupplementalGeometry sup;
      supIdToSupIndex.TryGetValue(id, out sup);
      return sup;
    }

    private ICadBody BodyById(int id)
    {
      ICadBody bod;
      bodIdToBodIndex.TryGetValue(id, out bod);
      return bod;
    }

    private ICadDagComponent FindComponentByFingerprint(ICoreFingerprint fingerprint)
    {
      // Dispatches on the fingerprint's runtime type; any other fingerprint kind gives null.
      if (fingerprint is PartFingerprint)
      {
        return FindPartByFingerprint(fingerprint);
      }
      if (fingerprint is AssemblyFingerprint)
      {
        return FindAssemblyByFingerprint(fingerprint);
      }
      return null;
    }

    public ICadPart FindPartByFingerprint(ICoreFingerprint fingerprint)
    {
      EFingerprintMatchCodes outCode;
      return FindPartByFingerprint(fingerprint, out outCode);
    }

    /// <summary>
    /// Tries, in order, the direct entity id, the source CAD id trails, an attribute fingerprint
    /// search, and a name or name-plus-index resolution. The first three set outCode to Success;
    /// the last sets it from ResolveNamesAndSignatures.
    /// </summary>
    private ICadPart FindPartByFingerprint(ICoreFingerprint fingerprint, out EFingerprintMatchCodes outCode)
    {
      // The cast expects a PartFingerprint and throws InvalidCastException for any other type.
      PartFingerprint partCriterion = (PartFingerprint)fingerprint;
      ICadPart foundPart;

      // Step one: try the simple entity ID if it's set.
      if (partCriterion.EntityId.HasValue)
      {
        foundPart = PartById(partCriterion.EntityId.Value);
        if (foundPart != null)
        {
          outCode = EFingerprintMatchCodes.Success;
          return foundPart;
        }
      }

      // Step two: try getting to it via the source CAD trail(s), if there are any.
      foundPart = FindComponentBySourceCadIdTrails(partCriterion.SourceCadIdTrails, partCriterion.ActionId) as ICadPart;
      if (foundPart != null)
      {
        outCode = EFingerprintMatchCodes.Success;
        return foundPart;
      }

      // Step three: try a fingerprint search - all attributes must match, and numbers to within epsilon.
      IList<ICadPart> filteredParts = allParts.FindByFingerprint(fingerprint);
      // Accepted only when exactly one part matches; zero or several matches fall through to the
      // name step.
      if (filteredParts.Count == 1)
      {
        outCode = EFingerprintMatchCodes.Success;
        return filteredParts[0];
      }

      // Step four: filter by name, or name plus index.
      Dictionary<int, ICadEntity> matchingEntitiesAndIndices;
      List<ICadEntity> entitiesMatchingIndexOnly;
      GetEntityListsMatchingNamesAndSignatures(allParts, partCriterion, out matchingEntitiesAndIndices, out entitiesMatchingIndexOnly);

      foundPart = (ICadPart)ResolveNamesAndSignatures(matchingEntitiesAndIndices, partCriterion.Name, partCriterion.NameIndex, entitiesMatchingIndexOnly, out outCode);

      // When name resolution fails and the name is classified as AfX, the whole search is retried
      // with a copy whose name has the suffix removed. outCode then comes from that retry.
      if ((foundPart == null) && (GetOldProEngineerAdvancedNameCandidateType(partCriterion) == ProEngineerAdvancedNameCandidateType.AfX))
      {
        foundPart = FindPartByFingerprint(partCriterion.ShallowCopyWithNewName(OldProEngineerAdvancedNameSuffixRegex.Replace(partCriterion.Name, "")), out outCode);
      }
      return foundPart;
    }

    private ICadDagComponent
    FindComponentBySourceCadIdTrails(IEnumerable<SourceCadIdTrail> trails, int searchActionId)
    {
      // Null trails or a missing root assembly give null. Otherwise each trail is searched from
      // the root assembly, starting at trail index 0, and the first hit wins.
      if ((trails != null) && (RootAssembly != null))
      {
        foreach (SourceCadIdTrail trail in trails)
        {
          var foundDagComponent = RootAssembly.FindComponentBySourceCadIdTrail(trail, 0, searchActionId);
          if (foundDagComponent != null)
          {
            return foundDagComponent;
          }
        }
      }
      return null;
    }

    public ICadFace FaceByFingerprint(FaceFingerprint dualFingerprint, out EFingerprintMatchCodes outCode)
    {
      // Returns the first face found, or null for a null or empty result. outCode is whatever
      // FacesByFingerprint set.
      var resultList = FacesByFingerprint(dualFingerprint, out outCode);

      if (resultList != null && resultList.Count > 0)
      {
        return resultList[0];
      }

      return null;
    }

    #endregion ICadDocument
  }
}
