/*
 * Collects view, GD&T and geometry lookup state while JT content is converted, so later steps can
 * rebuild each named view. Views are stored per JT component and view id pair: AddView sets the
 * target view, and AddViewGdtId records the GD&T ids shown in it. AddViewGdtId also replays queued
 * placements once a matching id arrives. Side maps keyed by PMI key strings, breadcrumb text and
 * fingerprints hold annotations, supplemental geometry, clipping planes and bounding boxes.
 * GetBBox combines these maps to size a view. The annotation, supplemental geometry, breadcrumb
 * and fingerprint-box maps keep the first value stored for a key.
 */
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Fingerprints;
using Selmevex.Core.Framework.Utility;
using Selmevex.Core.Framework.Utility.Math;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Selmevex.Core.Component.Cad.Implementation.Formats
{
    /// <summary>
    /// Container class for JT to Monitor database View information
    /// </summary>
    public partial class ViewInfo
    {
        /// <summary>
        /// Holds one entry per component and view id pair. Each ViewInstance carries the target
        /// view plus parallel gdtIds and gdtTypes lists.
        /// </summary>
        public Dictionary<JtViewKey, ViewInstance> viewDictionary;

        public Dictionary<int, List<string>> incompletePlacements;
        /// <summary>
        /// Keyed by the breadcrumb path's ToString text, so paths with equal text share one box.
        /// </summary>
        public Dictionary<string, BBox> breadCrumbBoundingBoxDictionary;
        public Dictionary<ICoreFingerprint, BBox> fingerprintBoundingBoxDictionary;
        /// <summary>
        /// GetBBox looks entries up here with keys rebuilt through JtUtil.PmiKey from type,
        /// component id and GD&amp;T id.
        /// </summary>
        public Dictionary<string, ICadGdtAnnotation> pidToGdtMap;
        public Dictionary<string, ICadSupplementalGeometry> pidToSupplementalGeometryMap;
        public Dictionary<string, ViewClippingPlanes> clippingPlaneDictionary;
        public Dictionary<string, ICadInstance> jtId2CadInstanceDictionary;
        public Dictionary<string, CadDocBreadCrumbPath> gdtBreadCrumbDictionary;
        public Dictionary<int, Matrix4x4> pmiIdToTransformMap;

        public ViewInfo()
        {
            viewDictionary = new Dictionary<JtViewKey, ViewInstance>();

            // Views that are given a partId for a GDT from JT are sometimes given the transform before the
            // actual Gdt. This Dictionary maintains a cache of part Transform ids as they become available so
            // that the instances get added to the views when / if they arrive from JT
            incompletePlacements = new Dictionary<int, List<string>>();
            gdtBreadCrumbDictionary = new Dictionary<string, CadDocBreadCrumbPath>();
            breadCrumbBoundingBoxDictionary = new Dictionary<string, BBox>();
            fingerprintBoundingBoxDictionary = new Dictionary<ICoreFingerprint, BBox>();
            pidToGdtMap = new Dictionary<string, ICadGdtAnnotation>();
            pidToSupplementalGeometryMap = new Dictionary<string, ICadSupplementalGeometry>();
            clippingPlaneDictionary = new Dictionary<string, ViewClippingPlanes>();
            jtId2CadInstanceDictionary = new Dictionary<string, ICadInstance>();
            pmiIdToTransformMap = new Dictionary<int, Matrix4x4>();
        }

        /// <summary>
        /// Returns the first view of this component whose GD&amp;T id list holds the transform id
        /// as invariant-culture text, or null if none does. Keys of other components are skipped,
        /// with one warning logged for each. Example: partTransformId 7 matches only a view whose
        /// gdtIds contains the string "7".
        /// </summary>
        public unsafe JtViewKey FindViewKeyWithPartTransformId(JtkUnitHierarchy* jtComponent, int partTransformId)
        {
            var idString = partTransformId.ToString(System.Globalization.CultureInfo.InvariantCulture);
            String comp_id = JtOpen.GetJtkId((JtkHierarchy*)jtComponent);
            foreach (var viewKey in viewDictionary.Keys)
            {
                if (viewKey.componentId.Equals(comp_id))
                {
                    if (viewDictionary[viewKey].gdtIds.Contains(idString))
                    {
                        JtOpen.logger.Log(LogLevel.Debug, string.Concat(@"viewDictionary[", viewKey, "] contained partTransformId ", idString));
                        return viewKey;
                    }
                }
                else
                {
                    JtOpen.logger.Log(LogLevel.Warning, string.Concat("viewKey ", viewKey, " had Incorrect ComponentId: ", viewKey.componentId, " != ", comp_id));
                }
            }
            JtOpen.logger.Log(LogLevel.Warning, string.Concat("viewDictionary didn't contain partTransformId ", partTransformId));
            return null;
        }

        /// <summary>
        /// Creates the entry the first time a key is seen; otherwise it overwrites the view, view
        /// id and component id. namedView must be non-null whenever the update path runs, because
        /// its Name is read for the log.
        /// </summary>
        public unsafe void AddView(int selmevexComponentId, JtkUnitHierarchy* jtComponent, string viewId, INamedView namedView)
        {
            ViewInstance viewInstance = null;

            // The viewKey is a combination of the JT component id and the JT view id
            // since the same view on a different component will produce a different view
            // on the target (Selmevex) side
            // This ensures that the target (Selmevex) component has all the view from the
            // source (JT) file no matter which context they were used in
            var viewKey = new JtViewKey(jtComponent, viewId);
            viewInstance = null;
            if (!viewDictionary.TryGetValue(viewKey, out viewInstance))
            {
                // Create a new View Instance
                viewInstance = new ViewInstance();
                viewDictionary.Add(viewKey, viewInstance);
            }
            else
            {
                // Return: We are done if the adding view is the same as what is already stored
                if (viewInstance.view == namedView && !(viewInstance.viewId != viewId) && viewInstance.selmevexComponentId == selmevexComponentId)
                {
                    return;
                }
            }

            // Update the information in the viewInstance
            viewInstance.view = namedView;
            viewInstance.viewId = viewId;
            viewInstance.selmevexComponentId = selmevexComponentId;
            object value = selmevexComponentId;
            JtOpen.logger.Log(LogLevel.Debug, "Adding view: " + namedView.Name + " with view id " + viewId + " to selmevexComponentId: " + value);
        }

        /// <summary>
        /// Builds the same composite key as AddView, so it is true once either AddView or
        /// AddViewGdtId has touched this component and view.
        /// </summary>
        public unsafe bool ContainsKey(JtkUnitHierarchy* jtComponent, string viewId)
        {
            var viewKey = new JtViewKey(jtComponent, viewId);
            return viewDictionary.ContainsKey(viewKey);
        }

        /// <summary>
        /// Creates an empty view entry when the view has not been added yet, so GD&amp;T ids can
        /// arrive before AddView.
        /// </summary>
        public unsafe void AddViewGdtId(JtkUnitHierarchy* jtComponent, string viewId, int gdtType, string gdtId)
        {
            ViewInstance viewInstance = null;
            // The viewKey is a combination of the JT component id and the JT view id
            // since the same view on a different component will produce a different view
            // on the target (Selmevex) side
            // This ensures that the target (Selmevex) component has all the view from the
            // source (JT) file no matter which context they were used in
            var viewKey = new JtViewKey(jtComponent, viewId);
            viewInstance = null;
            List<string> worklist = null;

            if (!viewDictionary.TryGetValue(viewKey, out viewInstance))
            {
                // Create a new View Instance
                viewInstance = new ViewInstance();
                viewDictionary.Add(viewKey, viewInstance);
            }
            // A repeated id is ignored entirely, even with a different type. This keeps gdtIds and
            // gdtTypes the same length and index-aligned for GetBBox.
            if (!viewInstance.gdtIds.Contains(gdtId))
            {
                viewInstance.gdtIds.Add(gdtId);
                viewInstance.gdtTypes.Add(gdtType);
                JtOpen.logger.Log(LogLevel.Debug, "Adding GdtId " + gdtId + " of type " + gdtType + " to viewId " + viewId);

                // Only numeric ids of type 118 release queued placements. Example: gdtId "42" with
                // type 118, where incompletePlacements[42] holds two fingerprint strings, calls
                // AddViewTransform twice and then drops key 42 so that queue is not replayed
                // again.
                if (int.TryParse(gdtId, out var gdtInt) && gdtType == 118 && incompletePlacements.TryGetValue(gdtInt, out worklist))
                {
                    foreach (var fingerprintString in worklist)
                    {
                        AddViewTransform(jtComponent, gdtInt, fingerprintString);
                    }
                    incompletePlacements.Remove(gdtInt);
                }
            }
        }

        /// <summary>
        /// Logs the fingerprint's target name, or unknownName when it is null or empty, then adds
        /// the fingerprint to the view's visible entities. The fallback name affects only the log.
        /// </summary>
        public void ViewAddEntityToShow(INamedView view, ICoreFingerprint fingerprint)
        {
            var targetName = "unknownName";
            if (!string.IsNullOrEmpty(fingerprint.GetTargetName()))
            {
                targetName = fingerprint.GetTargetName();
            }
            JtOpen.logger.Log(LogLevel.Debug, "Adding visible entity " + targetName + " of type " + fingerprint.GetType() + " to view " + view.Name);
            view.AddEntityToShow(fingerprint);
        }

        /// <summary>
        /// The first path stored for a PMI key wins. A later differing path is only logged as a
        /// collision and discarded, and an equal one is silently ignored.
        /// </summary>
        public void AddGdtBreadCrumb(string pid, CadDocBreadCrumbPath crumbPath)
        {
            CadDocBreadCrumbPath breadCrumb = null;
            if (!gdtBreadCrumbDictionary.TryGetValue(pid, out breadCrumb))
            {
                gdtBreadCrumbDictionary.Add(pid, crumbPath);
                return;
            }
            else if (!breadCrumb.Equals(crumbPath))
            {
                JtOpen.logger.Log(LogLevel.Debug, "BreadCrumbDictionary[" + pid + "] First    : " + breadCrumb + " Collision: " + crumbPath);
                return;
            }
        }

        /// <summary>
        /// Returns null for unknown keys, which GetBBox treats as having nothing to add.
        /// </summary>
        public CadDocBreadCrumbPath GetGdtBreadCrumb(string pid)
        {
            if (gdtBreadCrumbDictionary.ContainsKey(pid))
            {
                return gdtBreadCrumbDictionary[pid];
            }
            return null;
        }

        /// <summary>
        /// The first box for a path is stored as a new BBox object rather than the caller's
        /// instance. Each later box for the same path text passes its min and max corners to the
        /// stored box's Add, folding them into that entry.
        /// </summary>
        public void AddBreadCrumbBoundingBox(CadDocBreadCrumbPath crumbPath, BBox bBox)
        {
            BBox breadCrumbBBox = null;
            string key = crumbPath.ToString();
            breadCrumbBBox = null;
            if (!breadCrumbBoundingBoxDictionary.TryGetValue(key, out breadCrumbBBox))
            {
                breadCrumbBBox = new BBox(bBox.Min, bBox.Max);
                breadCrumbBoundingBoxDictionary.Add(key, breadCrumbBBox);
                return;
            }
            else
            {
                Vector3d bbmin = bBox.Min;
                breadCrumbBBox.Add(bbmin);
                Vector3d bbmax = bBox.Max;
                breadCrumbBBox.Add(bbmax);
                return;
            }
        }

        /// <summary>
        /// Looks up by the path's string form, so a different path object with identical text finds
        /// the same box. Returns null when none was added.
        /// </summary>
        public BBox GetBreadCrumbBoundingBox(CadDocBreadCrumbPath crumbPath)
        {
            if (breadCrumbBoundingBoxDictionary.ContainsKey(crumbPath.ToString()))
            {
                return breadCrumbBoundingBoxDictionary[crumbPath.ToString()];
            }
            return null;
        }

        /// <summary>
        /// Keeps the first box per fingerprint and stores the caller's instance itself. The
        /// breadcrumb version instead builds and extends a box of its own.
        /// </summary>
        public void AddFingerprintBoundingBox(ICoreFingerprint fingerprint, BBox bBox)
        {
            if (!fingerprintBoundingBoxDictionary.ContainsKey(fingerprint))
            {
                fingerprintBoundingBoxDictionary.Add(fingerprint, bBox);
            }
        }

        public BBox GetFingerprintBoundingBox(ICoreFingerprint fingerprint)
        {
            if (fingerprintBoundingBoxDictionary.ContainsKey(fingerprint))
            {
                return fingerprintBoundingBoxDictionary[fingerprint];
            }
            return null;
        }

        /// <summary>
        /// The first annotation per PMI key is kept; later ones for that key are ignored.
        /// </summary>
        public void AddGdt(string pid, ICadGdtAnnotation gdt)
        {
            if (!pidToGdtMap.ContainsKey(pid))
            {
                pidToGdtMap.Add(pid, gdt);
            }
        }

        /// <summary>
        /// Follows the same first-wins rule as AddGdt.
        /// </summary>
        public void AddSupplementalGeometry(string pid, ICadSupplementalGeometry supplementalGeometry)
        {
            if (!pidToSupplementalGeometryMap.ContainsKey(pid))
            {
                pidToSupplementalGeometryMap.Add(pid, supplementalGeometry);
            }
        }

        /// <summary>
        /// Planes accumulate: each call appends one point-and-normal plane to the set for the key,
        /// creating the set on first use.
        /// </summary>
        public void AddClippingPlane(string pid, Vector3d point, Vector3d normal)
        {
            ViewClippingPlanes viewClippingPlane = null;
            if (!clippingPlaneDictionary.TryGetValue(pid, out viewClippingPlane))
            {
                viewClippingPlane = new ViewClippingPlanes();
                clippingPlaneDictionary.Add(pid, viewClippingPlane);
            }
            var viewClippingPlaneSet = new ViewClippingPlane(point, normal);
            viewClippingPlane.Add(viewClippingPlaneSet);
        }

        /// <summary>
        /// Returns null when no plane was ever added for the key.
        /// </summary>
        public ViewClippingPlanes GetClippingPlanes(string pid)
        {
            ViewClippingPlanes viewClippingPlane = null;
            clippingPlaneDictionary.TryGetValue(pid, out viewClippingPlane);
            return viewClippingPlane;
        }

        /// <summary>
        /// Builds a box around what the view shows in two passes. The first pass takes the stored
        /// breadcrumb box of each occurrence fingerprint in view.EntitiesToShow. The second takes
        /// the fingerprint box of each listed GD&amp;T annotation, resolved at its breadcrumb
        /// occurrence. Anything missing from the lookup maps is skipped, so the result can stay an
        /// empty new BBox. gdtIds and gdtTypes must be index-aligned, as AddViewGdtId keeps them.
        /// </summary>
        public BBox GetBBox(INamedView view, string componentId, List<string> gdtIds, List<int> gdtTypes)
        {
            BBox bBox = new BBox();
            foreach (ICoreFingerprint entity in view.EntitiesToShow)
            {
                // Fingerprints of any other type in the view add nothing here.
                if (entity is TemporaryOccurrencesFingerprint)
                {
                    CadDocBreadCrumbPath breadCrumb = (entity as TemporaryOccurrencesFingerprint).BreadCrumbPath;
                    BBox target = GetBreadCrumbBoundingBox(breadCrumb);
                    if (target != null)
                    {
                        bBox.Add(target.Min);
                        bBox.Add(target.Max);
                    }
                }
            }
            for (int k = 0; k < gdtIds.Count; k++)
            {
                string gdtIdString = gdtIds[k];
                // Ids starting with "(" are skipped. Any other id must parse as an integer, or
                // int.Parse throws FormatException.
                if (!gdtIdString.StartsWith("("))
                {
                    int gdtId = int.Parse(gdtIdString, System.Globalization.CultureInfo.InvariantCulture);
                    // The type at the same index, the given component id and the parsed id rebuild
                    // the key for the annotation and breadcrumb maps. Both must hold an entry for
                    // this id to contribute.
                    string pid = JtUtil.PmiKey(gdtTypes[k], componentId, gdtId);
                    ICadGdtAnnotation gdt = null;
                    pidToGdtMap.TryGetValue(pid, out gdt);
                    if (gdt != null)
                    {
                        CadDocBreadCrumbPath breadCrumb = GetGdtBreadCrumb(pid);
                        if (!(breadCrumb == null))
                        {
                            // The annotation's temporary fingerprint is cast to
                            // TemporaryGdtFingerprint and bound to the breadcrumb occurrence. The
                            // result is the key for the fingerprint box map, so it must equal the
                            // one given to AddFingerprintBoundingBox.
                            ICoreFingerprint fingerprint = ((TemporaryGdtFingerprint)gdt.TemporaryFingerprint).WithSpecifiedOccurrence(breadCrumb);
                            BBox target = GetFingerprintBoundingBox(fingerprint);
                            if (target != null)
                            {
                                bBox.Add(target.Min);
                                bBox.Add(target.Max);
                            }
                        }
                    }
                }
            }
            GC.KeepAlive(this);
            return bBox;
        }

        /// <summary>
        /// Returns null when no annotation was stored under the key.
        /// </summary>
        public ICadGdtAnnotation FindPmiAnnotationById(string pid)
        {
            ICadGdtAnnotation pmiAnnotation = null;
            pidToGdtMap.TryGetValue(pid, out pmiAnnotation);
            return pmiAnnotation;
        }

        /// <summary>
        /// Returns null when no supplemental geometry was stored under the key.
        /// </summary>
        public ICadSupplementalGeometry FindSupplementalGeometryById(string pid)
        {
            ICadSupplementalGeometry supplementalGeometry = null;
            pidToSupplementalGeometryMap.TryGetValue(pid, out supplementalGeometry);
            return supplementalGeometry;
        }
    }
}
