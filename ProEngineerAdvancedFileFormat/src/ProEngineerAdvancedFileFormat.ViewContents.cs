/*
 * Fills the named views of an imported CAD document from XML describing view states. It writes
 * per-occurrence placements that undo explode offsets and decides which supplemental geometry,
 * quilts and GD&T annotations each view shows. It also adds cross-section clipping planes and
 * hides subassemblies by removing the assembly and re-adding the remaining parts. XML input
 * arrives as XPathNodeIterators, and child values are read relative to each iterator's current
 * node. The methods share static lookup tables, so their results depend on what earlier import
 * steps stored there. A separate path reads a STEP file through the STEP format and strips the
 * supplemental geometry it creates.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;
using System.Xml.XPath;
using Selmevex.Core.Component.Cad.Implementation.FormatUtility;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Factory;
using Selmevex.Core.Framework.Fingerprints;
using Selmevex.Core.Framework.Formats;
using Selmevex.Core.Framework.Utility;
using Selmevex.Core.Framework.Utility.Math;

namespace Selmevex.Core.Component.Cad.Implementation.Formats
{
    public partial class ProEngineerAdvancedFileFormat : CadFileFormat
    {
        /// <summary>
        /// Walks from the occurrence up through every Parent to the root, folding each level into
        /// one accumulated matrix. At each level it multiplies first by any override stored in
        /// entityPlacementMap for that occurrence, then by its InstanceTransform. For a leaf under
        /// one parent, the product is start·override(leaf)·T(leaf)·override(parent)·T(parent), with
        /// each override only present if mapped.
        /// </summary>
        private static Matrix4x4 GetFullyResolvedTransformForView(ICadComponentOccurrence occurrence, Dictionary<ICadEntity, Matrix4x4> entityPlacementMap)
        {
            Matrix4x4 explodeCompensationAlongBreadCrumbPath = new Matrix4x4();
            for (ICadComponentOccurrence current = occurrence; current != null; current = current.Parent)
            {
                if (entityPlacementMap.ContainsKey(current))
                {
                    Matrix4x4 entityPlacementOverride = entityPlacementMap[current];
                    // Multiply returns the product, and Set writes it back, so the accumulator is
                    // updated in place at every step.
                    explodeCompensationAlongBreadCrumbPath.Set(explodeCompensationAlongBreadCrumbPath.Multiply(entityPlacementOverride));
                }
                explodeCompensationAlongBreadCrumbPath.Set(explodeCompensationAlongBreadCrumbPath.Multiply(current.InstanceTransform));
            }

            return explodeCompensationAlongBreadCrumbPath;
        }

        private static void ApplyExplodeTransformToOccurrenceInView(Dictionary<ICadEntity, Matrix4x4> entityPlacementMap, INamedView view, ICadComponentOccurrence occurrence, Matrix4x4 explodeTransform)
        {
            // The placement is the inverse of (resolved transform · explodeTransform⁻¹). The
            // resolved transform already includes any entry stored for this occurrence or its
            // ancestors before this call.
            Matrix4x4 dst = GetFullyResolvedTransformForView(occurrence, entityPlacementMap).Multiply(explodeTransform.Inverse()).Inverse();

            // views being views means it is doing the inverse
            TemporaryOccurrencesFingerprint fingerprint = new TemporaryOccurrencesFingerprint(occurrence.BreadCrumbPath);
            // A second placement for the same breadcrumb path only produces a console message, and
            // AddPlacement is still called with the new value.
            if (view.GetPlacement(fingerprint) != null)
            {
                Console.WriteLine("already present");
            }

            view.AddPlacement(fingerprint, new PlacementInfo(dst, new Matrix4x4(), new Matrix4x4(), new Matrix4x4()));

            // Replacing rather than adding avoids a duplicate-key exception from Dictionary.Add.
            // Because GetFullyResolvedTransformForView reads this map for every ancestor, the
            // stored value also changes transforms resolved later for this occurrence's
            // descendants.
            if (entityPlacementMap.ContainsKey(occurrence))
            {
                Console.WriteLine("already present");
                entityPlacementMap.Remove(occurrence);
            }

            entityPlacementMap.Add(occurrence, dst);
        }

        /// <summary>
        /// Only the first item of itemIterator is consumed. Each of its CompPath children
        /// contributes one CompTransform, appended to the caller's list without checking for
        /// duplicate paths.
        /// </summary>
        private static void BuildCompTransforms(XPathNodeIterator itemIterator, List<CompTransform> listCompTransforms)
        {
            if (itemIterator.MoveNext())
            {
                XPathNodeIterator compIterator = itemIterator.Current.Select("CompPath");
                while (compIterator.MoveNext())
                {
                    string compPath = ReadString(compIterator, "compPath");
                    // The transformation text is parsed by GetMatrixFromProETransform before being
                    // paired with its component path.
                    Matrix4x4 transformation = GetMatrixFromProETransform(ReadString(compIterator, "transformation"));
                    listCompTransforms.Add(new CompTransform(compPath, transformation));
                }
            }
        }

        /// <summary>
        /// Returns the first view whose name equals viewName exactly, searching owners in the order
        /// FindAllComponentsByOwnerNameAndTypeAndId returns them and each owner's views in order.
        /// Returns null when nothing matches.
        /// </summary>
        private static INamedView GetNamedView(string ownerName, string ownerType, int ownerId, string viewName)
        {
            IList<ICadDagComponent> foundOwners = FindAllComponentsByOwnerNameAndTypeAndId(ownerName, ownerType, ownerId);
            foreach (ICadDagComponent nextOwner in foundOwners)
            {
                foreach (INamedView nextView in nextOwner.Views)
                {
                    if (nextView.Name == viewName)
                    {
                        return nextView;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Searches the occurrences of the static featurePathCadDoc, not a document passed in. The
        /// result holds at most one occurrence, the first that matches. It is empty when
        /// featurePathCadDoc is null or nothing matches, so callers can iterate it without a null
        /// check.
        /// </summary>
        private static IEnumerable<ICadComponentOccurrence> FindOccurrenceByPath(string path)
        {
            if (featurePathCadDoc != null)
            {
                IList<ICadComponentOccurrence> allOccurrences = featurePathCadDoc.GetProduct().Occurrences.ToList();
                foreach (ICadComponentOccurrence nextOccurrence in allOccurrences)
                {
                    if (OccurrenceMatchesPath(nextOccurrence, path))
                    {
                        return new List<ICadComponentOccurrence> {nextOccurrence};
                    }
                }
            }

            return new List<ICadComponentOccurrence>();
        }

        /// <summary>
        /// Counts the Parent links above the occurrence. A root occurrence gives 0, and an
        /// occurrence whose chain is occ → A → root gives 2.
        /// </summary>
        private static int GetOccurrenceDepth(ICadComponentOccurrence occurrence)
        {
            int occurrenceLevelCounter = 0;
            ICadComponentOccurrence parent = occurrence;
            while (parent.Parent != null)
            {
                parent = parent.Parent;
                ++occurrenceLevelCounter;
            }

            return occurrenceLevelCounter;
        }

        /// <summary>
        /// Occurrences without an Instance never match.
        /// </summary>
        private static bool OccurrenceMatchesPath(ICadComponentOccurrence occurrence, string path)
        {
            if (occurrence.Instance == null)
            {
                return false;
            }

            // The path must have exactly one fewer id than the occurrence's depth. For example,
            // "12 34" gives [12, 34] and only matches an occurrence with three ancestors.
            List<int> featureIds = GetFeatureIdsFromPath(path);
            if (featureIds.Count + 1 != GetOccurrenceDepth(occurrence))
            {
                return false;
            }

            // Ids are compared from the last one backwards while walking up the parents. For "12
            // 34", the occurrence's instance must map to 34 and its parent's to 12. The levels
            // above those are not compared.
            int idx = featureIds.Count - 1;
            ICadComponentOccurrence nextOccurrence = occurrence;
            while (idx >= 0)
            {
                // An instance with no entry in Instance2FeatureIdMap counts as a mismatch rather
                // than an error.
                if (!Instance2FeatureIdMap.ContainsKey(nextOccurrence.Instance))
                {
                    return false;
                }

                if (Instance2FeatureIdMap[nextOccurrence.Instance] != featureIds[idx])
                {
                    return false;
                }

                --idx;
                nextOccurrence = nextOccurrence.Parent;
            }

            return true;
        }

        private static List<int> GetFeatureIdsFromPath(string path)
        {
            List<int> result = new List<int>();
            // Splits on single spaces and drops empty pieces, so "12  34 " gives [12, 34] and an
            // empty path gives an empty list.
            string[] featureIds = path.Split(new[] {' '}, StringSplitOptions.RemoveEmptyEntries);
            foreach (string nextId in featureIds)
            {
                // The invariant culture keeps parsing independent of the machine's locale. A piece
                // that is not an integer makes Convert.ToInt32 throw FormatException.
                int idAsInt = Convert.ToInt32(nextId, CultureInfo.InvariantCulture);
                result.Add(idAsInt);
            }

            return result;
        }

        /// <summary>
        /// For each VisibleEntity, finds the occurrence named by its compPath. Each listed quilt id
        /// is then looked up in the table keyed by the occurrence's referenced component id and
        /// quilt id. Ids with no entry in either level of the table are skipped silently.
        /// </summary>
        private static void AddVisibleQuiltsToView(XPathNodeIterator entitiesWithQuiltsIterator, INamedView view, ICadDocument cadDocument)
        {
            XPathNodeIterator visibleEntityIterator = entitiesWithQuiltsIterator.Current.Select("VisibleEntity");
            while (visibleEntityIterator.MoveNext())
            {
                IEnumerable<ICadComponentOccurrence> occurrences = FindOccurrenceByPath(ReadString(visibleEntityIterator, "compPath"));
                foreach (ICadComponentOccurrence occurrence in occurrences)
                {
                    // Occurrences without an Instance are skipped, because the quilt table is
                    // keyed through Instance.ReferencedEntity.
                    if (occurrence.Instance != null)
                    {
                        XPathNodeIterator quiltIterator = visibleEntityIterator.Current.Select("VisibleQuilt");
                        while (quiltIterator.MoveNext())
                        {
                            int quiltId = ReadInt(quiltIterator, "quiltId");
                            if (ComponentId2QuiltId2SuppGeomMap.ContainsKey(occurrence.Instance.ReferencedEntity.Id) &&
                                ComponentId2QuiltId2SuppGeomMap[occurrence.Instance.ReferencedEntity.Id].ContainsKey(quiltId))
                            {
                                ICadSupplementalGeometry quilt = ComponentId2QuiltId2SuppGeomMap[occurrence.Instance.ReferencedEntity.Id][quiltId];
                                AddEntityToView(view, quilt.TemporaryFingerprint);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Used when a view has no layer state: each matching owner gets its default supplemental
        /// geometry. Geometry tied to staggered linear dimensions already shown in the view is
        /// added first, without regard to the display preferences. After that, the owner's geometry
        /// and that of its non-hidden subcomponents is filtered.
        /// </summary>
        private static void MissingLayerStateSoAddDefaultComponentSupplementalGeometryToView(ICadDocument cadDocument, INamedView view, string ownerName,
            string ownerType, int ownerId, List<ICadComponentOccurrence> occurrencesToHide, ProEngineerAdvancedFileFormatImportPreferences proeImportPreferences)
        {
            IList<ICadDagComponent> foundOwners = FindAllComponentsByOwnerNameAndTypeAndId(ownerName, ownerType, ownerId);
            foreach (ICadDagComponent nextOwner in foundOwners)
            {
                ViewShowSuppGeomThatIsAssociatedToVisibleGdt(cadDocument, nextOwner, view);
                IEnumerable<ICadSupplementalGeometry> allSupplementalGeometry = AllSupplementalGeometryInComponentAndItsChildComponents(nextOwner, occurrencesToHide);
                foreach (ICadSupplementalGeometry supplemental in allSupplementalGeometry)
                {
                    // Geometry recorded in SupplementalGeometryIsHidden is never added by this
                    // path, whatever the preferences say.
                    if (!SupplementalGeometryIsHidden.ContainsKey(supplemental))
                    {
                        // Suppression is tracked per view. A view with no entry counts as
                        // suppressing nothing.
                        bool supplementalIsSuppressedInView = SupplementalGeometryIsSuppressedInView.ContainsKey(view)
                                                                    ? SupplementalGeometryIsSuppressedInView[view].ContainsKey(supplemental)
                                                                    : false;
                        if (!supplementalIsSuppressedInView)
                        {
                            AddSuppGeomToViewIfOptionIsChecked(view, proeImportPreferences, supplemental);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Each supplemental geometry type is shown only when its own preference flag is set.
        /// Surfaces follow DisplayDatumPlanes, and types not listed here, such as Unknown, are
        /// never added.
        /// </summary>
        private static void AddSuppGeomToViewIfOptionIsChecked(INamedView view, ProEngineerAdvancedFileFormatImportPreferences proeImportPreferences, ICadSupplementalGeometry supplemental)
        {
            if (proeImportPreferences.DisplayDatumPlanes && supplemental.SupplementalGeometryType == SupplementalGeometryType.Surface)
            {
                AddEntityToView(view, supplemental.TemporaryFingerprint);
            }

            if (proeImportPreferences.DisplayDatumAxes && supplemental.SupplementalGeometryType == SupplementalGeometryType.Axis)
            {
                AddEntityToView(view, supplemental.TemporaryFingerprint);
            }

            if (proeImportPreferences.DisplayDatumPoints && supplemental.SupplementalGeometryType == SupplementalGeometryType.Point)
            {
                AddEntityToView(view, supplemental.TemporaryFingerprint);
            }

            if (proeImportPreferences.DisplayDatumCsys && supplemental.SupplementalGeometryType == SupplementalGeometryType.Csys)
            {
                AddEntityToView(view, supplemental.TemporaryFingerprint);
            }

            if (proeImportPreferences.DisplayQuilts && supplemental.SupplementalGeometryType == SupplementalGeometryType.Quilt)
            {
                AddEntityToView(view, supplemental.TemporaryFingerprint);
            }

            // Curves also stay out when an explode line uses them, so explode lines are not shown
            // as plain curves.
            if (proeImportPreferences.DisplayCurves
                && supplemental.SupplementalGeometryType == SupplementalGeometryType.Curve
                && !ExplodeLinesContainsSuppGeom(supplemental))
            {
                AddEntityToView(view, supplemental.TemporaryFingerprint);
            }
        }

        /// <summary>
        /// Linear scan over ExplodeLines. Because the operands are interface types, == compares
        /// references, so only the same object counts as contained.
        /// </summary>
        private static bool ExplodeLinesContainsSuppGeom(ICadSupplementalGeometry supplemental)
        {
            foreach (ExplodeLineInfo nextExplodeLine in ExplodeLines)
            {
                if (nextExplodeLine.suppGeom == supplemental)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Collects the component's own supplemental geometry, then recurses into each child
        /// instance's referenced component. A child instance is skipped with its whole subtree if
        /// any one of its occurrences is in occurrencesToHide. Geometry of a component placed by
        /// several instances is added once per instance, so the result can hold duplicates.
        /// </summary>
        private static IEnumerable<ICadSupplementalGeometry> AllSupplementalGeometryInComponentAndItsChildComponents(ICadDagComponent component, List<ICadComponentOccurrence> occurrencesToHide)
        {
            List<ICadSupplementalGeometry> result = new List<ICadSupplementalGeometry>();
            result.AddRange(component.SupplementalGeometry);
            ICadAssembly assembly = component as ICadAssembly;
            if (assembly != null)
            {
                IList<ICadInstance> instances = assembly.Instances.ToList();
                foreach (ICadInstance nextInstance in instances)
                {
                    bool hideThisChild = false;
                    foreach (ICadComponentOccurrence nextOccurrence in nextInstance.InstanceOccurrences)
                    {
                        if (occurrencesToHide.Contains(nextOccurrence))
                        {
                            hideThisChild = true;
                        }
                    }

                    if (!hideThisChild)
                    {
                        result.AddRange(AllSupplementalGeometryInComponentAndItsChildComponents(nextInstance.ReferencedEntity, occurrencesToHide));
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Reads one combined state in two passes and then handles its visible entities. The first
        /// pass collects the occurrences of hidden subassemblies and returns them. The second adds
        /// visible layer items to the view. The returned list has the type that
        /// HideOccurrencesInView and the supplemental-geometry walk take as a hide list.
        /// </summary>
        private static List<ICadComponentOccurrence> AddVisibleLayerItemsToView(XPathNodeIterator combinedStatesIterator, string ownerName, string ownerType, int ownerId,
                                                                                INamedView view)
        {
            List<ICadComponentOccurrence> occurrencesHidden = new List<ICadComponentOccurrence>();
            XPathNodeIterator suppGeomVisibilityIterator = combinedStatesIterator.Current.Select("HiddenItems/HiddenItem");
            while (suppGeomVisibilityIterator.MoveNext())
            {
                string type = ReadString(suppGeomVisibilityIterator, "type");
                string compPath = ReadString(suppGeomVisibilityIterator, "compPath");
                int id = ReadInt(suppGeomVisibilityIterator, "id");
                // Only SUB_ASSEMBLY hidden items are used; hidden items of other types are read
                // but ignored.
                if (type == "SUB_ASSEMBLY")
                {
                    // An empty compPath is rebuilt from the id alone, so id 7 becomes "7 ". The
                    // trailing space is dropped when GetFeatureIdsFromPath splits the path.
                    if (compPath == "")
                    {
                        compPath = id + " ";
                    }

                    IEnumerable<ICadInstance> foundInstances = GetInstancesFromFeaturePath(compPath);
                    foreach (ICadInstance nextInstance in foundInstances)
                    {
                        occurrencesHidden.AddRange(nextInstance.InstanceOccurrences);
                    }
                }
            }

            XPathNodeIterator suppGeomIterator = combinedStatesIterator.Current.Select("VisibleItems/VisibleItem");
            while (suppGeomIterator.MoveNext())
            {
                string sgName = ReadString(suppGeomIterator, "name");
                string type = ReadString(suppGeomIterator, "type");
                int id = ReadInt(suppGeomIterator, "id");
                string featureType = ReadString(suppGeomIterator, "featureType");
                // CURVE items are skipped here. FEATURE items are resolved through the feature-id
                // table, and all other types are resolved by type and id.
                if (type != "CURVE")
                {
                    if (type == "FEATURE")
                    {
                        // OFFSET LINE features are excluded. For other features every mapped
                        // geometry except quilts is added, since quilts come through
                        // AddVisibleQuiltsToView.
                        if (featureType != "OFFSET LINE")
                        {
                            if (ValbezaFeatureId2SuppGeomMap.ContainsKey(id))
                            {
                                List<ICadSupplementalGeometry> suppGeoms = ValbezaFeatureId2SuppGeomMap[id];
                                foreach (ICadSupplementalGeometry suppGeom in suppGeoms)
                                {
                                    if (suppGeom.SupplementalGeometryType != SupplementalGeometryType.Quilt)
                                    {
                                        AddEntityToView(view, suppGeom.TemporaryFingerprint);
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        // Types that GetSuppGeomTypeFromTypeString maps to Unknown end up adding
                        // nothing.
                        ViewShowSuppGeomById(ownerName, ownerType, view, GetSuppGeomTypeFromTypeString(type), id, sgName);
                    }
                }
            }

            // MoveToChild moves the iterator's current navigator into VisibleEntities for
            // AddVisibleEntitiesToView. MoveToParent then returns it to the combined-state node,
            // so the caller's position is unchanged.
            if (combinedStatesIterator.Current.MoveToChild("VisibleEntities", ""))
            {
                AddVisibleEntitiesToView(combinedStatesIterator, view);
                combinedStatesIterator.Current.MoveToParent();
            }

            return occurrencesHidden;
        }

        /// <summary>
        /// Hiding works by removing the whole last root instance's assembly from the view and then
        /// re-adding every part occurrence that is neither in the hide list nor below an occurrence
        /// in it. If that last instance is
        /// not an assembly, nothing changes.
        /// </summary>
        private static void HideOccurrencesInView(ICadDocument cadDocument, List<ICadComponentOccurrence> occurrenceToHide, INamedView view)
        {
            // The assembly to hide comes from the last instance of the root assembly.
            ICadAssembly assemblyToHide = cadDocument.GetProduct().RootAssembly.Instances.Last().ReferencedAssembly;
            if (assemblyToHide == null)
            {
                return;
            }

            // The fingerprint path is root assembly id, then last instance id, then that
            // instance's assembly id. It must match how the occurrence was added to the view, or
            // RemoveEntityToShow removes nothing.
            CadDocBreadCrumbPath path = new CadDocBreadCrumbPath();
            path.AddId(cadDocument.GetProduct().RootAssembly.Id);
            path.AddId(cadDocument.GetProduct().RootAssembly.Instances.Last().Id);
            path.AddId(assemblyToHide.Id);
            view.RemoveEntityToShow(new TemporaryOccurrencesFingerprint(path));

            IList<ICadComponentOccurrence> occurrences = cadDocument.GetProduct().Occurrences.ToList();
            foreach (ICadComponentOccurrence occurrence in occurrences)
            {
                // Only part occurrences are re-added: a null Instance or a non-part reference
                // skips the occurrence through the null-conditional. Parts under a hidden
                // occurrence are also skipped, which hides whole subassemblies.
                if (occurrence.Instance?.ReferencedPart == null
                    || OccurrenceOrAncestorIsInList(occurrence, occurrenceToHide))
                {
                    continue;
                }

                AddEntityToView(view, new TemporaryOccurrencesFingerprint(occurrence.BreadCrumbPath));
            }
        }

        /// <summary>
        /// Checks the occurrence itself and then each ancestor up to the root. List.Contains is
        /// linear, so the cost grows with depth times list length.
        /// </summary>
        private static bool OccurrenceOrAncestorIsInList(ICadComponentOccurrence occurrence, List<ICadComponentOccurrence> occurrences)
        {
            for (ICadComponentOccurrence current = occurrence; current != null; current = current.Parent)
            {
                if (occurrences.Contains(current))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Annotations are found by owner name, type, id, name and GD&amp;T type; the owner id is
        /// not used. The view is recorded in Annotation2ViewsMap only when the annotation is newly
        /// added. A view is therefore listed at most once per annotation through this method.
        /// </summary>
        private void ViewShowGdt(ICadDocument cadDocument, string ownerName, string ownerType, INamedView view, string typeStr, int id, string gdtName)
        {
            ProGdtType type = GetProGdtTypeFromString(typeStr);
            IEnumerable<ICadGdtAnnotation> annotations = FindGdtAnnotationIgnoreOwnerId(ownerName, ownerType, id, gdtName, type);
            foreach (ICadGdtAnnotation annotation in annotations)
            {
                if (!view.EntitiesToShow.Contains(annotation.TemporaryFingerprint))
                {
                    view.AddEntityToShow(annotation.TemporaryFingerprint);
                    if (!Annotation2ViewsMap.ContainsKey(annotation))
                    {
                        Annotation2ViewsMap.Add(annotation, new List<INamedView>());
                    }

                    Annotation2ViewsMap[annotation].Add(view);
                }

                // Staggered linear dimensions also pull their associated supplemental geometry
                // into the view. This happens even when the annotation was already shown.
                if (annotation.GdtType == GdtType.StaggeredLinearDimension)
                {
                    foreach (CoreEntityId nextAssociation in annotation.GdtAssociations)
                    {
                        if (nextAssociation.EntityType == EntityType.SupplementalGeometry)
                        {
                            // Associations that do not resolve to supplemental geometry in this
                            // document are skipped.
                            ICadSupplementalGeometry suppGeom = cadDocument.GetProduct().FindEntityByCoreEntityId(nextAssociation) as ICadSupplementalGeometry;
                            if (suppGeom != null)
                            {
                                AddEntityToView(view, suppGeom.TemporaryFingerprint);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Unlike ViewShowGdt, this adds nothing for annotations. It only adds the supplemental
        /// geometry of staggered linear dimensions that are already in the view. It therefore has
        /// to run after the annotations have been shown.
        /// </summary>
        private static void ViewShowSuppGeomThatIsAssociatedToVisibleGdt(ICadDocument cadDocument, ICadDagComponent component, INamedView view)
        {
            IList<ICadGdtAnnotation> allGdts = component.GdtAnnotations.ToList();
            foreach (ICadGdtAnnotation annotation in allGdts)
            {
                if ((annotation.GdtType == GdtType.StaggeredLinearDimension) && (view.EntitiesToShow.Contains(annotation.TemporaryFingerprint)))
                {
                    foreach (CoreEntityId nextAssociation in annotation.GdtAssociations)
                    {
                        if (nextAssociation.EntityType == EntityType.SupplementalGeometry)
                        {
                            ICadEntity entity = cadDocument.GetProduct().FindEntityByCoreEntityId(nextAssociation);
                            if (entity != null)
                            {
                                if (entity is ICadSupplementalGeometry suppGeom)
                                {
                                    AddEntityToView(view, suppGeom.TemporaryFingerprint);
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Every addition in this file except ViewShowGdt's annotation step goes through this
        /// guard. That keeps each fingerprint at most once in EntitiesToShow.
        /// </summary>
        private static void AddEntityToView(INamedView view, ICoreFingerprint entityFingerprint)
        {
            if (!view.EntitiesToShow.Contains(entityFingerprint))
            {
                view.AddEntityToShow(entityFingerprint);
            }
        }

        private static void ViewShowSuppGeomById(string ownerName, string ownerType, INamedView view, SupplementalGeometryType sgType, int id, string sgName)
        {
            // Unknown types return before any lookup, so unrecognised type strings are ignored.
            if (sgType == SupplementalGeometryType.Unknown)
            {
                return;
            }

            IEnumerable<ICadSupplementalGeometry> supplementalGeometries = FindSupplementalGeometries(ownerName, ownerType, id, sgName, sgType);
            foreach (ICadSupplementalGeometry gdtSG in supplementalGeometries)
            {
                AddEntityToView(view, gdtSG.TemporaryFingerprint);
            }
        }
        
        /// <summary>
        /// Unlike ViewShowSuppGeomById, this matches owners by id as well. It passes the raw type
        /// string through, and the per-component lookup interprets it.
        /// </summary>
        private static void ViewShowSuppGeomByFeature(string ownerName, string ownerType, int ownerId, INamedView view, string type, int id, string sgName)
        {
            IList<ICadDagComponent> components = FindAllComponentsByOwnerNameAndTypeAndId(ownerName, ownerType, ownerId);
            foreach (ICadDagComponent nextComponent in components)
            {
                IEnumerable<ICadSupplementalGeometry> supplementals = FindSupplementalGeometryOnComponent(nextComponent, sgName, id, type);
                foreach (ICadSupplementalGeometry nextSupplemental in supplementals)
                {
                    AddEntityToView(view, nextSupplemental.TemporaryFingerprint);
                }
            }
        }

        /// <summary>
        /// Comparisons are exact and case-sensitive. "CSYS" and "COORDINATE SYSTEM" both give Csys,
        /// and anything else, including lower case or null, gives Unknown.
        /// </summary>
        private static SupplementalGeometryType GetSuppGeomTypeFromTypeString(string typeStr)
        {
            if (typeStr == "SURFACE")
            {
                return SupplementalGeometryType.Surface;
            }

            if (typeStr == "CSYS")
            {
                return SupplementalGeometryType.Csys;
            }

            if (typeStr == "COORDINATE SYSTEM")
            {
                return SupplementalGeometryType.Csys;
            }

            if (typeStr == "POINT")
            {
                return SupplementalGeometryType.Point;
            }

            if (typeStr == "CURVE")
            {
                return SupplementalGeometryType.Curve;
            }

            if (typeStr == "AXIS")
            {
                return SupplementalGeometryType.Axis;
            }

            if (typeStr == "QUILT")
            {
                return SupplementalGeometryType.Quilt;
            }

            return SupplementalGeometryType.Unknown;
        }

        private static void AddXSecZonesToView(XPathNodeIterator combinedStatesIterator, string ownerName, string ownerType, int ownerId, string viewName)
        {
            // A clipping plane is added only when there is exactly one XSecZone; zero or several
            // zones add none.
            if (CountXSecZones(combinedStatesIterator) == 1)
            {
                // This moves the shared navigator onto the XSecZone and does not move it back, so
                // the caller continues from the zone node.
                if (combinedStatesIterator.Current.MoveToChild("XSecZone", ""))
                {
                    Plane3d PLANE_3d = GetClippingPlane(combinedStatesIterator);
                    IEnumerable<INamedView> foundViews = FindNamedViews(ownerName, ownerType, ownerId, viewName);
                    foreach (INamedView nextView in foundViews)
                    {
                        nextView.AddClippingPlane(PLANE_3d);
                    }
                }
            }
        }

        /// <summary>
        /// Reads clipOpt, origin and e3 from the iterator's current node. The plane's normal is e3,
        /// reversed for VIS_OPT_BACK: (0,0,1) becomes (0,0,-1). Any other clipOpt keeps e3 as read.
        /// </summary>
        private static Plane3d GetClippingPlane(XPathNodeIterator combinedStatesIterator)
        {
            string clipOpt = ReadString(combinedStatesIterator, "clipOpt");
            Vector3d origin = new Vector3d(ReadString(combinedStatesIterator, "origin"));
            Vector3d e3 = new Vector3d(ReadString(combinedStatesIterator, "e3"));
            if (clipOpt == "VIS_OPT_BACK")
            {
                e3.ScaleInPlace(-1.0);
            }

            Plane3d PLANE_3d = new Plane3d(origin, e3);
            return PLANE_3d;
        }

        /// <summary>
        /// Counts only direct XSecZone children of the current node.
        /// </summary>
        private static int CountXSecZones(XPathNodeIterator combinedStatesIterator)
        {
            int numberOfXSecZones = 0;
            XPathNodeIterator xsecIterator = combinedStatesIterator.Current.Select("XSecZone");
            while (xsecIterator.MoveNext())
            {
                ++numberOfXSecZones;
            }

            return numberOfXSecZones;
        }

        /// <summary>
        /// Reads the plane from the current node itself, with no zone count check. The same Plane3d
        /// instance is passed to every matching view.
        /// </summary>
        private static void AddXSecToView(XPathNodeIterator combinedStatesIterator, string ownerName, string ownerType, int ownerId, string viewName)
        {
            Plane3d planeND = GetClippingPlane(combinedStatesIterator);
            IEnumerable<INamedView> foundViews = FindNamedViews(ownerName, ownerType, ownerId, viewName);
            foreach (INamedView nextView in foundViews)
            {
                nextView.AddClippingPlane(planeND);
            }
        }

        /// <summary>
        /// Each VariableText key/value pair is passed to AddImportedAttributeValue as read,
        /// including repeated keys.
        /// </summary>
        private static void ExtractVariableTexts(XPathNodeIterator annotationIterator, ICadGdtAnnotation annotation)
        {
            XPathNodeIterator keyValues = annotationIterator.Current.Select("VariableTexts/VariableText");
            while (keyValues.MoveNext())
            {
                string key = ReadString(keyValues, "key");
                string value = ReadString(keyValues, "value");
                annotation.AddImportedAttributeValue(key, value);
            }
        }

        private static void ExtractSurfaceFinishLayoutControlPoints(XPathNodeIterator annotationIterator, ICadGdtAnnotation annotation)
        {
            XPathNodeIterator locationIterator = annotationIterator.Current.Select("LayoutControlPoints/Location");
            // Only the first Location is read. Its text is converted by QipPoint into the surface
            // finish location.
            locationIterator.MoveNext();
            string location = ReadString(locationIterator, "location");
            annotation.QipSurfaceFinishLocation = QipPoint(location);

            XPathNodeIterator leadersIterator = annotationIterator.Current.Select("LayoutControlPoints/Leaders/Leader");
            while (leadersIterator.MoveNext())
            {
                string nextLeader = ReadString(leadersIterator, "point");
                // The leader list is created on the first leader. With no leaders, a list that was
                // null stays null.
                if (annotation.QipSurfaceFinishLeaders == null)
                {
                    annotation.QipSurfaceFinishLeaders = new List<Vector3d>();
                }
                annotation.QipSurfaceFinishLeaders.Add(QipPoint(nextLeader));
            }
        }

        /// <summary>
        /// cadDocument is passed by ref so the STEP read can create or extend it. Success needs
        /// both a product and a part count higher than before the read. A read that adds only
        /// assemblies is therefore reported as a failure.
        /// </summary>
        private static IOutputArgs ReadProEngineerGeneratedStepFile(string stepFileName, ref ICadDocument cadDocument, int importActionId, ProEngineerAdvancedFileFormatImportPreferences importOptions, ProgressTracker progressTracker)
        {
            IOutputArgs result = new CoreOutputArgs {Success = false};
            ICadFileFormat stepFormat = CoreToolkitFactory.Instance.GetFormat(EFactoryTypes.EftFileFormat) as ICadFileFormat;
            if (stepFormat != null)
            {
                // PMI and attributes are limited to component scope. The supplemental-geometry
                // scope follows the import preferences, and named options are reset to an empty
                // set.
                stepFormat.GetImportOptions().ImportPmiScope = EScope.EsComponent;
                stepFormat.GetImportOptions().ImportAttributesScope = EScope.EsComponent;
                stepFormat.GetImportOptions().ImportSupplementalGeometryScope = importOptions.SupplementalGeometryImportScope;
                stepFormat.SetNamedOptions(new ListDictionary());
                // Parts are counted before the read, with 0 when there is no document or product,
                // so that new parts can be detected afterwards.
                int count = 0;
                if (cadDocument?.GetProduct() != null)
                {
                    count = cadDocument.GetProduct().PartCount;
                }

                result = stepFormat.ReadDocument(stepFileName, ref cadDocument, importActionId, progressTracker);
                if (result.Success)
                {
                    if (cadDocument?.GetProduct() == null)
                    {
                        result.Success = false;
                        result.ErrorMessage = "No new components created";
                    }
                    else if (cadDocument.GetProduct().PartCount == count)
                    {
                        result.Success = false;
                        result.ErrorMessage = "No new parts created";
                    }
                }

                // Instancing correction and the supplemental-geometry cleanup only run on a
                // successful read.
                if (result.Success)
                {
                    FormatHelpers.CorrectInstancingOfAssemblies(cadDocument, importActionId);
                    DiscardAllSupplementalGeometryButRecordCandidatesForCosmeticTextLines(cadDocument, importActionId);
                }

                return result;
            }

            result.ErrorMessage = "Could not get STEP file format.";
            return result;
        }

        /// <summary>
        /// Acts only on components whose ActionId equals this import's id, leaving components from
        /// earlier imports alone. Two-vertex geometries are recorded in CandidateCosmeticTextLines
        /// before every supplemental geometry is removed. The candidates stay reachable through
        /// that list after removal.
        /// </summary>
        protected static void DiscardAllSupplementalGeometryButRecordCandidatesForCosmeticTextLines(ICadDocument cadDocument, int importActionId)
        {
            IList<ICadDagComponent> components = cadDocument.GetProduct().Components.ToList();
            foreach (ICadDagComponent nextComponent in components)
            {
                if (nextComponent.ActionId == importActionId)
                {
                    IList<ICadSupplementalGeometry> allSuppGeom = nextComponent.SupplementalGeometry.ToList();
                    foreach (ICadSupplementalGeometry nextSuppGeom in allSuppGeom)
                    {
                        if (nextSuppGeom.VisualRepresentation.VertexCount == 2)
                        {
                            CandidateCosmeticTextLines.Add(nextSuppGeom);
                        }
                    }

                    // The removal loop runs over a separate list, so the component's collection is
                    // not enumerated while it is changed.
                    List<ICadSupplementalGeometry> copyAllSuppGeom = new List<ICadSupplementalGeometry>();
                    copyAllSuppGeom.AddRange(allSuppGeom);
                    foreach (ICadSupplementalGeometry nextSuppGeom in copyAllSuppGeom)
                    {
                        nextComponent.RemoveSupplementalGeometry(nextSuppGeom);
                    }
                }
            }
        }
        
        /// <summary>
        /// Sets a perspective camera at the origin looking along (1,1,-1), about (0.577, 0.577,
        /// -0.577) once normalised, with +Z up. CameraFitToBbox is called last, after projection,
        /// direction and up vector are set.
        /// </summary>
        private static void SetDefaultCameraView(INamedView view, BBox bbox)
        {
            view.Projection = EViewProjectionMode.BmtPerspective;
            view.Position = new Vector3d(0, 0, 0);
            view.ViewDirection = new Vector3d(1, 1, -1);
            view.ViewDirection.NormalizeInPlace();
            view.UpVector = new Vector3d(0, 0, 1);
            view.CameraFitToBbox(bbox);
        }
    }
}
