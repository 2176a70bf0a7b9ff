/*
 * Builds and repairs an imported CAD product tree. It wraps meshes into body parts and instances,
 * creates geoset assemblies along separator-delimited name paths, and records the visibility of
 * the entities it creates in a shared map that the later visibility queries read. After import,
 * views stamped with the current import action id get their cameras, clipping planes and
 * shown-entity fingerprints repaired. Wildcard breadcrumb ids are resolved to real instance ids,
 * and annotation face associations are re-pointed at the assembled parts. Lookups walk the
 * assembly/instance graph recursively and build breadcrumb lists of alternating instance and
 * entity ids, and annotation text becomes polyline primitives through a font lookup with several
 * fallbacks.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Runtime.InteropServices;
using Selmevex.Core.Component.CadFileFormat.Documents;
using InteropWrapper;
using Selmevex.Core.Component.CadFileFormat.Converters.GeometryConversion;
using Selmevex.Core.Component.CadFileFormat.ObjectModel;
using Selmevex.Core.Component.CadFileFormat.Schema;
using CADSchemaAdapter.PartDocumentWrapper;
using Selmevex.Core.Component.CadFileFormat.Visitor;
using Selmevex.Core.Framework.Formats.CatiaV5.CatiaIntegration;
using Selmevex.Core.Framework.Primitives;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Utility.Math;
using Selmevex.Core.Framework.Utility;
using Selmevex.Core.Framework.Formats;
using Selmevex.Core.Framework.Primitives.Mesh;
using Selmevex.Core.Framework.Report;
using Selmevex.Core.Framework.Fingerprints;
using Selmevex.Core.Framework.Utility.ExtensionMethods;
using Selmevex.Core.Framework.Graphics;
using Selmevex.Core.Framework.Primitives.TextGeneration;
using Microsoft.Extensions.Logging;
using Selmevex.Core.Framework;
using System.Text.RegularExpressions;

using Color4f = Selmevex.Core.Framework.Utility.Math.Color4f;

namespace Selmevex.Core.Component.Cad.Implementation.Formats
{
    public partial class GraphicalInterop : IGraphicalInterop, IDisposable
    {
#region Constructors/Destructors/Miscellaneous

        /// <summary>
        /// Sets starting values only. The dictionary fields, importPreferences, cadDoc and logger
        /// are not assigned here, so they must be set before any method that reads them runs.
        /// </summary>
        public unsafe GraphicalInterop()
        {
            // This character ends the display part of a path segment; SubstringTo cuts each
            // segment at it before names are compared.
            triangleSplitter = 0x25B3;
            // Mesh ids passed to SetMesh start from this value and grow by one for each mesh added
            // through AddMeshToPart.
            s_idGenerator = 600;
            // Zero until an import sets it. Views, components and annotations are filtered by
            // equality with this id, and new geosets are stamped with it.
            importActionId = 0;
            defaultFaceColor = new Color4f(0.6745098039215687, 0.4588235294117647, 0.43529411764705883, 1);
            scaleFactor = 0.001f;
            importPreferences = null;
            cadDoc = null;
            logger = null;
            catiaOptions = default(SPAIopImportOptionsCatiaV5*);
            importPolicy = default(SPAIopPolicy*);
            // The stack keeps this default font at index 0, and PopVisualFont refuses to remove
            // it, so the stack is never empty.
            fontStack = new List<VisualFont>();
            fontStack.Add(new VisualFont());
            // GC.KeepAlive(this), repeated at the end of most methods, keeps this object reachable
            // up to that point, so it cannot be collected while the method still runs.
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Attaches a mesh to the part under a process key and then rebuilds the part's signatures.
        /// A null mesh, a mesh without tri-strip faces or one with zero faces is replaced by an
        /// empty PartMesh, so the part always receives a mesh.
        /// </summary>
        private void AddMeshToPart(IPartMesh mesh, ICadPart newPart)
        {
            MeshControls meshControls;
            IPartMesh m;
            if (mesh != null
                && mesh.TriStripFaceList != null
                && mesh.FaceCount != 0)
                m = mesh;
            else
                m = new PartMesh();
            meshControls = new MeshControls();
            meshControls.MeshGeneration = EMeshGeneration.EInstant;
            // Each call builds the same controls with the same 1e10 argument, so every mesh added
            // here gets the same process key.
            string key = meshControls.MakeProcessKey(1e10);
            // Post-increment: the first mesh gets 600, the next 601, and so on for the life of
            // this object.
            newPart.SetMesh(key, m, meshControls, (uint)(s_idGenerator++), true, 0);
            BBox bbox = newPart.BBox;
            BBox meshBbox = m.GetBBox();
            // Set replaces the part's box contents with the mesh box rather than growing it.
            bbox.Set(meshBbox);
            newPart.BuildVizSignaturesLeaveFacePids();
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Registers a component under its storage name and reference name. An existing entry for
        /// the same pair is kept. The first component seen for a storage name supplies its id in
        /// storageName2ComponentId, and later components with that name do not replace it.
        /// </summary>
        private void AddNewComponentToMaps(ICadDagComponent component, string storageName, string refName)
        {
            if (FindComponentByStorageName(storageName, refName) == null)
            {
                if (!componentDictionary.ContainsKey(storageName))
                {
                    var map = new Dictionary<string, ICadDagComponent>();
                    componentDictionary.Add(storageName, map);
                }
                componentDictionary[storageName][refName] = component;
            }
            if (!storageName2ComponentId.ContainsKey(storageName))
                storageName2ComponentId.Add(storageName, component.Id);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Turns the blank part into a body named after the assembly, gives it the mesh, and hangs
        /// it under the assembly through a new identity-transform instance that shares the
        /// assembly's action id. The instance copies the part's current visibility; because
        /// IsVisible treats unregistered entities as visible, an unregistered part yields a visible
        /// instance.
        /// </summary>
        private void AssemblePartForMesh(ICadAssembly assembly, IPartMesh mesh, ICadPart blankPart)
        {
            string assemblyName = string.Copy(assembly.Name);
            blankPart.IsPartActuallyABody = true;
            blankPart.Name = assemblyName;
            blankPart.ResetPublishedName(string.Copy(blankPart.Name));
            blankPart.ActionId = assembly.ActionId;
            AddMeshToPart(mesh, blankPart);
            ICadInstance instance = cadDoc.GetProduct().CreateCadInstance();
            instance.SetTransform(new Matrix4x4());
            instance.Name = assemblyName;
            instance.ResetPublishedName(string.Copy(instance.Name));
            instance.ReferencedEntity = blankPart;
            instance.ActionId = assembly.ActionId;
            // SetVisibility uses Dictionary.Add, so the new instance must not already be
            // registered; it is new here, so the call does not collide.
            SetVisibility(instance, IsVisible(blankPart));
            assembly.AddInstance(instance);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Two-level lookup that returns null when either the storage name or the reference name is
        /// absent.
        /// </summary>
        private ICadDagComponent FindComponentByStorageName(string storageName, string refName)
        {
            if (!componentDictionary.ContainsKey(storageName))
            {
                GC.KeepAlive(this);
                return null;
            }
            if (componentDictionary[storageName].ContainsKey(refName))
            {
                ICadDagComponent componentDictionaryValue = componentDictionary[storageName][refName];
                GC.KeepAlive(this);
                return componentDictionaryValue;
            }
            GC.KeepAlive(this);
            return null;
        }

        /// <summary>
        /// Finds the top-level entity created by the same import action as the component by
        /// scanning only the root assembly's direct instances. The first match wins; when nothing
        /// matches, a warning is logged and null is returned.
        /// </summary>
        private ICadDagComponent GetRootComponent(ICadDagComponent component)
        {
            foreach (ICadInstance instance in component.OwnerCadDoc.GetProduct().RootAssembly.Instances)
            {
                if (instance.ReferencedEntity.ActionId == component.ActionId)
                {
                    ICadDagComponent instanceReferencedEntity = instance.ReferencedEntity;
                    GC.KeepAlive(this);
                    return instanceReferencedEntity;
                }
            }
            logger.LogWarning("GetRootComponent returning nullptr for \"{component->PublishedName}\"", new object[]{ component.PublishedName });
            GC.KeepAlive(this);
            return null;
        }

        /// <summary>
        /// Parts return their stored box. Any other entity is treated as an assembly, and its box
        /// is the union of its children's boxes, computed recursively. An assembly with no
        /// instances gives an empty new box.
        /// </summary>
        private BBox GetBBox(ICadDagComponent component)
        {
            if (component.TypeOfEntity == EntityType.ePart)
            {
                BBox partBbox = ((ICadPart)(object)component).BBox;
                GC.KeepAlive(this);
                return partBbox;
            }
            else
            {
                BBox bbox = new BBox();
                // Every non-part entity reaches this cast, so the component must be an assembly
                // here.
                foreach (ICadInstance instance in ((ICadAssembly)(object)component).Instances)
                {
                    BBox instanceBbox = GetBBox(instance.ReferencedEntity);
                    bbox.Add(instanceBbox);
                }
                GC.KeepAlive(this);
                return bbox;
            }
        }

        /// <summary>
        /// Unions the visual boxes of the GD&amp;T annotations that the view shows. Fingerprints of
        /// other kinds are skipped, and fingerprints whose annotation cannot be found on the owner
        /// add nothing.
        /// </summary>
        private BBox IncludeVisibleAnnotsInBBox(INamedView view, BBox modelBbox)
        {
            BBox annotBbox = new BBox();

            // Regular GD&Ts/Datums/Labels
            foreach (var fingerprint in view.EntitiesToShow)
            {
                if (!(fingerprint is TemporaryGdtFingerprint) )
                {
                    continue;
                }

                var temporaryGdtFp = (TemporaryGdtFingerprint)fingerprint;
                var gdt = FindGdtAnnotationByFingerprint(view.OwnerComponent, temporaryGdtFp);

                if (gdt != null)
                {
                    annotBbox.Add(gdt.VisualRepresentation.GetBBox());
                }
            }

            // No annotations in the view, so fall back to using the model for the annotation bbox.
            if (annotBbox.IsEmpty())
            {
                annotBbox.Add(modelBbox);
            }

            GC.KeepAlive(this);
            return annotBbox;
        }

        /// <summary>
        /// Returns the font that is on top after popping. For example, after one push the first pop
        /// removes the pushed font and returns the default; a second pop logs a warning, removes
        /// nothing and still returns the default.
        /// </summary>
        private VisualFont PopVisualFont()
        {
            if (fontStack.Count > 1)
            {
                fontStack.RemoveRange(fontStack.Count - 1, 1);
            }
            else
            {
                logger.LogWarning("Tried to remove default font from stack! More pops than pushes...", new object[]{ });
            }

            var font = fontStack[fontStack.Count - 1];
            GC.KeepAlive(this);
            return font;
        }

        /// <summary>
        /// The result always holds two ids, [-999, instanceId]. ReplaceWildcardInstances recognises
        /// this shape by its length of two and its negative first id, and leaves it unchanged.
        /// </summary>
        private CadDocBreadCrumbPath GetInstanceWildcardBreadCrumbPath(int instanceId)
        {
            CadDocBreadCrumbPath crumb = new CadDocBreadCrumbPath();

            // 1. add -999 to indicate wildcard
            crumb.AddId(-999);

            // 2. add the instance Id
            crumb.AddId(instanceId);

            GC.KeepAlive(this);
            return crumb;
        }

        /// <summary>
        /// True when any direct instance of the root assembly references this assembly by id. The
        /// loop continues after a match, but the OR keeps the result true once it is set.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        private bool IsTopLevelAssembly(ICadAssembly assembly)
        {
            bool isTopLevelComponent = false;

            foreach (var instance in cadDoc.GetProduct().RootAssembly.Instances)
            {
                isTopLevelComponent = isTopLevelComponent || (instance.ReferencedEntity.Id == assembly.Id);
            }

            GC.KeepAlive(this);
            return isTopLevelComponent;
        }

        // Replaces CATIA internal feature names with their display names.
        private string FixupNames(string inputName)
        {
            // Replacements run in this order over the whole string, so every occurrence of each
            // internal name is replaced, including occurrences inside longer names.
            string returnName = inputName.Replace("CATCompPlyMapSectionGroup", "3D Section");
            returnName = returnName.Replace("CATCompExtendedRosette", "Rosette");
            returnName = returnName.Replace("CATCoParametersFeatName", "Composites Parameters");
            returnName = returnName.Replace("CATCoEOPGroupFeatName", "EOPs");
            returnName = returnName.Replace("CATCoStdContourFeatName", "Contour");
            returnName = returnName.Replace("CompLimitContourFeatName", "Limit Contour");
            GC.KeepAlive(this);
            return returnName;
        }

        /// <summary>
        /// Walks a separator-delimited path down from component, matching each middle segment
        /// against the names of child instances that reference assemblies, and returns the
        /// assemblies passed, top first. The first segment is skipped and the last is taken as the
        /// leaf. Example: 'Top|Set1|Set2|Pad' split on '|' visits 'Set1' and then 'Set2' and
        /// returns their two assemblies. A path with two or fewer segments returns an empty list.
        /// </summary>
        private List<ICadAssembly> GetAncestors(ICadAssembly component, string path, [MarshalAs(UnmanagedType.U1)] bool buildNew, ushort nameSplitter)
        {
            List<ICadAssembly> ancestors = new List<ICadAssembly>();
            ICadAssembly nextAssy = component;

            // we'll always have a part as the last element, so build and store any assemblies...
            string[] ancestorNames = path.Split((char)nameSplitter);
            for (int i = 1; i < ancestorNames.Length - 1; ++i)
            {
                // Segment text after the triangleSplitter character is dropped, and internal names
                // are mapped to display names before matching. Matching therefore uses the same
                // names that created geosets are given.
                string name = FixupNames(SubstringTo(ancestorNames[i], triangleSplitter));
                ICadInstance instance = null;

                foreach (ICadInstance childInstance in nextAssy.Instances)
                {
                    if ((childInstance.ReferencedAssembly != null) && (childInstance.Name == name))
                    {
                        instance = childInstance;
                        break;
                    }
                }

                // With buildNew false, a missing segment aborts the walk with null. With buildNew
                // true, a visible geoset assembly and instance are created under the current
                // assembly, and the walk continues into it.
                if (instance == null)
                {
                    if (!buildNew)
                    {
                        GC.KeepAlive(this);
                        return null;
                    }
                    instance = CreateGeoSetAssemblyAndInstance(nextAssy, name, false);
                }

                nextAssy = instance.ReferencedAssembly;
                ancestors.Add(nextAssy);
            }

            GC.KeepAlive(this);
            return ancestors;
        }

        /// <summary>
        /// Returns the last segment, cut at the last triangleSplitter when that lies inside it.
        /// Example with '/' as separator: 'Top/Sub/Pad.1' starts at index 8 and has no
        /// triangleSplitter, so the length becomes 13 − 8 = 5 and 'Pad.1' is returned. A path
        /// without a separator starts at 0.
        /// </summary>
        private string ComponentNameFromPath(string path, ushort nameSplitter)
        {
            int compoNameStartPos = path.LastIndexOf((char)nameSplitter) + 1;

            // When the last triangleSplitter lies before the name start, or is absent (−1), the
            // name runs to the end of the path instead.
            int compoNameLength = path.LastIndexOf((char)triangleSplitter) - compoNameStartPos;
            if (path.LastIndexOf((char)triangleSplitter) < compoNameStartPos)
                compoNameLength = path.Length - compoNameStartPos;

            string compoName = path.Substring(compoNameStartPos, compoNameLength);
            GC.KeepAlive(this);
            return compoName;
        }

        /// <summary>
        /// Depth-first search of the assembly tree below component for an instance with the same
        /// id. Parts and other non-assembly components have no children and give false, and the
        /// component's own instance is not counted.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        private bool IsInstanceAChildOfComponent(ICadInstance targetInstance, ICadDagComponent  component)
        {
            if (component is ICadAssembly)
            {
                var assy = (ICadAssembly)component;

                foreach (var instance in assy.Instances)
                {
                    if (targetInstance.Id == instance.Id)
                    {
                        GC.KeepAlive(this);
                        return true;
                    }
                    if (IsInstanceAChildOfComponent(targetInstance, instance.ReferencedEntity))
                    {
                        GC.KeepAlive(this);
                        return true;
                    }
                }
            }

            GC.KeepAlive(this);
            return false;
        }

        /// <summary>
        /// Creates an empty assembly and an instance that references it. Both are named name,
        /// stamped with the current import action id and registered with the given visibility. The
        /// instance is then attached to parent and returned; callers continue through its
        /// ReferencedAssembly.
        /// </summary>
        private ICadInstance CreateGeoSetAssemblyAndInstance(ICadAssembly parent, string name, [MarshalAs(UnmanagedType.U1)] bool isHidden)
        {
            var geoSetAssembly = parent.OwnerCadDoc.GetProduct().CreateCadAssembly();


            geoSetAssembly.Name = name;
            geoSetAssembly.PublishedName = name;
            geoSetAssembly.ActionId = importActionId;
            // Both entities are new, so the Add inside SetVisibility does not collide.
            SetVisibility(geoSetAssembly, isHidden ? false : true);

            var geoSetInstance = parent.OwnerCadDoc.GetProduct().CreateCadInstance();
            geoSetInstance.ReferencedEntity = geoSetAssembly;
            geoSetInstance.Name = name;
            geoSetInstance.PublishedName = name;
            geoSetInstance.ActionId = geoSetAssembly.ActionId;
            SetVisibility(geoSetInstance, isHidden ? false : true);

            parent.AddInstance(geoSetInstance);

            GC.KeepAlive(this);
            return geoSetInstance;
        }

        /// <summary>
        /// Given the root's instance count from before an import, returns the first instance past
        /// that count after removing it from both the root assembly and the product. With no new
        /// instance it returns null. With several, the error is logged, only the first is detached
        /// and the rest stay in place.
        /// </summary>
        private ICadInstance DetachNewV4Instance(ICadDocument cadDoc, int oldInstanceCount)
        {
            //just log if there's more than one new instances... 
            if (cadDoc.GetProduct().RootAssembly.InstanceCount - oldInstanceCount > 1)
            {
                logger.LogError("Error - multiple V4 instances", new object[]{ });
            }

            //iterate to the new instance, detach it from the product and root assembly , and return it...
            int instanceIndex = 0;
            // The return directly follows the removals, so the enumeration is never advanced over
            // the changed collection.
            foreach (var instance in cadDoc.GetProduct().RootAssembly.Instances)
            {
                instanceIndex++;

                // Enumeration position, not instance id, decides which instances count as new, so
                // new instances must be enumerated after the older ones.
                if (instanceIndex <= oldInstanceCount)
                {
                    continue;
                }

                cadDoc.GetProduct().RootAssembly.RemoveInstance(instance);
                cadDoc.GetProduct().RemoveInstance(instance);
                GC.KeepAlive(this);
                return instance;
            }
            GC.KeepAlive(this);
            return null;
        }

        /// <summary>
        /// Works like AssemblePartForMesh but creates the part itself, names both the part and the
        /// instance after the body, and registers both with the given hidden state. It returns the
        /// part rather than the instance.
        /// </summary>
        private ICadPart AssemblePartForBodyMesh(ICadAssembly assembly, IPartMesh mesh, string bodyName, [MarshalAs(UnmanagedType.U1)] bool isHidden)
        {
            ICadPart blankPart = cadDoc.GetProduct().CreateCadPart();
            blankPart.IsPartActuallyABody = true;
            blankPart.Name = string.Copy(bodyName);
            blankPart.ResetPublishedName(string.Copy(bodyName));
            blankPart.ActionId = assembly.ActionId;
            SetVisibility(blankPart, isHidden ? false : true);

            AddMeshToPart(mesh, blankPart);

            ICadInstance instance = cadDoc.GetProduct().CreateCadInstance();
            instance.SetTransform(new Matrix4x4());
            instance.Name = string.Copy(bodyName);
            instance.ResetPublishedName(string.Copy(bodyName));
            instance.ReferencedEntity = blankPart;
            instance.ActionId = assembly.ActionId;
            SetVisibility(instance, isHidden ? false : true);

            assembly.AddInstance(instance);
            GC.KeepAlive(this);
            return blankPart;
        }

        /// <summary>
        /// Builds an axis geometry on the component from a straight edge's points. When
        /// GetStraightEdgePoints yields null, it returns null and creates nothing. Only the first
        /// two points are used, and Scale2AxisPoints stretches them to span the component's box
        /// before the axis is made.
        /// </summary>
        private unsafe ICadSupplementalGeometry CreateReferenceAxis(ICadDagComponent component, CATListPtrCATCell* edgeList, CGMTessBody* tessBody)
        {
            var pts = GetStraightEdgePoints(edgeList, tessBody);
            if (pts == null)
            {
                return null;
            }

            var axis = component.CreateCadGeometry(null, SupplementalGeometryType.eAxis);
            component.AddGeometry(axis);
            // The box comes from GetBBox, so the axis length follows the part's box or the union
            // of the assembly's children.
            pts = Scale2AxisPoints(pts, GetBBox(component));
            axis.CreateDatumAxis(pts[0], pts[1]);
            GC.KeepAlive(this);
            return axis;
        }

        /// <summary>
        /// Uses points 0, 2, 4 and 6 of the edge points as the four corners, so the list needs at
        /// least seven entries. The datum plane is made from those corners after reordering and
        /// scaling with size 1.0. Its visual is then fixed to catiaPlaneSizeInPixels on screen
        /// around the centre of the original corners.
        /// </summary>
        private unsafe ICadSupplementalGeometry CreateReferencePlane(ICadDagComponent component, CATListPtrCATCell* edgeList, CGMTessBody* tessBody)
        {
            var pts = GetStraightEdgePoints(edgeList, tessBody);
            if (pts == null)
            {
                return null;
            }

            Vector3d[] ptsFour = new Vector3d[4];
            ptsFour[0] = pts[0];
            ptsFour[1] = pts[2];
            ptsFour[2] = pts[4];
            ptsFour[3] = pts[6];

            var plane = component.CreateCadGeometry(null, SupplementalGeometryType.ePlane);
            component.AddGeometry(plane);
            plane.CreateDatumPlane(SortAndScale4PlanePoints(ptsFour, 1.0));

            IPrimitives prims = plane.VisualRepresentation;
            prims.MakeFixedSize(Vector3d.Average(ptsFour), catiaPlaneSizeInPixels);

            GC.KeepAlive(this);
            return plane;
        }

        /// <summary>
        /// Returns the text before the first endChar, or the whole string when endChar is absent.
        /// Example: 'Pad.1!x' with '!' gives 'Pad.1'.
        /// </summary>
        private string SubstringTo(string str, ushort endChar)
        {
            int endId = str.IndexOf((char)endChar);
            if (endId < 0)
            {
                endId = str.Length;
            }

            string ret = str.Substring(0, endId);
            GC.KeepAlive(this);
            return ret;
        }

        /// <summary>
        /// Example: 'a!b!c' with '!' gives 'a!b'. Without endChar, the input is returned.
        /// </summary>
        private string SubstringToLastOf(string str, ushort endChar)
        {
            int endId = str.LastIndexOf((char)endChar);
            if (endId < 0)
            {
                GC.KeepAlive(this);
                return str;
            }

            string ret = str.Substring(0, endId);
            GC.KeepAlive(this);
            return ret;
        }

        /// <summary>
        /// Example: 'a!b!c' gives 'c'. Without endChar, or with a trailing endChar, the result is
        /// an empty string.
        /// </summary>
        private string SubstringFromLastOf(string str, ushort endChar)
        {
            int endId = str.LastIndexOf((char)endChar);
            if (endId < 0)
            {
                GC.KeepAlive(this);
                return "";
            }

            string ret = str.Substring(endId + 1);
            GC.KeepAlive(this);
            return ret;
        }

        /// <summary>
        /// Example: 'a!b!c' gives 'b!c'. Without endChar, the input is returned unchanged.
        /// </summary>
        private string SubstringFromFirstOf(string str, ushort endChar)
        {
            int endId = str.IndexOf((char)endChar);
            if (endId < 0)
            {
                GC.KeepAlive(this);
                return str;
            }

            string ret = str.Substring(endId + 1);
            GC.KeepAlive(this);
            return ret;
        }

        // Project the mid-point of the BBox onto the axis then scale out by axis-size.
        private Vector3d[] Scale2AxisPoints(Vector3d[] pts, BBox bbox)
        {
            Vector3d[] axisPts = new Vector3d[2];

            // Worked example: points (0,0,0) and (2,0,0), a projected centre of (5,0,0) and a
            // spread of 10 give axisSize 11. The direction (1,0,0) is scaled to 5.5, so the output
            // points are (−0.5,0,0) and (10.5,0,0).
            var axis = new Axis(pts[0], pts[1]);

            // The box centre projected onto the line through the two points becomes the midpoint
            // of the new axis.
            var offset = axis.ProjectPointOntoAxis(bbox.Center());

            // Extend the axis by 1.1 times the spread of the part's bounding box on the axis.
            var axisSize = axis.CalculateBoxSpreadOnAxis(bbox) * 1.1;

            // Both points are on the axis - use them as the direction.
            var axisDirection = new Vector3d(pts[0], pts[1]).Normalize();

            // Half in each direction.
            axisDirection.ScaleInPlace(axisSize * 0.5);

            // Extend down axis with this offset.
            var p1 = offset.Subtract(axisDirection);
            axisPts[0] = p1;

            // Extend the other way.
            var p2 = offset.Add(axisDirection);
            axisPts[1] = p2;

            GC.KeepAlive(this);
            return axisPts;
        }

        // Assume the plane points are the corners of a square and order them
        // for the outputted quad accordingly.
        //
        //      p4 ------------ p3
        //      |              |
        //      |              |
        //      |              |
        //      p1--------------p2
        //
        private Vector3d[] SortAndScale4PlanePoints(Vector3d[] pts, double size)
        {
            Vector3d p1 = pts[0];
            Vector3d p2 = pts[1];
            Vector3d p3 = pts[2];
            Vector3d p4 = pts[3];

            Vector3d v2 = new Vector3d(p1, p2);
            Vector3d diagonal = new Vector3d(p1, p3);

            Vector3d normal = v2.Cross(new Vector3d(p2, p3)).NormalizeInPlace();
            bool valPlanar = diagonal.Cross(new Vector3d(p3, p4)).IsParallel(normal);
            GC.KeepAlive(this);

            if (!valPlanar)
            {
                bool v2Tov3Planar = v2.Cross(new Vector3d(p2, p4)).IsParallel(normal);
                GC.KeepAlive(this);
                if (v2Tov3Planar)
                {
                    // there is a crossing edge, use the ordering
                    // [1, 2, 4, 3]
                    Swap(ref p3, ref p4);
                }
                else
                {
                    // there is a crossing edge, use the ordering
                    // [4, 2, 3, 1]
                    Swap(ref p1, ref p4);
                }
            }

            // Move each corner out from the center of the points, along the direction
            // to that corner, by the desired size.
            Vector3d[] tmp = new Vector3d[4];
            tmp[0] = p1;
            tmp[1] = p2;
            tmp[2] = p3;
            tmp[3] = p4;

            // The centre is the average of the reordered points; reordering does not change an
            // average.
            Vector3d center = Vector3d.Average(tmp);

            Vector3d v1 = new Vector3d(center, p1).Normalize();

            double scaling = size / 1.4142135623730951;

            Vector3d placement = center.Add(v1.Scale(scaling));
            tmp[0] = placement;

            Vector3d v = new Vector3d(center, p2).Normalize();

            placement = center.Add(v.Scale(scaling));
            tmp[1] = placement;

            Vector3d v3 = new Vector3d(center, p3).Normalize();

            placement = center.Add(v3.Scale(scaling));
            tmp[2] = placement;

            Vector3d v4 = new Vector3d(center, p4).Normalize();

            placement = center.Add(v4.Scale(scaling));
            tmp[3] = placement;

            GC.KeepAlive(this);
            return tmp;
        }

        /// <summary>
        /// True when the cross product of the two vectors is parallel to n, the same test that
        /// SortAndScale4PlanePoints writes inline.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        private bool AreVectorsAlignedWithNormal(Vector3d v1, Vector3d v2, Vector3d n)
        {
            bool res = v1.Cross(v2).IsParallel(n);
            GC.KeepAlive(this);
            return res;
        }

        /// <summary>
        /// Returns a new list holding only the product views created by the current import action.
        /// Callers can therefore remove views from their owners while iterating it.
        /// </summary>
        private List<INamedView> GetImportedViews()
        {
            var views = new List<INamedView>();
            foreach (var v in cadDoc.GetProduct().ImportedViews)
            {
                int importActId = importActionId;
                if (v.ActionId == importActId)
                {
                    views.Add(v);
                }
            }
            GC.KeepAlive(this);
            return views;
        }

        /// <summary>
        /// Reads the imported 'Spec Tree Node Type' attribute. FixUpViewGeometry and FixUpViews
        /// compare the result with 'View'; a missing attribute gives 'Unknown', which those checks
        /// treat as a capture.
        /// </summary>
        private string OriginalViewType(INamedView view)
        {
            var catiaTag = GraphicalInteropUtil.GetImportedAttribute("Spec Tree Node Type", view);
            if (catiaTag != null)
            {
                GC.KeepAlive(this);
                return (string)catiaTag;
            }
            return "Unknown";
        }

        /// <summary>
        /// Scans every instance in the product, not only those under component, and adds a wildcard
        /// occurrence fingerprint for each shown instance. Construction-geometry part instances are
        /// skipped, and with skipChildren so are instances below component. An instance counts when
        /// neither it nor any ancestor is hidden and either its whole subtree is visible or
        /// IsPartiallyVisible reports true; the fingerprint records which case applied.
        /// </summary>
        private void AddAllNonConstructionGeometry(ICadDagComponent component, List<ICoreFingerprint> resolvedFps, [MarshalAs(UnmanagedType.U1)] bool skipChildren)
        {
            foreach (var instance in component.OwnerCadDoc.GetProduct().Instances)
            {
                bool isChild = IsInstanceAChildOfComponent(instance, component);
                
                // Only instances that reference a part can be construction geometry; the flag is
                // read from the part's imported attributes.
                bool isConstructionGeo = (instance.ReferencedPart != null) && GraphicalInteropUtil.GetImportedBool("isConstructionGeometry", instance.ReferencedPart);

                if ((isChild && skipChildren) || isConstructionGeo)
                {
                    continue;
                }

                var isInstanceOrParentHidden = IsInstanceOrAnyParentHidden(instance);
                bool isWholeTreeInstanceVisible = !isInstanceOrParentHidden && IsInstanceAndAllChildrenVisible(instance);
                // Partial visibility is tested only when the whole tree is not visible, so the two
                // flags are never both true.
                bool isPartiallyVisible = !isInstanceOrParentHidden && !isWholeTreeInstanceVisible && IsPartiallyVisible(instance);

                if (!isWholeTreeInstanceVisible && !isPartiallyVisible)
                {
                    continue;
                }

                // ReplaceWildcardInstances skips paths of this two-id shape, so these fingerprints
                // keep their [-999, id] form.
                var instanceFp = new TemporaryOccurrencesFingerprint(GetInstanceWildcardBreadCrumbPath(instance.Id), isPartiallyVisible);
                resolvedFps.Add(instanceFp);
            }
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Recursive check. The instance itself must be visible. A part instance whose part has a
        /// map entry takes that entry's value. An assembly instance fails when its assembly is
        /// explicitly hidden or any child instance fails. Parts without an entry count as visible.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        private bool IsInstanceAndAllChildrenVisible(ICadInstance instance)
        {
            if (!IsVisible(instance))
            {
                return false;
            }

            if (instance.ReferencedPart != null)
            {
                if (entityVisibilityMap.ContainsKey(instance.ReferencedPart))
                {
                    bool containsValue = entityVisibilityMap[instance.ReferencedPart];
                    GC.KeepAlive(this);
                    return containsValue;
                }
            }

            if (instance.ReferencedAssembly != null)
            {
                if (entityVisibilityMap.ContainsKey(instance.ReferencedAssembly) && !entityVisibilityMap[instance.ReferencedAssembly])
                {
                    GC.KeepAlive(this);
                    return false;
                }

                foreach (var childInstance in instance.ReferencedAssembly.Instances)
                {
                    bool allChildrenVisible = IsInstanceAndAllChildrenVisible(childInstance);
                    if (!allChildrenVisible)
                    {
                        GC.KeepAlive(this);
                        return false;
                    }
                }
            }

            GC.KeepAlive(this);
            return true;
        }

        /// <summary>
        /// Walks up through FindParentInstance until it returns null, giving true at the first
        /// invisible instance. Reaching the top logs a warning each time, because
        /// FindParentInstance warns whenever it finds no parent.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        private bool IsInstanceOrAnyParentHidden(ICadInstance instance)
        {
            if (!IsVisible(instance))
            {
                return true;
            }

            var parentInstance = FindParentInstance(instance);
            while (parentInstance != null)
            {
                if (!IsVisible(parentInstance))
                {
                    return true;
                }

                parentInstance = FindParentInstance(parentInstance);
            }
            return false;
        }

        /// <summary>
        /// Returns the entity's stored visibility flag, or false when it has no entry.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        private bool IsPartiallyVisible(ICadEntity instance)
        {
            if (!entityVisibilityMap.ContainsKey(instance))
            {
                GC.KeepAlive(this);
                return false;
            }
            bool isPartialVisible = entityVisibilityMap[instance];
            GC.KeepAlive(this);
            return isPartialVisible;
        }

        /// <summary>
        /// Entities absent from entityVisibilityMap count as visible. For an assembly, the first
        /// child instance whose part is marked as a body decides, ahead of the assembly's own
        /// entry. Assemblies without such a child use their own entry.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        private bool IsVisible(ICadEntity instance)
        {
            if (instance.TypeOfEntity == EntityType.eAssembly)
            {
                // Bodies are an assembly containing a part that is marked as actually being a body;
                // use the visibility of that part.
                foreach (var child in ((ICadAssembly)(object)instance).Instances)
                {
                    if ((child.ReferencedPart != null) && (child.ReferencedPart.IsPartActuallyABody))
                    {
                        bool isChildVisible = IsVisible(child.ReferencedPart);
                        GC.KeepAlive(this);
                        return isChildVisible;
                    }
                }
            }

            if (!entityVisibilityMap.ContainsKey(instance))
            {
                GC.KeepAlive(this);
                return true;
            }
            bool isVisible = entityVisibilityMap[instance];
            GC.KeepAlive(this);
            return isVisible;
        }

        /// <summary>
        /// Turns the preference pattern into a regex by replacing '*' with a lazy '.*?'. Other
        /// characters keep their regex meaning, and the match is not anchored, so 'Sub*' matches
        /// any name containing 'Sub'. A null or empty pattern never matches. importPreferences must
        /// be assigned first, since the constructor leaves it null.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        private bool NameMatchesViewPromotionPattern(string publishedName)
        {
            if (string.IsNullOrEmpty(importPreferences.ViewPromotionPattern))
            {
                GC.KeepAlive(this);
                return false;
            }
            bool matched = new Regex(
                importPreferences.ViewPromotionPattern.Replace("*", ".*?")).IsMatch(publishedName);
            GC.KeepAlive(this);
            return matched;
        }

        /// <summary>
        /// Returns the smallest GetDepth among the occurrences of the view's owner. When the owner
        /// has no occurrences it returns 99999, which never equals the depth of 2 that FixUpViews
        /// looks for.
        /// </summary>
        private int GetOccurrenceDepth(INamedView view)
        {
            int minimumOccurrenceDepthOnView = 99999;
            foreach (var viewOccurrence in view.OwnerComponent.Occurrences)
            {
                if (minimumOccurrenceDepthOnView > viewOccurrence.GetDepth())
                {
                    minimumOccurrenceDepthOnView = viewOccurrence.GetDepth();
                }
            }
            GC.KeepAlive(this);
            return minimumOccurrenceDepthOnView;
        }

        // Components named SPAXFreeParts_<geoset name> have their geometry moved onto that geoset,
        // and are then removed.
        private void FixFreeParts()
        {
            // Components are collected first and removed after the loop, so the Components
            // sequence is not changed while it is being enumerated.
            string freePartPrefix = "SPAXFreeParts_";
            var freePartsToRemove = new List<ICadDagComponent>();
            foreach (var component in cadDoc.GetProduct().Components)
            {
                int id = importActionId;
                // Only components created by the current import are considered.
                if (component.ActionId != id)
                {
                    continue;
                }

                if (!component.Name.StartsWith(freePartPrefix))
                {
                    continue;
                }

                freePartsToRemove.Add(component);

                var assemblyName = component.Name.Substring(freePartPrefix.Length);

                // The target is the assembly named by the text after the prefix, within the
                // current import; for example, prefix plus 'Set1' moves the geometry onto the
                // assembly 'Set1'.
                var assembly = cadDoc.GetProduct().AssemblyByNameAndActionId(assemblyName, importActionId);

                foreach (var geometry in component.SupplementalGeometry)
                {
                    // Supplemental geometry is deep-copied with the target assembly as the new
                    // owner, so it outlives the removal below.
                    assembly.AddGeometry(geometry.DeepCopy(assembly, false));
                }

                if (component.TypeOfEntity == EntityType.eAssembly)
                {
                    // Each child instance's part mesh becomes a free-parts geometry on the target.
                    // The geometry's visual is the mesh converted to primitives, and it is named
                    // after the part.
                    foreach (var instance in ((ICadAssembly)(object)component).Instances)
                    {
                        IPartMesh mesh = instance.ReferencedPart.GetMesh();
                        var geo = assembly.CreateCadGeometry(null, SupplementalGeometryType.eFreeParts);
                        geo.PublishedName = instance.ReferencedPart.PublishedName;
                        geo.Name = geo.PublishedName;
                        geo.VisualRepresentation = mesh.ToPrimitives();
                        geo.ActionId = importActionId;
                        assembly.AddGeometry(geo);
                    }
                }
            }

            // remove all the free part components...
            foreach (var deadComponent in freePartsToRemove)
            {
                // A copy of the instance list is iterated because RemoveInstance changes the
                // product's instances.
                foreach (var instance in new List<ICadInstance>(cadDoc.GetProduct().Instances))
                {
                    if (instance.ReferencedEntity == deadComponent)
                    {
                        cadDoc.GetProduct().RemoveInstance(instance);

                        // The instance is also detached from its containing assembly, so no
                        // assembly keeps referring to it.
                        var parentInstance = instance.ContainerAssembly;
                        if (parentInstance != null)
                        {
                            parentInstance.RemoveInstance(instance);
                        }
                    }
                }

                if (deadComponent.TypeOfEntity == EntityType.eAssembly)
                {
                    var deadAssembly = (ICadAssembly)deadComponent;
                    if (deadAssembly != null)
                    {
                        cadDoc.GetProduct().RemoveAssembly(deadAssembly);
                    }
                }
                else if (deadComponent.TypeOfEntity == EntityType.ePart)
                {
                    var deadPart = (ICadPart)deadComponent;
                    if (deadPart != null)
                    {
                        cadDoc.GetProduct().RemovePart(deadPart);
                    }
                }
            }
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Validates the camera, repairs it if needed, clears unusable clipping planes and refits
        /// the camera. needsFit is decided before any repair. A fit happens when the view or up
        /// vector was unusable, the window size is negative, or the view is not of type 'View', so
        /// captures are always refitted. An up vector parallel or anti-parallel to the view
        /// direction is replaced by any orthogonal one.
        /// </summary>
        private void FixUpViewGeometry(INamedView view, BBox modelBoundingBox)
        {
            bool validView = GraphicalInteropUtil.IsUsableVector(view.ViewDirection);
            bool validUp = GraphicalInteropUtil.IsUsableVector(view.UpVector);
            if (validView)
            {
                if (validUp)
                {
                    validUp = !view.ViewDirection.IsParallelOrAntiParallel(view.UpVector);
                }
                if (!validUp)
                {
                    view.UpVector = view.ViewDirection.AnyOrthogonalVector();
                    validUp = GraphicalInteropUtil.IsUsableVector(view.UpVector);
                }
            }
            bool needsFit = !(validView && validUp && !(view.WindowSize < 0) && OriginalViewType(view) != "View");
            if (!validUp || !validView)
            {
                logger.LogWarning("Warning: bad camera in view {view->PublishedName}", new object[]{ view.PublishedName });
                // The default camera fits the model box. needsFit is already true in this case, so
                // the camera is fitted again below, to the annotation box.
                SetDefaultCameraView(view, modelBoundingBox);
            }

            bool detectedBadClippingData = false;
            // A single unusable normal clears all clipping planes of the view, not only the bad
            // one.
            foreach (var plane in view.ClippingPlanes)
            {
                if (!GraphicalInteropUtil.IsUsableVector(plane.NormalVector))
                {
                    detectedBadClippingData = true;
                }
            }
            if (detectedBadClippingData)
            {
                logger.LogWarning("Warning: bad clipping plane in view {view->PublishedName}", new object[]{ view.PublishedName });
                view.ClearClippingPlanes();
            }

            // fix clipping (must do this before calling CameraFitToBbox)
            if (view.Projection == EViewProjectionMode.ePerspective)
            {
                view.AdjustCameraToAvoidClipping(modelBoundingBox);
            }

            if (needsFit)
            {
                // The fit box is the union of the annotations the view shows, or the model box
                // when it shows none.
                var bbox = IncludeVisibleAnnotsInBBox(view, modelBoundingBox);

                view.CameraFitToBbox(bbox);
            }

            GC.KeepAlive(this);
        }

        /// <summary>
        /// Makes two passes over this import's views. The first repairs each view's camera and
        /// shown entities against the whole model's box; the second promotes views.
        /// GetImportedViews is called again for the second pass, so it sees the views as they are
        /// after the first. A missing root assembly logs an error and stops before either pass.
        /// </summary>
        private void FixUpViews([MarshalAs(UnmanagedType.U1)] bool isCatProductImport)
        {
            if (cadDoc.GetProduct().RootAssembly == null)
            {
                logger.LogError("RootAssembly is nullptr, returning.", new object[]{ });
                GC.KeepAlive(this);
                return;
            }

            BBox modelBoundingBox = cadDoc.GetProduct().RootAssembly.CalculateBoundingBox(true);

            foreach (var view in GetImportedViews())
            {
                FixUpViewGeometry(view, modelBoundingBox);
                PostProcessView(view, isCatProductImport);
            }

            foreach (var view in GetImportedViews())
            {
                // Views whose owner's published name does not match the promotion pattern stay as
                // they are.
                if (!NameMatchesViewPromotionPattern(view.OwnerComponent.PublishedName))
                {
                    continue;
                }
                bool removeOriginalView;

                var occurrenceDepth = GetOccurrenceDepth(view);
                // Views whose owner occurs at depth 2 are copied to the parent component. Other
                // owners are not promoted and keep their original view.
                if (occurrenceDepth == 2)
                {
                    PromoteViewToParentComponent(view);
                }

                // Only depth 2 owners, whose view was promoted, go on to the removal check.
                if (occurrenceDepth != 2)
                {
                    continue;
                }

                // For 'View' types, the view-scope preference decides whether the original is
                // removed; for all other types, the capture-scope preference decides. Only
                // eIncludeWithComponent removes it.
                if (OriginalViewType(view) == "View")
                {
                    removeOriginalView = importPreferences.CatiaViewImportScope == EScope.eIncludeWithComponent;
                }
                else
                {
                    // Capture
                    removeOriginalView = importPreferences.CatiaCaptureImportScope == EScope.eIncludeWithComponent;
                }

                if (removeOriginalView)
                {
                    // The loop iterates the separate list from GetImportedViews, so removing the
                    // view from its owner does not alter the sequence being enumerated.
                    view.OwnerComponent.RemoveView(view);
                }
            }
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Runs the view repairs and then the annotation association rework. Both filter by
        /// importActionId, so that id must be set before calling.
        /// </summary>
        private void FixViewsAndAssociations([MarshalAs(UnmanagedType.U1)] bool isCatProductImport)
        {
            FixUpViews(isCatProductImport);   
            RevisitPmiFaceAssociationsToReferenceTheAssembledParts();        
        }

        /// <summary>
        /// Collects occurrence fingerprints to add, resolves wildcard ids in the fingerprints the
        /// view already shows, removes the replaced ones and then adds the new ones. With
        /// isCatProductImport, a further scan runs with skipChildren true, which leaves out
        /// instances below the owner component.
        /// </summary>
        private void PostProcessView(INamedView view, [MarshalAs(UnmanagedType.U1)] bool isCatProductImport)
        {
            var additionalFps = new List<ICoreFingerprint>();

            // Don't do this if the view specifies bodies and geometry explicitly.
            bool manageBodies = GraphicalInteropUtil.GetImportedBool("ManageBodies", view);
            bool manageGeo = GraphicalInteropUtil.GetImportedBool("ManageGeo", view);
            if (!manageBodies && !manageGeo)
            {
                // Add all non-construction geometry to the view.
                AddAllNonConstructionGeometry(view.OwnerComponent, additionalFps, false);
            }

            if (isCatProductImport)
            {
                AddAllNonConstructionGeometry(view.OwnerComponent, additionalFps, isCatProductImport);
            }

            // Wildcard instance ids (-999) in the view's fingerprints are replaced by the real instance ids.
            List<ICoreFingerprint> deadDummyFps = new List<ICoreFingerprint>();
            // Both lists are filled here: resolved fingerprints are appended to additionalFps
            // after those just collected, and each replaced fingerprint goes into deadDummyFps.
            ReplaceWildcardInstances(view, additionalFps, deadDummyFps);

            // Removing and adding happen here, after ReplaceWildcardInstances has finished
            // enumerating EntitiesToShow.
            foreach (var deadDummyFp in deadDummyFps)
            {
                view.RemoveEntityToShow(deadDummyFp);
            }

            foreach (var fp in additionalFps)
            {
                view.AddEntityToShow(fp);
            }

            logger.LogDebug("Finished PostProcessView for {view->PublishedName} which now has {view->EntitiesToShowCount} entities.", new object[]{ view.PublishedName, (object)view.EntitiesToShowCount });
            GC.KeepAlive(this);
        }

        /// <summary>
        /// For each occurrence fingerprint with -999 after its first id, builds a new path in which
        /// the wildcard is replaced by the ids of the instances that reference the entity named by
        /// the following id, taken from the assembly named by the preceding id. Example: [10, -999,
        /// 42], where assembly 10 holds instance 77 of entity 42, becomes [10, 77, 42]. Several
        /// matches append all their ids in a row; with no match, the wildcard is dropped.
        /// </summary>
        private void ReplaceWildcardInstances(INamedView view, List<ICoreFingerprint> resolvedFps, List<ICoreFingerprint> deadDummyFps)
        {
            // FP = Fingerprint:  a way of identifying a node in a document in a persistent way
            foreach (var entityFp in view.EntitiesToShow)
            {
                var instanceFp = entityFp as TemporaryOccurrencesFingerprint;
                if (instanceFp == null)
                {
                    continue;
                }

                // skip paths that are already a wildcard instance/entity pair
                if ((instanceFp.BreadCrumbPath.Path.Count == 2) && (instanceFp.BreadCrumbPath.Path[0] < 0))
                {
                    continue;
                }

                var fp = new CadDocBreadCrumbPath();

                // Start with the instance
                var idCount = instanceFp.BreadCrumbPath.Path;
                // The first id is copied as it is, even when it is -999 itself; only later
                // positions are resolved.
                fp.AddId(idCount[0]);

                bool foundidMinut = false;

                // Reading from 2nd instance...
                for (int i = 1; i < instanceFp.BreadCrumbPath.Path.Count; ++i)
                {
                    int id = instanceFp.BreadCrumbPath.Path[i];

                    // Process Regular Instances...
                    if (id != -999)
                    {
                        fp.AddId(id);
                        continue;
                    }
                    // Process Wildcard instance ids
                    foundidMinut = true;
                    int parentInstanceId = instanceFp.BreadCrumbPath.Path[i - 1];
                    int referencedEntityId = instanceFp.BreadCrumbPath.Path[i + 1];

                    // The id before the wildcard is looked up across the whole product and read as
                    // an assembly.
                    ICadAssembly assy = view.OwnerCadDoc.GetProduct().EntityById(parentInstanceId) as ICadAssembly;
                    foreach (var instance in assy.Instances)
                    {
                         if (instance.ReferencedEntity.Id == referencedEntityId)
                        {
                            fp.AddId(instance.Id);
                        }
                    }
                }

                // Fingerprints without a wildcard are left in the view untouched.
                if (foundidMinut)
                {
                    deadDummyFps.Add(instanceFp);
                    resolvedFps.Add(new TemporaryOccurrencesFingerprint(fp));
                }
            }
            GC.KeepAlive(this);
        }

        /// <summary>
        /// For this import's annotations, replaces each face association that no longer resolves
        /// with associations to matching faces in the assembled part instances. The association's
        /// ParentId is looked up as an assembly, and every part instance below it that has a face
        /// with the persistent id is found. A new face id is built for each instance and kept only
        /// when the product can resolve it. Non-face associations, and ones that still resolve, are
        /// left alone.
        /// </summary>
        private void RevisitPmiFaceAssociationsToReferenceTheAssembledParts()
        {
            foreach (var gdt in cadDoc.GetProduct().GdtAnnotationsNotDeleted)
            {
                int id = importActionId;
                if (gdt.OwnerComponent.ActionId != id)
                {
                    continue;
                }

                // A copy is iterated because RemoveGdtAssociation and AddGdtAssociation change the
                // annotation's association list.
                var associations = new List<CoreEntityId>();
                associations.AddRange(gdt.GdtAssociations);

                foreach (var association in associations)
                {
                    if (association.EntityType != EntityType.eFace
                        || cadDoc.GetProduct().FindFaceByCoreEntityId(association) != null)
                    {
                        continue;
                    }

                    // The old association is removed first. If the assembly is missing, or no
                    // instance yields a resolvable face, the annotation ends up without it.
                    gdt.RemoveGdtAssociation(association);

                    var partAssembly = cadDoc.GetProduct().AssemblyById(association.ParentId);
                    if (partAssembly == null)
                    {
                        continue;
                    }

                    foreach (var instance in FindPartInstancesThatContainsFacePid(partAssembly, association.EntityId))
                    {
                        var crumbIds = new List<int>();
                        crumbIds.AddRange(association.OccurrenceBreadcrumb);
                        // A non-empty breadcrumb is extended by the instance and part ids; for
                        // example, [1, 5, 9] becomes [1, 5, 9, instance id, part id]. An empty
                        // breadcrumb stays empty.
                        if (crumbIds.Count > 0)
                        {
                            crumbIds.Add(instance.Id);
                            crumbIds.Add(instance.ReferencedPart.Id);
                        }

                        // The new id keeps the persistent face id but takes the instance's
                        // referenced part as its parent.
                        var faceId = new CoreEntityId(EntityType.eFace, association.EntityId, instance.ReferencedEntity.Id, crumbIds);
                        if (cadDoc.GetProduct().FindFaceByCoreEntityId(faceId) != null)
                        {
                            gdt.AddGdtAssociation(faceId);
                        }
                    }
                }
            }
            GC.KeepAlive(this);
        }

        private void Swap(ref Vector3d p1, ref Vector3d p2)
        {
            Vector3d tmp = p1;
            p1 = p2;
            p2 = tmp;
        }

        /// <summary>
        /// Finds the occurrence of the instance's referenced entity that belongs to this instance,
        /// and returns the instance of that occurrence's parent. When no occurrence matches, it
        /// logs a warning and returns null.
        /// </summary>
        private ICadInstance FindParentInstance(ICadInstance instance)
        {
            foreach (var occurrence in instance.ReferencedEntity.Occurrences)
            {
                if (occurrence.Instance.Id == instance.Id)
                {
                    ICadInstance parentInstance = ((ICadOccurrence)occurrence).Parent.Instance;
                    GC.KeepAlive(this);
                    return parentInstance;
                }
            }
            logger.LogWarning("FindParentInstance returning nullptr for instance named \"{instance->PublishedName}\"", new object[]{ instance.PublishedName });
            GC.KeepAlive(this);
            return null;
        }

        /// <summary>
        /// True when the separator occurs anywhere in the path.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        private bool IsNamePathWithSeperator(string path, ushort nameSplitter)
        {
            if (path.IndexOf((char)nameSplitter) < 0) // didn't find nameSplitter
            {
                GC.KeepAlive(this);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Returns the assembly that a path's leaf belongs under. This is component itself when the
        /// path has no separator or no middle segments; otherwise it is the deepest assembly that
        /// GetAncestors finds or builds. With buildNew false, a missing middle segment gives null.
        /// Example: 'Top|Set1|Pad' yields Set1's assembly.
        /// </summary>
        private ICadAssembly FindParent(ICadAssembly component, string path, [MarshalAs(UnmanagedType.U1)] bool buildNew, ushort nameSplitter)
        {
            if (path.IndexOf((char)nameSplitter) < 0) // didn't find nameSplitter
            {
                GC.KeepAlive(this);
                return component;
            }

            // This finds, and optionally builds, the parent assemblies along the path.
            var ancestors = GetAncestors(component, path, buildNew, nameSplitter);

            if (ancestors == null)
            {
                return null;
            }

            if (ancestors.Count == 0)
            {
                GC.KeepAlive(this);
                return component;
            }
            ICadAssembly upFoundAssembly = ancestors[ancestors.Count - 1];
            GC.KeepAlive(this);
            return upFoundAssembly;

        }

        // Finds the part instances below the assembly whose part has a face with the given persistent id.
        private List<ICadInstance> FindPartInstancesThatContainsFacePid(ICadAssembly catPartAssembly, int facePid)
        {
            List<ICadInstance> cadInstanceList = new List<ICadInstance>();
            foreach (var instance in catPartAssembly.Instances)
            {
                // An instance whose part has the face is listed and not searched further. Assembly
                // instances are searched recursively, so the result can hold several instances at
                // any depth.
                if (instance.ReferencedPart != null && instance.ReferencedPart.FindFaceByPid(facePid) != null)
                {
                    cadInstanceList.Add(instance);
                }
                //recursion
                else if (instance.ReferencedAssembly != null)
                {
                    cadInstanceList.AddRange(FindPartInstancesThatContainsFacePid(instance.ReferencedAssembly, facePid));
                }
            }
            GC.KeepAlive(this);
            return cadInstanceList;
        }

        /// <summary>
        /// Matches the fingerprint's GdtId against the SourceCadId of each annotation on this
        /// component only, not on its children. The first match wins; otherwise a warning is logged
        /// and null is returned.
        /// </summary>
        private ICadGdtAnnotation FindGdtAnnotationByFingerprint(ICadDagComponent component, TemporaryGdtFingerprint gdtFp)
        {
            foreach (var gdt in component.GdtAnnotations)
            {
                var annotationId = gdtFp.GdtId;
                if (gdt.SourceCadId == annotationId)
                {
                    GC.KeepAlive(this);
                    return gdt;
                }
            }
            logger.LogWarning("FindGdtAnnotationByFingerprint Missing name: {gdtFp->GdtId}", new object[]{ gdtFp.GdtId });
            GC.KeepAlive(this);
            return null;
        }

        /// <summary>
        /// Matches gdtID against Name with an ordinal, case-insensitive comparison.
        /// CreateNewGdtAnnotation stores the dictionary key as Name, so this finds annotations by
        /// that key.
        /// </summary>
        private ICadGdtAnnotation FindGdtAnnotationById(ICadDagComponent component, string gdtID)
        {
            foreach (var gdt in component.GdtAnnotations)
            {
                if (gdtID.Equals(gdt.Name, StringComparison.OrdinalIgnoreCase))
                {
                    GC.KeepAlive(this);
                    return gdt;
                }
            }
            logger.LogWarning("FindGdtAnnotationByID Missing gdtName: {gdtId}", new object[]{ gdtID });
            GC.KeepAlive(this);

            return null;
        }

        /// <summary>
        /// Case-insensitive match on PublishedName, made by upper-casing both sides with the
        /// invariant culture; the first match wins.
        /// </summary>
        private ICadGdtAnnotation GuessAtGdtAnnotationByPublishedName(ICadDagComponent component, string gdtName)
        {
            var gdtNameToFind = gdtName.ToUpperInvariant();

            foreach (var gdt in component.GdtAnnotations)
            {
                var gdtPublishedName = gdt.PublishedName.ToUpperInvariant();
                if (gdtPublishedName == gdtNameToFind)
                {
                    GC.KeepAlive(this);
                    return gdt;
                }
            }
            logger.LogWarning("Could not find \"{gdtName}\"", new object[]{ gdtName });
            GC.KeepAlive(this);

            return null;
        }

        /// <summary>
        /// Resolves a splitter-delimited name path one segment at a time; each segment is trimmed
        /// at triangleSplitter and mapped through FixupNames. FindInstanceByName searches
        /// recursively below the current assembly, so a segment may match at any depth, and it
        /// appends the route's id pairs to pathToInstance. Returns the last segment's instance, or
        /// null when any segment fails; ids added for earlier segments stay in the list.
        /// </summary>
        private ICadInstance FindInstance(ICadAssembly assy, string path, ref List<int> pathToInstance, ushort splitter)
        {
            ICadInstance instance = null;
            ICadAssembly nextAssy = assy;
            string[] ancestorNames = path.Split((char)splitter);

            for (int i = 0; i < ancestorNames.Length; ++i)
            {
                string name = ancestorNames[i];
                string publicName = FixupNames(SubstringTo(name, triangleSplitter));
                instance = FindInstanceByName(nextAssy, publicName, ref pathToInstance);
                if (instance == null)
                {
                    break;
                }
                // This is null when the matched instance references a part. A following segment
                // then cannot be found, so the lookup fails with null.
                nextAssy = instance.ReferencedAssembly;
                if (nextAssy == null && i < ancestorNames.Length - 1)
                {
                    instance = null;
                    break;
                }
            }
            GC.KeepAlive(this);
            return instance;
        }

        /// <summary>
        /// When the first '!' segment of the path equals the assembly's own published name, that
        /// segment is removed before FindInstance runs. For example, 'Top!Sub!Pad' under an
        /// assembly named 'Top' is searched as 'Sub!Pad'. A path that is only the assembly name is
        /// searched unchanged.
        /// </summary>
        private ICadInstance FindInstanceByVisuPath(ICadAssembly assy, string instancePath, ref List<int> pathToInstance)
        {
            string newInstancePath;
            string pubInstanceName = SubstringTo(instancePath, (int)'!');
            if (assy.PublishedName == pubInstanceName)
            {
                GC.KeepAlive(this);
                int delimiter = instancePath.IndexOf('!');
                if (delimiter < 0)
                {
                    GC.KeepAlive(this);
                    newInstancePath = instancePath;

                }
                else
                {
                    string pubName = instancePath.Substring(delimiter + 1);
                    GC.KeepAlive(this);
                    newInstancePath = pubName;
                }
                return FindInstance(assy, newInstancePath, ref pathToInstance, (int)'!');
            }

            return FindInstance(assy, instancePath, ref pathToInstance, (int)'!');
        }

        /// <summary>
        /// Resolves a ◆-separated path to goal and records the route's ids in pathToInstance. A
        /// leading segment equal to the assembly's name is stripped. A single remaining plain
        /// segment is first checked against the assembly's own supplemental geometry, giving
        /// [assembly id, goal id] and a null instance. Otherwise each child whose published name
        /// equals the segment (cut at △) is tried: as goal's direct referrer, as an assembly
        /// holding goal as geometry, and then recursively with the rest of the path.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        private bool FindEntityBreadCrumbByCGMPath(ICadAssembly assy, ICadEntity goal, string instancePath,
            ref List<int> pathToInstance, ref ICadInstance instance)
        {
            List<int> subPathToInstance = null;
            string pubInstancePath = instancePath;
            string assemblyName = SubstringTo(instancePath, (int)'◆');
            if (assy.PublishedName == assemblyName)
            {
                // strip the assembly name from the path
                int delimiter = instancePath.IndexOf('◆');
                if (delimiter < 0)
                {
                    GC.KeepAlive(this);
                    pubInstancePath = instancePath;

                }
                else
                {
                    pubInstancePath = instancePath.Substring(delimiter + 1);
                    GC.KeepAlive(this);

                }
            }
            string instanceName = SubstringTo(pubInstancePath, (int)'◆');
            string nodeName = SubstringTo(instanceName, (int)'△');

            // nodeName equals the whole path only when it contains neither ◆ nor △, that is, when
            // one plain segment remains.
            if (nodeName == pubInstancePath)
            {
                if (FindSupplementalGeometryInAssembly(assy, goal))
                {

                    instance = null;
                    pathToInstance.Add(assy.Id);
                    pathToInstance.Add(goal.Id);
                    GC.KeepAlive(this);
                    return true;
                }
            }

            foreach (var instanceChild in assy.Instances)
            {
                if (instanceChild.PublishedName == nodeName)
                {
                    if (instanceChild.ReferencedEntity.Id == goal.Id)
                    {
                        pathToInstance.Add(instanceChild.Id);
                        pathToInstance.Add(goal.Id);
                        instance = instanceChild;
                        GC.KeepAlive(this);
                        return true;
                    }

                    if (instanceChild.ReferencedAssembly != null)
                    {
                        if (FindSupplementalGeometryInAssembly(instanceChild.ReferencedAssembly, goal))
                        {
                            pathToInstance.Add(instanceChild.Id);
                            pathToInstance.Add(instanceChild.ReferencedAssembly.Id);
                            pathToInstance.Add(goal.Id);
                            instance = instanceChild;
                            GC.KeepAlive(this);
                            return true;
                        }
                        if (instanceChild.ReferencedAssembly != null)
                        {
                            // A fresh list collects the sub-path, so nothing reaches
                            // pathToInstance unless the deeper search succeeds; the child's id
                            // pair is then placed ahead of it.
                            subPathToInstance = new List<int>();
                            //recursion
                            var tail = SubstringFromFirstOf(pubInstancePath, (int)'◆');
                            var child = instanceChild.ReferencedAssembly;

                            bool found = FindEntityBreadCrumbByCGMPath(child, goal, tail, ref subPathToInstance, ref instance);
                            if (found)
                            {
                                pathToInstance.Add(instanceChild.Id);
                                pathToInstance.Add(instanceChild.ReferencedEntity.Id);
                                pathToInstance.AddRange(subPathToInstance);
                                GC.KeepAlive(this);
                                return true;
                            }
                        }
                    }
                }
            }
            GC.KeepAlive(this);
            return false;
        }

        /// <summary>
        /// Compares ids only, and only against the assembly's own supplemental geometry; child
        /// assemblies are not searched.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        private bool FindSupplementalGeometryInAssembly(ICadAssembly assy, ICadEntity entity)
        {
            foreach (var supplementalGeometry in ((ICadDagComponent)assy).SupplementalGeometry)
            {
                if (supplementalGeometry.Id == entity.Id)
                {
                    GC.KeepAlive(this);
                    return true;
                }
            }
            GC.KeepAlive(this);
            return false;
        }

        /// <summary>
        /// Checks the assembly's direct children first, then searches each sub-assembly
        /// depth-first. Each step down pushes that instance's instance/entity id pair, and the pair
        /// is popped when the branch fails. On success the list holds the full route, such as [I1,
        /// A1, I2, E2] for a match two levels down; on failure it is back to its starting length.
        /// </summary>
        private ICadInstance FindInstanceByName(ICadAssembly assy, string instanceName, ref List<int> pathToInstance)
        {
            foreach (var instance in assy.Instances)
            {
                if (instance.PublishedName == instanceName)
                {
                    pathToInstance.Add(instance.Id);
                    pathToInstance.Add(instance.ReferencedEntity.Id);
                    GC.KeepAlive(this);
                    return instance;
                }
            }

            foreach (var instance in assy.Instances)
            {
                if (instance.ReferencedAssembly != null)
                {
                    pathToInstance.Add(instance.Id);
                    pathToInstance.Add(instance.ReferencedEntity.Id);

                    ICadInstance ret = FindInstanceByName(instance.ReferencedAssembly, instanceName, ref pathToInstance);
                    if (ret != null)
                    {
                        GC.KeepAlive(this);
                        return ret;
                    }

                    // If we could not find name in current assembly remove the last two nodes from path and proceed
                    // to the next one
                    int singlePosition = pathToInstance.Count - 2;
                    // Removes the pair pushed above for this sub-assembly, so the list is ready
                    // for the next sibling.
                    pathToInstance.RemoveRange(singlePosition, 2);
                }
            }

            GC.KeepAlive(this);
            return null;
        }

        /// <summary>
        /// Returns the last '!' segment with internal names mapped to display names; a name without
        /// '!' gives an empty string.
        /// </summary>
        private string GetTrailingInstanceName(string leafNameID)
        {
            return FixupNames(SubstringFromLastOf(leafNameID, '!'));
        }

        /// <summary>
        /// Returns the first direct child of the assembly that was created by the given action, or
        /// null with a warning. GetTopAssemblyAndCrumb falls back to the root assembly when it gets
        /// null.
        /// </summary>
        private ICadInstance FindInstanceByImportActionId(ICadAssembly assy, int actId)
        {
            foreach (var child in assy.Instances)
            {
                if (child.ActionId == actId)
                {
                    GC.KeepAlive(this);
                    return child;
                }
            }
            logger.LogWarning("Returning nullptr from FindInstanceByIMportActionid", new object[]{ });
            GC.KeepAlive(this);
            return null;
        }

        /// <summary>
        /// Appends a text dump of the primitives: the name, the type, each vertex as a Coords3f
        /// initializer, and for each group its primitive type, group type, entity id, colour, line
        /// font, width and index rows as List&lt;int&gt; initializers. The optional extra vertex
        /// list follows. The output is laid out as C# initializer text.
        /// </summary>
        private void WritePrimitivesToTempFile(string publishedName, IPrimitives primitives, List<Coords3f> vertexList)
        {
            // Write a list to be accessed by test code...
            TextWriter tw = new StreamWriter("C:\\temp\\debug_WritePrimitives.txt", true);

            tw.WriteLine("\nPrimitives Object");
            tw.WriteLine(publishedName);

            string make_geo_type = primitives.GetType().ToString();

            tw.WriteLine("Type: " + make_geo_type);
            int nVertices = primitives.VertexCount;

            tw.WriteLine("VertexCount: " + nVertices);
            int i;

            // write the vertex list...
            for (i = 0; i < nVertices; ++i)
            {
                ImmutablePrimitiveCoord coord3 = primitives.GetVertex(i);
                string vtx = "new Coords3f(" + coord3.X + "f, " + coord3.Y + "f, " + coord3.Z + "f)";
                if (i < (nVertices - 1))
                    vtx += ",";

                tw.WriteLine(vtx);
            }

            int nCount = primitives.PrimitiveGroupCount;

            tw.WriteLine("GroupCount: " + nCount);

            foreach (var pGroup in primitives.PrimitiveGroups)
            {
                string makeGroupType = pGroup.GroupPrimitiveType.ToString();

                tw.WriteLine("PrimitiveType: " + makeGroupType);
                string grType = pGroup.GroupType.ToString();
                tw.WriteLine("GroupType: " + grType);
                var gdtVal = pGroup.EntityId;
                tw.WriteLine("EntityId: " + gdtVal);
                string groupColor = pGroup.Color.ToString();
                tw.WriteLine("Color: " + groupColor);
                string groupFont = pGroup.LineFont.ToString();
                tw.WriteLine("LineFont: " + groupFont);

                float lineWidth = pGroup.LineWidth;

                tw.WriteLine("LineWidth: " + lineWidth);

                var indexData = pGroup.VertexIndexData;

                var rowCount = indexData.Count;
                tw.WriteLine("RowCount: " + rowCount);

                tw.WriteLine("{ ");

                for (var row = 0; row < indexData.Count; row++)
                {
                    var colCount = indexData[row];

                    tw.Write("    new List<int> { ");
                    for (var col = 0; col < colCount.Count; col++)
                    {
                        tw.Write(colCount[col]);
                        if (col < colCount.Count - 1)
                        {
                            tw.Write(", ");
                        }
                    }
                    tw.Write("}");
                    if (row < indexData.Count - 1)
                    {
                        tw.Write(",");
                    }
                    tw.Write("\n");
                }
                tw.Write("}\n");
            }

            if (vertexList != null)
            {
                tw.Write("vertexList = new List<Coords3f>\n{\n");
                for (i = 0; i < vertexList.Count; i++)
                {
                    Coords3f coord3 = vertexList[i];
                    var retvtx = "    new Coords3f(" + coord3.x + "f, " + coord3.y + "f, " + coord3.z + "f)";
                    tw.Write(retvtx);
                    if (i < vertexList.Count - 1)
                    {
                        tw.Write(",");
                    }

                    tw.Write("\n");
                }
                tw.Write("}\n");
            }

            tw.Close();
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Searches the Path environment variable, split on commas and semicolons, for entries that
        /// contain either of two marker substrings and that reach an existing resources\fonts
        /// folder two levels up. A candidate from the first marker wins over everything; a
        /// second-marker candidate is used only while nothing has been chosen yet. Returns the full
        /// folder path, or an empty string when nothing qualifies.
        /// </summary>
        private string GetFontsRootFolderInCatiaV5Libraries()
        {
            string catiaFontFolderPath = "";
            var envPath = Environment.GetEnvironmentVariable("Path");
            var spliterChars = new[] {',', ';'};
            var paths = envPath.Split(spliterChars, StringSplitOptions.RemoveEmptyEntries);

            foreach (var path in paths)
            {
                var isCommandline = path.IndexOf("GraphicalInterop", StringComparison.OrdinalIgnoreCase) > -1;
                var isDlib = path.IndexOf("Selmevex Core Catia Integration", StringComparison.OrdinalIgnoreCase) > -1;
                if (!isCommandline && !isDlib)
                {
                    continue;
                }

                var fixupPath = path;
                if (!path.EndsWith("\\"))
                {
                    fixupPath = path + "\\";
                }

                // fonts path: "<path>/../../resources/fonts/"
                var fontfolder = System.IO.Path.Combine(fixupPath, @"..\..\resources\fonts\");

                // Check if the font folder exists.
                if (!Directory.Exists(fontfolder))
                {
                    continue;
                }

                // a commandline candidate always wins
                if (isCommandline)
                {
                    // Assigned without checking for an earlier value, so a later first-marker
                    // entry replaces both earlier first-marker and second-marker choices.
                    catiaFontFolderPath = fontfolder;
                }

                // use the first dlib candidate if none has been found yet
                if (isDlib && catiaFontFolderPath == "")
                {
                    catiaFontFolderPath = fontfolder;
                }
            }
            if (catiaFontFolderPath != "")
            {
                catiaFontFolderPath = System.IO.Path.GetFullPath(catiaFontFolderPath);
            }

            GC.KeepAlive(this);
            return catiaFontFolderPath;
        }

        /// <summary>
        /// Converts annotation text to primitives. A single character above 255 with a '.font'
        /// stroke font is first tried with the stroke font reader, which returns on success.
        /// Otherwise a font file is chosen: a fixed OpenType file for that single character, a
        /// fixed TrueType family for other '.font' fonts, or the named '.ttf'/'.otf' file in the
        /// resources folder. A missing '.ttf' falls back to the system fonts folder.
        /// </summary>
        private void TextToPolylines(string pmiText, string textFont, Vector3d textPosition, IFontInfo fontInfo,
            Vector3d xVector, Vector3d yVector, Color4f textColor, IPrimitives primitives)
        {
            if (pmiText == "")
            {
                GC.KeepAlive(this);
                return;
            }

            string fontPath = "";
            // Only one-character strings can count; any longer string is never treated as
            // non-latin here, whatever its characters.
            bool isNonLatinString = pmiText.Length == 1 && pmiText.ToCharArray()[0] > 255;

            // Try the stroke font lookup for a single non-latin (above 255) character with a stroke font.
            if (textFont.EndsWith(".font") && isNonLatinString)
            {
                fontPath = FindStrokeFontPathInCatiaV5Libraries(textFont);
                if (!string.IsNullOrEmpty(fontPath))
                {
                    var cff = new CatiaFontReader(fontPath);
                    if (cff.TextToPolylines(pmiText, textPosition, fontInfo, xVector, yVector,
                        textColor, primitives))
                    {
                        GC.KeepAlive(this);
                        return;
                    }
                }
            }

            fontPath = "";
            var originalTextFont = textFont;

            bool isNonLatinChar = isNonLatinString;
            if (isNonLatinChar)
            {
                // The root folder is joined by plain concatenation. When the root is empty,
                // File.Exists below checks the resulting relative path.
                textFont = "DS ISO 1";
                var otfFile = @"OpenType\DSISO1.otf";
                fontPath = GetFontsRootFolderInCatiaV5Libraries() + otfFile;
            }
            else if (textFont.EndsWith(".font"))
            {
                textFont = "Monos";
                var ttfEnding = ".ttf";
                var ttfFolder = @"TrueType\";
                fontPath = GetFontsRootFolderInCatiaV5Libraries() + ttfFolder + textFont + ttfEnding;
            }
            else if (textFont.EndsWith(".ttf"))
            {
                var ttfEnding = ".ttf";
                var ttfFolder = @"TrueType\";
                fontPath = GetFontsRootFolderInCatiaV5Libraries() + ttfFolder + textFont;
                if (!File.Exists(fontPath))
                {
                    var winDir = "\\";
                    fontPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Fonts) + winDir + textFont;
                }
                // Example: 'Body.ttf' becomes the family name 'Body' for the by-name fallback
                // below.
                textFont = textFont.Substring(0, textFont.Length - ttfEnding.Length);
            }
            else if (textFont.EndsWith(".otf"))
            {
                var otfFolder = @"OpenType\";
                fontPath = GetFontsRootFolderInCatiaV5Libraries() + otfFolder + textFont;
                // The four removed characters are the '.otf' extension.
                textFont = textFont.Substring(0, textFont.Length - (4));
            }

            var emBoxSize = new RectangleF(0, 0, 0, 0);

            // Example: a font height of 9 gives 9 × 13 / 9 = 13, and the text origin moves 13 up
            // along yVector.
            float fontHeight = (float)(fontInfo.Height * 13.0 / 9.0);

            double fontHeightExtention = fontHeight;
            // shift the position up by the font height
            var displacedTextPos = textPosition.ScaleAndAdd(yVector, fontHeightExtention);

            try
            {
                // Both branches pass the same height, once as a double and once as a float; only
                // the font source differs, either a file path or a family name.
                if (File.Exists(fontPath))
                {
#pragma warning disable 612
                    TextGenerator.BuildText(pmiText, fontPath, displacedTextPos, xVector, yVector,
                        fontHeightExtention /* height*/, primitives, StringAlignment.Near,
                        textColor, 0.05f, TextGenerator.TextGeneratorMode.TextWithTubes, StringAlignment.Near,
                        emBoxSize, false); /* full_center */
#pragma warning restore 612
                }
                else
                {
#pragma warning disable 612
                    TextGenerator.BuildText(pmiText, textFont, displacedTextPos, xVector, yVector, fontHeight /* height*/,
                        primitives, StringAlignment.Near, textColor, 0.05f,
                        TextGenerator.TextGeneratorMode.TextWithTubes, StringAlignment.Near, emBoxSize,
                        false); /* full_center */
#pragma warning restore 612
                }
            }
            catch (FileNotFoundException)
            {
                // Only a missing font file is caught, and the text is rebuilt with a fixed
                // sans-serif family; other exceptions from BuildText propagate.
                logger.LogInformation("Unable to find font: \"{originalTextFont}\", defaulting to Microsoft Sans Serif", new object[]{ originalTextFont });
#pragma warning disable 612
                TextGenerator.BuildText(pmiText, "Microsoft Sans Serif", displacedTextPos, xVector, yVector, fontHeight, primitives,
                    StringAlignment.Near, textColor, 0.05f, TextGenerator.TextGeneratorMode.TextWithTubes, StringAlignment.Near,
                    emBoxSize, false); /* full_center */
#pragma warning restore 612
            }
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Maps the numeric types 0–8. Values 3, 4 and 5 all become labels, and any value outside
        /// 0–8 is unknown, like 0.
        /// </summary>
        private GdtType MakeGdtType(int spaType)
        {
            switch (spaType)
            {
                case 0:
                    return GdtType.eUnknown;
                case 1:
                    return GdtType.eDatum;
                case 2:
                    return GdtType.eDatumTarget;
                case 3:
                    return GdtType.eLabel;
                case 4:
                    return GdtType.eLabel;
                case 5:
                    return GdtType.eLabel;
                case 6:
                    return GdtType.eSurfaceFinish;
                case 7:
                    return GdtType.eGDT;
                case 8:
                    return GdtType.eDimension;
            }
            return GdtType.eUnknown;
        }

        /// <summary>
        /// Classifies by prefix, checked in this order with the default case-sensitive,
        /// culture-sensitive StartsWith. Both LABEL_ and FLAGNOTE_ give labels. Unmatched ids log a
        /// warning and give eUnknown.
        /// </summary>
        private GdtType MakeGdtTypeFromMechanicalID(string mechId)
        {
            if (mechId.StartsWith("GDT_"))
            {
                GC.KeepAlive(this);
                return GdtType.eGDT;
            }
            else if (mechId.StartsWith("DIMENSION_"))
            {
                GC.KeepAlive(this);
                return GdtType.eDimension;
            }
            else if (mechId.StartsWith("DATUM_"))
            {
                GC.KeepAlive(this);
                return GdtType.eDatum;
            }
            else if (mechId.StartsWith("LABEL_"))
            {
                GC.KeepAlive(this);
                return GdtType.eLabel;
            }
            else if (mechId.StartsWith("FLAGNOTE_"))
            {
                GC.KeepAlive(this);
                return GdtType.eLabel;
            }
            else if (mechId.StartsWith("ROUGHNESS_"))
            {
                GC.KeepAlive(this);
                return GdtType.eSurfaceFinish;
            }
            else if (mechId.StartsWith("WELD_"))
            {
                GC.KeepAlive(this);
                return GdtType.eWeldingSymbol;
            }
            logger.LogWarning("Found GDT of unknown type: {mechId}", new object[]{ mechId });
            GC.KeepAlive(this);
            return GdtType.eUnknown;
        }

        /// <summary>
        /// Creates the annotation on the component with persistent id key + '_' + type name; for
        /// example, key 'D1' with eDatum gives 'D1_eDatum'. The key is stored as Name so that
        /// FindGdtAnnotationById can find it, and the published name is annotName unless that is
        /// null or empty.
        /// </summary>
        private ICadGdtAnnotation CreateNewGdtAnnotation(string dictKey, string annotName, GdtType gdtType, ICadDagComponent component)
        {
            string persistentId = MakePersistentIdForGdt(dictKey, gdtType);
            ICadGdtAnnotation gdt = component.CreateCadGdtAnnotation(persistentId, gdtType);
            component.AddGdt(gdt);
            gdt.Name = dictKey;
            gdt.PublishedName = MakePublishedName(annotName, dictKey);
            GC.KeepAlive(this);
            return gdt;
        }

        /// <summary>
        /// TryGetValue leaves found as null on a miss, so an uncached tag returns null.
        /// </summary>
        private object FindByPTag(uint ptag)
        {
            object found = null;
            ptagCache.TryGetValue(ptag, out found);
            GC.KeepAlive(this);
            return found;
        }

        /// <summary>
        /// Example: [1, 5, 9] gives '/1/5/9/', and an empty list gives '/'. MakeCrumbFromKey
        /// reverses this.
        /// </summary>
        private string MakeKeyFromCrumb(List<int> crumbIds)
        {
            string path = "/";
            for (int index = 0; index < crumbIds.Count; ++index)
            {
                path += crumbIds[index].ToString() + "/";
            }
            GC.KeepAlive(this);
            return path;
        }

        /// <summary>
        /// Empty segments are dropped, so '/1/5/9/' gives [1, 5, 9] and '/' gives an empty list.
        /// int.Parse throws FormatException on a non-numeric segment.
        /// </summary>
        private List<int> MakeCrumbFromKey(string key)
        {
            List<int> retList = new List<int>();
            string[] idsInCrumb = key.Split(new char[] {'/'}, StringSplitOptions.RemoveEmptyEntries);
            for (int index = 0; index < idsInCrumb.Length; ++index)
            {
                string id = idsInCrumb[index];
                retList.Add(int.Parse(id));
            }
            GC.KeepAlive(this);
            return retList;
        }

        /// <summary>
        /// Depth-first search for a part with a face, or failing that an edge, of the given
        /// persistent id; faces are tried before edges on each part, and the first hit ends the
        /// search. Ids are appended bottom-up on the way back as entity/instance pairs. For
        /// example, part P under instance I2, inside assembly A under instance I1, yields [P, I2,
        /// A, I1].
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        private bool SearchAssemblyForFaceOrEdge(ICadAssembly assy, int faceOrEdgeId, List<int> searchResult)
        {
            foreach (var instance in assy.Instances)
            {
                if (instance.ReferencedPart != null)
                {
                    var face = instance.ReferencedPart.FindFaceByPid(faceOrEdgeId);
                    if (face != null)
                    {
                        // The part id is written before the instance id because
                        // FindAdditionalCrumbsToReachFaceOrEdge later reverses the list.
                        searchResult.Add(instance.ReferencedPart.Id);
                        searchResult.Add(instance.Id);
                        GC.KeepAlive(this);
                        return true;
                    }
                    var edge = instance.ReferencedPart.FindEdgeByPid(faceOrEdgeId);
                    if (edge != null)
                    {
                        searchResult.Add(instance.ReferencedPart.Id);
                        searchResult.Add(instance.Id);
                        GC.KeepAlive(this);
                        return true;
                    }
                }

                if (instance.ReferencedAssembly != null && SearchAssemblyForFaceOrEdge(instance.ReferencedAssembly, faceOrEdgeId, searchResult))
                {
                    // Added after the deeper ids, as the pair for this level.
                    searchResult.Add(instance.ReferencedAssembly.Id);
                    searchResult.Add(instance.Id);
                    GC.KeepAlive(this);
                    return true;
                }
            }

            GC.KeepAlive(this);
            return false;
        }

        /// <summary>
        /// Reverses the bottom-up result into root-first order, so [P, I2, A, I1] becomes [I1, A,
        /// I2, P]. The whole list is reversed, including anything already in it. A null assembly
        /// gives false and leaves the list untouched.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        private bool FindAdditionalCrumbsToReachFaceOrEdge(int faceOrEdgeId, ICadAssembly assyToSearch, List<int> crumbs)
        {
            if (assyToSearch != null && SearchAssemblyForFaceOrEdge(assyToSearch, faceOrEdgeId, crumbs))
            {
                crumbs.Reverse();
                GC.KeepAlive(this);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns semanticName unless it is null or empty, in which case name is returned.
        /// </summary>
        private string MakePublishedName(string semanticName, string name)
        {
            if (string.IsNullOrEmpty(semanticName))
            {
                GC.KeepAlive(this);
                return name;
            }
            return semanticName;
        }

        private string MakePersistentIdForGdt(string annotName, GdtType gdtType)
        {
            var ret = annotName + "_" + gdtType;
            GC.KeepAlive(this);
            return ret;
        }

        /// <summary>
        /// Returns the text after the last '::'; for example, 'EXTERNAL::Store::Annot' gives
        /// 'Annot'.
        /// </summary>
        private string GetExternalAnnotationName(string externalName)
        {
            var secondHalfOffset = externalName.LastIndexOf("::") + 2;
            var fragment = externalName.Substring(secondHalfOffset);
            GC.KeepAlive(this);
            return fragment;
        }

        /// <summary>
        /// Returns the text between the last 'EXTERNAL::' and the last '::'. For
        /// 'EXTERNAL::Store::Annot' this is Substring(10, 15 − 10) = 'Store'. Names without the
        /// prefix give null.
        /// </summary>
        private string GetExternalStorageName(string externalName)
        {
            if (!externalName.StartsWith("EXTERNAL::"))
            {
                GC.KeepAlive(this);
                return null;
            }

            // The odd +10 is the length of "EXTERNAL::"
            int firstHalfOffset = externalName.LastIndexOf("EXTERNAL::") + 10;
            int secondHalfOffset = externalName.LastIndexOf("::");

            var fragment = externalName.Substring(firstHalfOffset, secondHalfOffset - firstHalfOffset);
            GC.KeepAlive(this);
            return fragment;
        }

        /// <summary>
        /// Holds two ids, [-666, componentId], with a different leading marker from the -999 of
        /// GetInstanceWildcardBreadCrumbPath.
        /// </summary>
        private CadDocBreadCrumbPath GetComponentWildcardBreadCrumbPath(int componentId)
        {
            CadDocBreadCrumbPath fp = new CadDocBreadCrumbPath();
            fp.AddId(-666);
            fp.AddId(componentId);
            GC.KeepAlive(this);
            return fp;
        }

        // crumbIds are the ids of the breadcrumb path, starting from the root.
        private CadDocBreadCrumbPath MakeBreadCrumbPath(List<int> crumbIds)
        {
            // one entry per id, starting from root
            CadDocBreadCrumbPath path = new CadDocBreadCrumbPath();

            for (int i = 0; i < crumbIds.Count; ++i)
            {
                path.AddId(crumbIds[i]);
            }

            GC.KeepAlive(this);
            return path;
        }

        /// <summary>
        /// The full crumb key must be in the map. Instance/entity pairs are then stripped from the
        /// end, and each shorter key of at least four ids must also be present, until the last id
        /// equals the component's id. Example: [R, I1, E1, I2, E2, I3, E3] with component E1 checks
        /// the keys of length 7 and 5, then length 3 ends the loop with true.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        private bool IsCrumbAndAllParentCrumbsUpToComponentInMap(ICadDagComponent component, Dictionary<string, ICadEntity> crumbMap, List<int> crumbIds)
        {
            if (!crumbMap.ContainsKey(MakeKeyFromCrumb(crumbIds)))
            {
                GC.KeepAlive(this);
                return false;
            }

            // A working copy is used, so the caller's crumbIds is not shortened.
            List<int> filteredCrumbIds = new List<int>(crumbIds.Count);
            filteredCrumbIds.AddRange(crumbIds);

            while (filteredCrumbIds.Count >= 4)
            {
                int lastId = filteredCrumbIds[filteredCrumbIds.Count - 1];
                // The walk stops as soon as it reaches the component itself.
                if (component.Id == lastId)
                {
                    GC.KeepAlive(this);
                    return true;
                }
                string key = MakeKeyFromCrumb(filteredCrumbIds);
                if (!crumbMap.ContainsKey(key))
                {
                    GC.KeepAlive(this);
                    return false;
                }
                // Remove the last two items off, which is pair of instance/entity that we already checked
                filteredCrumbIds.RemoveRange(filteredCrumbIds.Count - 2, 2);
            }

            GC.KeepAlive(this);
            return true;
        }

        /// <summary>
        /// Compares the imported 'Spec Tree Node Type' attribute with type exactly; a missing
        /// attribute gives false.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        private bool EntityIsA(ICadEntity entity, string type)
        {
            var catiaType = GraphicalInteropUtil.GetImportedAttribute("Spec Tree Node Type", entity);
            if (catiaType != null && (string)catiaType == type)
            {
                return true;
            }
            GC.KeepAlive(this);
            return false;
        }

        /// <summary>
        /// Records entity under the current crumb's key. For an assembly instance it then recurses
        /// into the children, pushing each child's instance/entity id pair and popping it
        /// afterwards, so instanceCrumbIds is unchanged on return. Inside a body every child is
        /// followed; elsewhere a child is followed only when both it and its referenced entity are
        /// visible. Visible supplemental geometry is stored under the crumb plus the assembly and
        /// geometry ids.
        /// </summary>
        private void AddCrumbsForWholePartOccurrenceTree(ICadInstance instance, ICadEntity entity, List<int> instanceCrumbIds,
            Dictionary<string, ICadEntity> crumbMap)
        {
            var instanceIsBody = EntityIsA(entity, "Body");
            // add crumb for the entity, whatever it is
            string key = MakeKeyFromCrumb(instanceCrumbIds);
            // Indexer assignment is used, so a repeated key overwrites the old entry instead of
            // throwing.
            crumbMap[key] = entity;

            if (instance != null && instance.ReferencedAssembly != null)
            {
                foreach (var child in instance.ReferencedAssembly.Instances)
                {
                    // children of a body are always added, otherwise only visible ones
                    if (instanceIsBody || (IsVisible(child) && IsVisible(child.ReferencedEntity)))
                    {
                        instanceCrumbIds.Add(child.Id);
                        instanceCrumbIds.Add(child.ReferencedEntity.Id);

                        //recursion
                        AddCrumbsForWholePartOccurrenceTree(child, child.ReferencedEntity, instanceCrumbIds,
                            crumbMap);
                        // Popping the pair restores the list for the next sibling.
                        instanceCrumbIds.RemoveRange(instanceCrumbIds.Count - 2, 2);
                    }
                }

                // also add crumbs for the visible supplemental geometry of the assembly
                foreach (var child in instance.ReferencedAssembly.SupplementalGeometry)
                {
                    if (IsVisible(child))
                    {
                        // The geometry key is the instance prefix followed by the assembly id and
                        // the geometry id. AddEntitiesFromMapToViewCheckingParentViz strips the
                        // last two of these again.
                        instanceCrumbIds.Add(instance.ReferencedAssembly.Id);
                        instanceCrumbIds.Add(child.Id);
                        crumbMap[MakeKeyFromCrumb(instanceCrumbIds)] = child;
                        instanceCrumbIds.RemoveRange(instanceCrumbIds.Count - 2, 2);
                    }
                }
            }
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Looks for the root instance created by the component's action. When found, topAssembly
        /// is its assembly and the crumb head is [root id, instance id, entity id]. Otherwise
        /// topAssembly is the root and the head is [root id, -999, component id], the same wildcard
        /// form that ReplaceWildcardInstances resolves.
        /// </summary>
        private void GetTopAssemblyAndCrumb(ICadDagComponent component, ref ICadAssembly topAssembly, List<int> crumbIdsHead)
        {
            ICadAssembly rootAssembly = component.OwnerCadDoc.GetProduct().RootAssembly;
            ICadInstance mainIntanceAssy = FindInstanceByImportActionId(rootAssembly, component.ActionId);
            topAssembly = null;

            if (mainIntanceAssy == null)
            {
                topAssembly = rootAssembly;

                crumbIdsHead.Add(rootAssembly.Id);
                crumbIdsHead.Add(-999);
                crumbIdsHead.Add(component.Id);
            }
            else
            {
                topAssembly = mainIntanceAssy.ReferencedAssembly;

                crumbIdsHead.Add(rootAssembly.Id);
                crumbIdsHead.Add(mainIntanceAssy.Id);
                crumbIdsHead.Add(mainIntanceAssy.ReferencedEntity.Id);
            }
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Resets the view to a perspective camera at the origin, looking along the normalised (1,
        /// 1, −1) with +Z up, then fits it to bbox. These two vectors are not parallel, so the
        /// resulting camera passes the checks in FixUpViewGeometry.
        /// </summary>
        private void SetDefaultCameraView(INamedView view, BBox bbox)
        {
            // Set the view settings to defaults
            view.Projection = EViewProjectionMode.ePerspective;
            view.Position = new Vector3d(0, 0, 0);
            view.ViewDirection = new Vector3d(1, 1, -1);
            view.ViewDirection.NormalizeInPlace();
            view.UpVector = new Vector3d(0, 0, 1);

            view.CameraFitToBbox(bbox);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Adds only supplemental geometry and bodies, and only when their whole chain of ancestor
        /// crumbs up to component is in the map; an entry under an unrecorded, hidden branch is
        /// skipped. Other entity types in the map are ignored. Geometry is added by its own
        /// fingerprint, and bodies by an occurrence fingerprint built from their crumb.
        /// </summary>
        private void AddEntitiesFromMapToViewCheckingParentViz(INamedView view,
            ICadDagComponent component, Dictionary<string, ICadEntity> crumbMap)
        {
            foreach (string key in crumbMap.Keys)
            {
                List<int> crumbIds = MakeCrumbFromKey(key);
                ICadEntity entity = crumbMap[key];
                // strip off the entity at the end for geosets
                if (entity.TypeOfEntity == EntityType.eSupplementalGeometry)
                {
                    // A supplemental geometry key ends with the geometry's own id, added after the
                    // assembly id in AddCrumbsForWholePartOccurrenceTree. Both ids are dropped so
                    // the parent check works on the instance/entity pairs only.
                    crumbIds.RemoveRange(crumbIds.Count - 2, 2);
                }

                if (!IsCrumbAndAllParentCrumbsUpToComponentInMap(component, crumbMap, crumbIds))
                {
                    continue;
                }

                if (entity.TypeOfEntity == EntityType.eSupplementalGeometry)
                {
                    var supgeo = (ICadSupplementalGeometry)entity;
                    AddEntityToView(view, supgeo.TemporaryFingerprint);
                }
                else if (EntityIsA(entity, "Body"))
                {
                    CadDocBreadCrumbPath crumb = MakeBreadCrumbPath(crumbIds);
                    AddEntityToView(view, new TemporaryOccurrencesFingerprint(crumb));
                }
            }
        }

        /// <summary>
        /// Adds every non-assembly entry without any parent check: supplemental geometry by its own
        /// fingerprint, and everything else by an occurrence fingerprint built from its crumb. The
        /// map's order sets the adding order, which matters for two-id crumbs because
        /// ShouldAddCrumb compares them against what the view already shows.
        /// </summary>
        private void AddEntitiesFromMapToView(INamedView view, Dictionary<string, ICadEntity> crumbMap)
        {
            foreach (string key in crumbMap.Keys)
            {
                List<int> crumbIds = MakeCrumbFromKey(key);
                ICadEntity entity = crumbMap[key];
                if (entity.TypeOfEntity != EntityType.eAssembly)
                {

                    if (entity.TypeOfEntity == EntityType.eSupplementalGeometry)
                    {
                        var supgeo = (ICadSupplementalGeometry)entity;
                        AddEntityToView(view, supgeo.TemporaryFingerprint);

                    }
                    else
                    {
                        CadDocBreadCrumbPath crumb = MakeBreadCrumbPath(crumbIds);
                        AddEntityToView(view, new TemporaryOccurrencesFingerprint(crumb));
                    }
                }
            }
        }

        /// <summary>
        /// Decides from the view-scope preference. eAll gives yes and eExclude gives no.
        /// eIncludeWithComponent gives yes for top-level components and otherwise only for names
        /// that match the promotion pattern. Any other scope gives no.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        private bool WantViewsOnComponent(ICadDagComponent component, [MarshalAs(UnmanagedType.U1)] bool isTopLevelComponent)
        {
            if (importPreferences.CatiaViewImportScope == EScope.eAll)
            {
                GC.KeepAlive(this);
                return true;
            }
            if (importPreferences.CatiaViewImportScope == EScope.eExclude)
            {
                GC.KeepAlive(this);
                return false;
            }
            if (importPreferences.CatiaViewImportScope == EScope.eIncludeWithComponent)
            {
                if (isTopLevelComponent)
                {
                    GC.KeepAlive(this);
                    return true;
                }
                var rtrn = NameMatchesViewPromotionPattern(component.PublishedName);
                GC.KeepAlive(this);
                return rtrn;
            }
            GC.KeepAlive(this);
            return false;
        }

        /// <summary>
        /// Applies the same rule as WantViewsOnComponent, driven by the capture-scope preference
        /// instead.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        private bool WantCapturesOnComponent(ICadDagComponent component, [MarshalAs(UnmanagedType.U1)] bool isTopLevelComponent)
        {
            if (importPreferences.CatiaCaptureImportScope == EScope.eAll)
            {
                GC.KeepAlive(this);
                return true;
            }
            if (importPreferences.CatiaCaptureImportScope == EScope.eExclude)
            {
                GC.KeepAlive(this);
                return false;
            }
            if (importPreferences.CatiaCaptureImportScope == EScope.eIncludeWithComponent)
            {
                if (isTopLevelComponent)
                {
                    GC.KeepAlive(this);
                    return true;
                }
                var rtrn = NameMatchesViewPromotionPattern(component.PublishedName);
                GC.KeepAlive(this);
                return rtrn;
            }
            GC.KeepAlive(this);
            return false;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        private bool ShouldAddCrumb(INamedView view, CadDocBreadCrumbPath myCrumb)
        {
            // A two-level crumb is not added when the view already shows an occurrence ending in the same id.
            if (myCrumb != null && myCrumb.Depth == 2)
            {
                foreach (var fp in view.EntitiesToShow)
                {
                    var parentEntityFp = fp as TemporaryOccurrencesFingerprint;

                    //catches only temp instance finger prints
                    if (parentEntityFp == null)
                    {
                        continue;
                    }
                    CadDocBreadCrumbPath path = parentEntityFp.BreadCrumbPath;

                    // myCrumb's last id is compared with the last id of every shown occurrence
                    // fingerprint, whatever that fingerprint's depth. For example, [-999, 42] is
                    // skipped when the view shows [10, 77, 42]. A null crumb, or one of any other
                    // depth, always passes.
                    int viewedFp = myCrumb[myCrumb.Depth - 1];
                    int myFp = path[path.Depth - 1];

                    if (viewedFp == myFp)
                    {
                        GC.KeepAlive(this);
                        return false;
                    }
                }
            }
            GC.KeepAlive(this);
            return true;
        }

        /// <summary>
        /// This overload adds without the duplicate check. Overloads are chosen by the argument's
        /// compile-time type, so a fingerprint typed as ICoreFingerprint always comes here.
        /// </summary>
        private void AddEntityToView(INamedView view, ICoreFingerprint fp)
        {
            view.AddEntityToShow(fp);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Runs the duplicate check on the fingerprint's occurrence path before adding.
        /// </summary>
        private void AddEntityToView(INamedView view, TemporarySupplementalGeometryFingerprint fp)
        {
            if (ShouldAddCrumb(view, fp.OccurrencePath))
            {
                view.AddEntityToShow(fp);
            }
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Runs the duplicate check on the fingerprint's breadcrumb path before adding.
        /// </summary>
        private void AddEntityToView(INamedView view, TemporaryOccurrencesFingerprint fp)
        {
            if (ShouldAddCrumb(view, (fp.BreadCrumbPath)))
            {
                view.AddEntityToShow(fp);
            }
            GC.KeepAlive(this);
        }


        /// <summary>
        /// Uses Dictionary.Add, so registering the same entity twice throws ArgumentException; each
        /// entity must be registered only once.
        /// </summary>
        private void SetVisibility(ICadEntity entity, [MarshalAs(UnmanagedType.U1)] bool isVisible)
        {
            entityVisibilityMap.Add(entity, isVisible);
            GC.KeepAlive(this);
        }

#endregion

        // variables
#region variables

        public const string VIEW_PREFIX = "CatiaView_";
        /// <summary>
        /// Size in pixels that CreateReferencePlane fixes datum-plane visuals to; being static, it
        /// is shared by all objects of this class.
        /// </summary>
        private static float catiaPlaneSizeInPixels = 60.0f;

        // Components by storage name and reference name.
        Dictionary<string, Dictionary<string, ICadDagComponent>> componentDictionary;
        //Tracks visibility of entities
        Dictionary<ICadEntity, bool> entityVisibilityMap;
        /// <summary>
        /// Holds the first component id recorded for each storage name by AddNewComponentToMaps;
        /// later components with the same storage name do not replace it.
        /// </summary>
        Dictionary<string, int> storageName2ComponentId;
        Dictionary<string, ICadAssembly> pid2ProductAssembly;
        /// <summary>
        /// Character that ends the display part of a path segment; it is set once, in the
        /// constructor.
        /// </summary>
        ushort triangleSplitter;
        /// <summary>
        /// Cache read by FindByPTag, keyed by an unsigned tag.
        /// </summary>
        Dictionary<uint, object> ptagCache;
        /// <summary>
        /// Per-object counter, starting at 600, that AddMeshToPart increments for each mesh id it
        /// hands out.
        /// </summary>
        int s_idGenerator;
        /// <summary>
        /// Action id of the current import. Most filters in this class compare against it, and new
        /// geosets and free-parts geometry are stamped with it.
        /// </summary>
        int importActionId;
        Color4f defaultFaceColor;

        float scaleFactor;
        /// <summary>
        /// Preferences read by the scope and promotion-pattern checks; it is null until assigned,
        /// and those checks dereference it.
        /// </summary>
        CatiaIntegrationFormatImportPreferences importPreferences;
        /// <summary>
        /// Target document through whose product all creation and lookup calls go; it is null until
        /// assigned.
        /// </summary>
        ICadDocument cadDoc;
        /// <summary>
        /// Logger for warnings and errors; it is null after construction, so every method that logs
        /// needs it assigned first.
        /// </summary>
        ILogger logger;

        unsafe SPAIopImportOptionsCatiaV5* catiaOptions; // non-owner
        unsafe SPAIopPolicy* importPolicy; // non-owner
        /// <summary>
        /// Font stack with the default font at index 0; the last element is the top.
        /// </summary>
        List<VisualFont> fontStack;
#endregion

#region Dispose Pattern

        /// <summary>
        /// Calls atc only when disposing is true; with false it does nothing.
        /// </summary>
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                atc();
            }
        }

        /// <summary>
        /// Disposes and then suppresses finalization for this object.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }
#endregion
    }
}
