/*
 * Keeps the geometry of one CAD part. This includes brep bytes and tessellated meshes held per
 * slot in a sharable heavy pool, optional named bodies with their own meshes, tessellation
 * settings per variant, a default colour, a bounding box and a geometric signature. Most queries
 * check for bodies first, then whether the latest mesh is visualization-only, and otherwise use
 * the brep, searching slots downward from the requested one until data is found. Meshes are
 * rebuilt from brep bytes through a kernel and stored under a process key, so an unchanged mesh
 * can be reused. The part reads and writes itself as XML, with brep, mesh and body sections in a
 * fixed order that reader and writer share.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Xml;
using Selmevex.Core.Component.Cad.Implementation.Documents.Primitives;
using Selmevex.Core.Component.Cad.Interfaces.CommandSets;
using Selmevex.Core.Component.Cad.Interfaces.Documents;
using Selmevex.Core.Component.Cad.Interfaces.Documents.Primitives;
using Selmevex.Core.Component.Cad.Interfaces.Fingerprints;
using Selmevex.Core.Component.Cad.Interfaces.Toolkits.Kernel;
using Selmevex.Core.Framework.Interfaces.DynamicObjectModel;
using Selmevex.Core.Framework.Interfaces.Utility;
using Selmevex.Core.Framework.Implementation.Logging.Documents;
using Selmevex.Core.Framework.Implementation.DynamicObjectModel;
using Selmevex.Core.Framework.Implementation.Utility;
using Selmevex.Core.Framework.Interfaces.Logging;
using Selmevex.Core.Framework.Interfaces.Utility.CustomEventArgs;
using Selmevex.Core.Framework.Interfaces.Utility.Math;

namespace Selmevex.Core.Component.Cad.Implementation.Documents
{
    /// <summary>
    /// Binary serialization skips the body list and primitives, so after deserialization Bodies is
    /// empty until bodies are read or added, and primitives are rebuilt in OnDeserialization.
    /// </summary>
    [Serializable]
    public class CadDocPart : CadDocDagComponent, ICadPart
    {
        /// <summary>
        /// Holds the brep and mesh records of this part, indexed by slot. VariantBrepsInit replaces
        /// it, DeepCopy gives the copy its own, and ShallowCopy shares the same object between both
        /// parts.
        /// </summary>
        private ICadSharableHeavyPool sharableHeavyPool;

        /// <summary>
        /// One list per tessellation setting, each keyed by variant. SetMeshControls writes all of
        /// them at the active variant key, and the matching getters read them back, giving a fixed
        /// default when a list holds nothing for that key.
        /// </summary>
        private CadDocVariantDataList tessellationAngleVariants;
        private CadDocVariantDataList tessellationChordHeightVariants;
        private CadDocVariantDataList tessellationMaxStepSizeVariants;
        private CadDocVariantDataList tessellateType;
        private CadDocVariantDataList tessellationMeshOptimizationPercent;
        private CadDocVariantDataList tessellationSmoothAngle;
        private CadDocVariantDataList tessellationPreserveColorBoundaries;
        private CadDocVariantDataList tessellationMaxHoleSize;
        private CadDocVariantDataList tessellationMinHoleSize;
        private CadDocVariantDataList tessellationMeshOptimizationHolePlanarAngleTolerance;
        /// <summary>
        /// Unlike the lists above, this is a single value for all variants. ReadMeshData also
        /// overwrites it for each mesh record, so after loading it holds the value of the last
        /// record read.
        /// </summary>
        private EMeshGeneration meshGeneration;

        /// <summary>
        /// Only stored here and carried through XML; nothing in this class changes behaviour on it.
        /// </summary>
        private bool isPartActuallyABody;
        /// <summary>
        /// Shared by all parts in the process; each use post-increments it, so meshes made in
        /// ReadMeshData, QuarantineDudPart and CollapseBodiesToPart get distinct, rising time
        /// stamps.
        /// </summary>
        private static uint sMeshTimeStamper = 32323;
        /// <summary>
        /// Null until the first body is added or read; ModifiableBodies, Bodies and
        /// ModifiableBodiesCount turn null into an empty sequence or zero.
        /// </summary>
        [NonSerialized]
        private List<ICadModifiableBody> modifiableBodies;

        /// <summary>
        /// AddNamedBody grows this box in place, and ReplacePartMesh and CollapseBodiesToPart set
        /// it in place, so those changes bypass the notifying BBox setter.
        /// </summary>
        private BBox bBox = new BBox();
        private Color4f defaultColor = Color4f.DefaultColor;
        /// <summary>
        /// A formatter does not run field initializers, so this non-serialized field comes back
        /// null and OnDeserialization has to create it again.
        /// </summary>
        [NonSerialized]
        private IPrimitives primitives = new Primitives.Primitives();

        /// <summary>
        /// Each new part starts with its own empty pool and empty tessellation lists; the base
        /// constructor runs before either is built.
        /// </summary>
        public CadDocPart(ICadDocument ownerDocument, int? id = null)
            :base(ownerDocument, id)
        {
            VariantBrepsInit();
            VariantTessellationInit();
        }

        // This method is called by the Formatter when deserialization is complete.
        public override void OnDeserialization(Object sender)
        {
            // Recreated before the base call because the non-serialized field is null after binary
            // deserialization.
            primitives = new Primitives.Primitives();
            base.OnDeserialization(sender);
        }

        #region ICadPart Members

        /// <summary>
        /// MemberwiseClone copies every field reference; the steps below then give the copy its own
        /// signature, tessellation lists, id, pool, body list and box.
        /// </summary>
        public ICadPart DeepCopy(ICadDocument ownerDocument, bool keepOriginalId, string newName, string newPublishedName, int newActionId, bool keepOriginalSupplementalGeometryIds, bool copyAll)
        {
            // Just in case there could be an exception, so we don't want to
            //    remove a document's index
            ownerDocument.GetProduct().ClearFastNameIndex();

            var originalId = OwnerCadDoc.Id;
            CadDocPart newPart = (CadDocPart)MemberwiseClone();
            newPart.BranchFromOriginal();
            newPart.Name = newName;
            newPart.PublishedName = newPublishedName;
            newPart.ActionId = newActionId;
            // Copying the signature keeps later changes to the copy's signature away from this
            // part.
            newPart.GeometricSignature = new CadGeometricSignature(this.GeometricSignature);

            // Gives the copy new, empty tessellation lists, so per-variant settings are not
            // carried over. GetMeshControls on the copy returns the defaults until SetMeshControls
            // runs, although meshGeneration is kept by the clone.
            newPart.VariantTessellationInit();

            // The owner is set without an update before the id changes and entities are copied; it
            // is assigned once more through the property at the end, after the copy is complete.
            newPart.SetOwnerCadDocNoUpdate(ownerDocument);

            // With keepOriginalId true, the copy keeps this part's id, and the pool's searches by
            // owner id see both parts under the same id.
            if (keepOriginalId == false)
            {
                newPart.MakeNewId();
            }

            // Deep copy shared stuff off the doc
            newPart.sharableHeavyPool = sharableHeavyPool.Copy(newPart);

            // The copy gets its own body list and box, so bodies added to it or growth of its box
            // leave this part as it is.
            newPart.modifiableBodies = modifiableBodies == null ? null : new List<ICadModifiableBody>(modifiableBodies);
            newPart.bBox = new BBox(bBox.Min, bBox.Max);


            newPart.sourceCadIdTrails = null;


            // Runs after id, owner and pool are in place, so contained entities are copied against
            // the copy's final state.
            newPart.DeepCopyContainedEntities(keepOriginalSupplementalGeometryIds, copyAll);

            newPart.OwnerCadDoc = ownerDocument;

            return newPart;
        }

        /// <summary>
        /// The copy shares this part's pool, body list and bounding box object, so brep, mesh, body
        /// or box changes made through either part show in both. Only the tessellation lists are
        /// new and empty; id and names stay the same.
        /// </summary>
        public ICadPart ShallowCopy(ICadDocument ownerDocument)
        {
            CadDocPart newPart = (CadDocPart)MemberwiseClone();
            newPart.VariantTessellationInit();
            newPart.SetOwnerCadDocNoUpdate(ownerDocument);

            newPart.sharableHeavyPool = sharableHeavyPool;

            return(newPart);
        }

        /// <summary>
        /// list of ICadBody's inside Part
        /// </summary>
        public IEnumerable<ICadBody> Bodies
        {
            // Builds a new list on each call by asking each modifiable body for its body, so the
            // result does not follow later additions; with no bodies it returns an empty array.
            get
            {
                if (modifiableBodies == null)
                {
                    return new ICadBody[0];
                }
                else
                {
                    var bodies = new List<ICadBody>();
                    foreach (var modifiableBody in modifiableBodies)
                    {
                        bodies.Add(modifiableBody.GetBody());
                    }
                    return bodies;
                }
            }
        }

        public IEnumerable<ICadModifiableBody> ModifiableBodies
        {
            // When bodies exist, this returns the live list itself, so a caller holding it sees
            // later additions.
            get
            {
                if (modifiableBodies == null)
                {
                    return new ICadModifiableBody[0];
                }
                else
                {
                    return modifiableBodies;
                }
            }
        }

        /// <summary>
        /// Refuses a body whose owner id differs from this part's id and has the product check the
        /// body id for uniqueness. It then wraps the body in a CadDocModifiableBody, creating the
        /// list on first use.
        /// </summary>
        private void AddModifiableBody(ICadBody body)
        {
            if (body.OwnerComponentId != Id)
            {
                throw new Exception("OwnerComponentId mismatch");
            }
            if (modifiableBodies == null)
            {
                modifiableBodies = new List<ICadModifiableBody>();
            }
            var bodyId = body.Id;
            OwnerCadDoc.GetProduct().CheckForUniqueId(bodyId);
            modifiableBodies.Add(new CadDocModifiableBody(body, this));
        }
        /// <summary>
        /// liste of CadComponent instance occurrences containing this CadPart
        /// </summary>
        public IEnumerable<ICadComponentOccurrence> PartOccurrences
        {
            get
            {
                // The product looks the occurrences up by this part's id.
                return OwnerCadDoc.GetProduct().GetOccurrencesForEntity(this.Id);
            }
        }

        /// <summary>
        /// the number of CadComponent instance occurrences containing this CadPart
        /// </summary>
        public int PartOccurrenceCount
        {
            get
            {
                // Counts by walking the whole occurrence sequence, so it costs as much as
                // enumerating PartOccurrences.
                int count = 0;
                foreach (ICadOccurrence addLink in PartOccurrences)
                {
                    count++;
                }

                return count;
            }
        }

        public int CurrentFaceCount
        {
            get
            {
                // Uses exactly one source, in this order: the summed face counts of all body
                // meshes, then the latest mesh if it is visualization-only, then the brep at or
                // below the active variant. The result is 0 when the chosen source is missing.
                // Example: two bodies with 6 and 4 faces give 10, whatever the brep holds.
                int numFaces = 0;
                if (BodiesCount > 0)
                {
                    foreach (ICadBody body in Bodies)
                    {
                        numFaces += body.GetMesh().FaceCount;
                    }
                }
                else if (IsVisualizationOnlyPart)
                {
                    var shareableMesh = GetSharableMesh();
                    if (shareableMesh != null)
                    {
                        numFaces = shareableMesh.FaceCount;
                    }
                }
                else
                {
                    var shareableBrep = GetBrep();
                    if (shareableBrep != null)
                    {
                        numFaces = shareableBrep.FaceCount;
                    }
                }
                return numFaces;
            }
        }
        #endregion

        /// <summary>
        /// With bodies, all body polygon counts are summed whatever their mesh generation. Without
        /// bodies, only the latest part mesh counts, and only when it is user-defined; otherwise
        /// the result is 0.
        /// </summary>
        public int CountUserDefinedPolygons()
        {
            if (BodiesCount > 0)
            {
                var count = 0;
                foreach (var cadBody in Bodies)
                {
                    count += cadBody.GetMesh().GetNumberOfPolygons();
                }
                return count;
            }

            var sharableMeshData = sharableHeavyPool.FindLatestSharableMeshByOwnerId(Id);
            if (sharableMeshData != null &&
                sharableMeshData.GetMeshControls().MeshGeneration == EMeshGeneration.eUserDefined)
            {
                return sharableMeshData.NumberOfPolygons;
            }

            return 0;
        }

        /// <summary>
        /// Same sources as CountUserDefinedPolygons, but without the mesh generation filter.
        /// </summary>
        public int CountPolygons()
        {
            if (BodiesCount > 0)
            {
                var count = 0;
                foreach (var cadBody in Bodies)
                {
                    count += cadBody.GetMesh().GetNumberOfPolygons();
                }
                return count;
            }

            var sharableMeshData = sharableHeavyPool.FindLatestSharableMeshByOwnerId(Id);
            if (sharableMeshData != null)
            {
                return sharableMeshData.NumberOfPolygons;
            }

            return 0;
        }


        public Color4f DefaultColor
        {
            get
            {
                return defaultColor;
            }
            set
            {
                // Besides being stored, this value stands in for faces without a colour attribute
                // in DominantColor and GetFaceColor.
                defaultColor = value;
                NotifyObservers(null, DocUpdateType.Misc);
            }
        }

        public Color4f DominantColor
        {
            get
            {
                // The part mesh is fetched first but replaced by the first body's mesh when bodies
                // exist, so any other bodies do not count.
                IPartMesh aPartMesh = GetMesh();
                if (BodiesCount > 0)
                {
                    aPartMesh = Bodies.First().GetMesh();
                }
                if (aPartMesh != null  &&  aPartMesh.FaceCount > 0)
                {
                    // Faces without a colour attribute count as the default colour, so a mesh
                    // without coloured faces gives the default colour back.
                    var colors = aPartMesh.TriStripFaceList.Select(face => face.HasColorAttribute ? face.Color : defaultColor).ToList();
                    return GetDominantColor(colors);
                }
                return defaultColor;
            }
        }

        /// <summary>
        /// Counts colours by their packed 32-bit value, so two Color4f values that pack alike count
        /// as one colour. Example: red, blue, red gives red with a count of 2.
        /// </summary>
        private Color4f GetDominantColor(ICollection<Color4f> colorList)
        {
            if (colorList.Count == 0)
            {
                return defaultColor;
            }

            Dictionary<UInt32, int> colorToNumberOfOccurrences = new Dictionary<uint, int>();

            foreach (var color in colorList)
            {
                var color32 = color.ToUint32();

                if (colorToNumberOfOccurrences.ContainsKey(color32))
                {
                    colorToNumberOfOccurrences[color32] += 1;
                }
                else
                {
                    colorToNumberOfOccurrences.Add(color32, 1);
                }
            }

            // The strict less-than keeps the key met first in the dictionary's enumeration among
            // those with the highest count; a later key with an equal count does not replace it.
            uint maxColor = 0;
            int maxNumberOfOccurrences = 0;
            foreach (var keyValuePair in colorToNumberOfOccurrences)
            {
                if (maxNumberOfOccurrences < keyValuePair.Value)
                {
                    maxColor = keyValuePair.Key;
                    maxNumberOfOccurrences = keyValuePair.Value;
                }
            }

            // Maps the winning packed value back to the first input colour that packs to it, so
            // the caller gets one of the given Color4f values rather than one rebuilt from the
            // integer.
            foreach (var color in colorList)
            {
                if (color.ToUint32() == maxColor)
                {
                    return color;
                }
            }

            // The list is non-empty and every key came from one of its colours, so the loop above
            // returns before reaching this line.
            throw new Exception("Programming error");
        }


        public BBox BBox
        {
            get
            {
                return bBox;
            }
            // Only replacing the whole box here notifies observers; the code in this class that
            // changes Min and Max or calls Set and Add on the existing box does not.
            set
            {
                bBox = value;
                NotifyObservers(null, DocUpdateType.BoundingBox);
            }
        }

        public int NumberOfMeshes
        {
            get
            {
                return sharableHeavyPool.GetNumberOfMeshesByOwner(Id);
            }
        }

        public int BrepMemoryUsage
        {
            get
            {
                // Sums the stored byte size of every non-null brep record in slots 0 to
                // NumberOfVariants minus one; the data arrays are fetched only so the size can be
                // read.
                int brepTotalMemory = 0;
                for (int variantIndex = 0; variantIndex < NumberOfVariants; ++variantIndex)
                {
                    var breps = sharableHeavyPool.GetSharableBreps(variantIndex);

                    foreach (var brepRecord in breps.DataList)
                    {
                        if (brepRecord != null)
                        {
                            byte[] data;
                            int brepSize;
                            brepRecord.GetBrepData(out data, out brepSize);
                            brepTotalMemory += brepSize;
                        }
                    }
                }
                return brepTotalMemory;
            }
        }

        public int MeshMemoryUsage
        {
            get
            {
                int totalMemory = 0;
                // With bodies, only body meshes are summed and the pool is not consulted.
                // Otherwise every non-null mesh record at every mesh index is summed, with the
                // loop bounded by the pool's mesh index count rather than NumberOfVariants.
                if (BodiesCount > 0)
                {
                    foreach (var body in Bodies)
                    {
                        totalMemory += body.GetMesh().MeshMemoryUsage;
                    }
                    return totalMemory;
                }

                var numberOfMeshIndices = sharableHeavyPool.GetNumberOfMeshIndices();
                for (int variantIndex = 0; variantIndex < numberOfMeshIndices; ++variantIndex)
                {
                    var meshes = sharableHeavyPool.GetSharableMeshes(variantIndex);

                    foreach (var mesh in meshes.DataList)
                    {
                        if (mesh != null)
                        {
                            totalMemory += mesh.GetMesh().MeshMemoryUsage;
                        }
                    }
                }
                return totalMemory;
            }
        }

        public bool IsVisualizationOnlyPart
        {
            get
            {
                // True only when this part has a latest mesh and it carries the viz-only flag; a
                // part with no mesh counts as not viz-only and takes the brep path elsewhere.
                ICadSharableMeshData sharableMesh = GetSharableMesh();
                return sharableMesh != null && sharableMesh.IsVizOnlyPart;
            }
        }

        public bool IsPartActuallyABody
        {
            get
            {
                return isPartActuallyABody;
            }
            set
            {
                isPartActuallyABody = value;
            }
        }

        public override IDynamicObjectType ObjectType
        {
            get { return StandardDynamicObjectTypes.ComponentType; }
        }
        #region ICadPart Members

        /// <summary>
        /// Replaces the pool with a new one owned by this part; the old pool object is dropped, not
        /// cleared.
        /// </summary>
        private void VariantBrepsInit()
        {
            this.sharableHeavyPool = new CadDocSharableHeavyPool( this );
        }

        private void VariantTessellationInit()
        {
            tessellationAngleVariants = new CadDocVariantDataList(EVariantDataType.EDouble, this);
            tessellationChordHeightVariants = new CadDocVariantDataList(EVariantDataType.EDouble, this);
            tessellationMaxStepSizeVariants = new CadDocVariantDataList(EVariantDataType.EDouble, this);
            tessellateType = new CadDocVariantDataList(EVariantDataType.EInt, this);
            tessellationMeshOptimizationPercent = new CadDocVariantDataList(EVariantDataType.EDouble, this);
            tessellationSmoothAngle = new CadDocVariantDataList(EVariantDataType.EDouble, this);
            tessellationPreserveColorBoundaries = new CadDocVariantDataList(EVariantDataType.EInt, this);
            tessellationMaxHoleSize =  new CadDocVariantDataList(EVariantDataType.EDouble, this);
            tessellationMinHoleSize =  new CadDocVariantDataList(EVariantDataType.EDouble, this);
            tessellationMeshOptimizationHolePlanarAngleTolerance = new CadDocVariantDataList(EVariantDataType.EDouble, this);

        }

        public override string ToString()
        {
            // The invariant culture keeps the number formatting of the id independent of the
            // machine's locale.
            return string.Format(System.Globalization.CultureInfo.InvariantCulture, "CadDocPart '{0}'/'{1}', id {2}", Name, PublishedName, Id);
        }

        /// <summary>
        /// Writes every setting at the current ActiveVariantKey, so the intended variant must be
        /// active before the call; meshGeneration is stored once for all variants.
        /// </summary>
        public void SetMeshControls(MeshControls meshSettings)
        {
            tessellationAngleVariants.AssignItem(ActiveVariantKey, meshSettings.FacetAngle);
            tessellationChordHeightVariants.AssignItem(ActiveVariantKey, meshSettings.ChordHeight);
            tessellationMaxStepSizeVariants.AssignItem(ActiveVariantKey, meshSettings.MaxFacetSize);
            tessellateType.AssignItem(ActiveVariantKey, (Int32)meshSettings.TessellateType);
            tessellationMeshOptimizationPercent.AssignItem(ActiveVariantKey, meshSettings.MeshOptimizationPercent);
            tessellationSmoothAngle.AssignItem(ActiveVariantKey, meshSettings.SmoothAngle);
            tessellationPreserveColorBoundaries.AssignItem(ActiveVariantKey, meshSettings.PreserveColorBoundaries);
            tessellationMinHoleSize.AssignItem(ActiveVariantKey, meshSettings.MinHoleSize);
            tessellationMaxHoleSize.AssignItem(ActiveVariantKey, meshSettings.MaxHoleSize);
            tessellationMeshOptimizationHolePlanarAngleTolerance.AssignItem(ActiveVariantKey,
                meshSettings.MeshOptimizationHolePlanarAngleTolerance);

            meshGeneration = meshSettings.MeshGeneration;
        }

        /// <summary>
        /// Each field is the freshest data at the active variant, or its getter's fixed default
        /// when there is none; a part never given settings yields defaults throughout.
        /// </summary>
        public MeshControls GetMeshControls()
        {
            return new MeshControls()
                       {
                           FacetAngle=GetTessellationAngle(),
                           ChordHeight=GetTessellationChordHeight(),
                           MaxFacetSize=GetTessellationMaxStepSize(),
                           TessellateType=GetTessellationTessellateType(),
                           MeshOptimizationPercent=GetTessellationMeshOptimizationPercent(),
                           SmoothAngle=GetTessellationSmoothAngle(),
                           PreserveColorBoundaries=GetTessellationPreserveColorBoundaries(),
                           MinHoleSize=GetTessellationMinHoleSize(),
                           MaxHoleSize=GetTessellationMaxHoleSize(),
                           MeshOptimizationHolePlanarAngleTolerance = GetMeshOptimizationHolePlanarAngleTolerance(),
                           MeshGeneration=meshGeneration
                       };
        }

        private double GetMeshOptimizationHolePlanarAngleTolerance()
        {
            CadDocVariantData variant = tessellationMeshOptimizationHolePlanarAngleTolerance.GetFreshestData(ActiveVariantKey);
            if (variant == null)
            {
                // 1.0 is returned when the active variant has no tolerance stored.
                return 1.0;
            }
            return variant.ToDouble();
        }

        private double GetTessellationChordHeight()
        {
            CadDocVariantData variant = tessellationChordHeightVariants.GetFreshestData(ActiveVariantKey);
            if (variant == null)
            {
                // -1.0 is returned when no chord height is stored; the max step size and facet
                // angle getters below return the same value when unset.
                return -1.0;
            }
            else
            {
                return variant.ToDouble();
            }
        }
        private double GetTessellationMaxStepSize()
        {
            CadDocVariantData variant = tessellationMaxStepSizeVariants.GetFreshestData(ActiveVariantKey);
            if (variant == null)
            {
                return -1.0;
            }
            else
            {
                return variant.ToDouble();
            }
        }
        private double GetTessellationAngle()
        {
            CadDocVariantData variant = tessellationAngleVariants.GetFreshestData(ActiveVariantKey);
            if (variant == null)
            {
                return -1.0;
            }
            else
            {
                return variant.ToDouble();
            }
        }

        private TessellationType GetTessellationTessellateType()
        {
            CadDocVariantData variant = tessellateType.GetFreshestData(ActiveVariantKey);
            if (variant == null)
            {
                // Without stored data the type is GeometricAndMesh; stored integers are cast back
                // to the enum as SetMeshControls wrote them.
                return TessellationType.GeometricAndMesh;
            }
            else
            {
                return (TessellationType)variant.ToInt();
            }
        }
           private double GetTessellationMeshOptimizationPercent()
        {
            CadDocVariantData variant = tessellationMeshOptimizationPercent.GetFreshestData(ActiveVariantKey);
            if (variant == null)
            {
                // 50.0 is returned when no optimization percent is stored.
                return 50.0;
            }
            else
            {
                return variant.ToDouble();
            }
        }

        private double GetTessellationSmoothAngle()
        {
            CadDocVariantData variant = tessellationSmoothAngle.GetFreshestData(ActiveVariantKey);
            if (variant == null)
            {
                // 30.0 is returned when no smooth angle is stored.
                return 30.0;
            }
            else
            {
                return variant.ToDouble();
            }
        }
        private int GetTessellationPreserveColorBoundaries()
        {
            CadDocVariantData variant = tessellationPreserveColorBoundaries.GetFreshestData(ActiveVariantKey);
            if (variant == null)
            {
                // 0 is returned when no colour boundary flag is stored.
                return 0;
            }
            else
            {
                return variant.ToInt();
            }
        }
        private double GetTessellationMinHoleSize()
        {
            CadDocVariantData variant = tessellationMinHoleSize.GetFreshestData(ActiveVariantKey);
            if (variant == null)
            {
                // The min and max hole size getters both give 1.0 when unset.
                return 1.0;
            }
            else
            {
                return variant.ToDouble();
            }
        }
        private double GetTessellationMaxHoleSize()
        {
            CadDocVariantData variant = tessellationMaxHoleSize.GetFreshestData(ActiveVariantKey);
            if (variant == null)
            {
                return 1.0;
            }
            else
            {
                return variant.ToDouble();
            }
        }

        /// <summary>
        /// Stores the bytes in slot 0 under the process key, with this part as owner; the overload
        /// below lets the caller choose the slot.
        /// </summary>
        public ICadSharableBrepData SetBrepData(byte[] brepData, int dataSize, string processKey)
        {
            return sharableHeavyPool.AddBrepData(this, 0, processKey, brepData, dataSize);
        }

        public ICadSharableBrepData SetBrepData(byte[] brepData, int dataSize, string processKey, int slotIndex)
        {
            return sharableHeavyPool.AddBrepData(this, slotIndex, processKey, brepData, dataSize);
        }

        /// <summary>
        /// Uses the downward slot search of FindBrep from the active variant; with no brep there or
        /// in any lower slot, it returns null data and size 0.
        /// </summary>
        public void GetBrepData(out byte[] brepData, out int dataSize)
        {
            ICadSharableBrepData sharable = FindBrep(ActiveVariantKey);
            if (sharable != null)
            {
                sharable.GetBrepData(out brepData, out dataSize);
            }
            else
            {
                brepData = null;
                dataSize = 0;
            }
        }

        public IPartMesh GetMesh()
        {
            return GetSharableMesh()?.GetMesh();
        }

        public IPrimitives GetPrimitives()
        {
            return primitives;
        }

        /// <summary>
        /// Asks the pool for the latest mesh owned by this part's id; the active variant key plays
        /// no part in the choice.
        /// </summary>
        public ICadSharableMeshData GetSharableMesh()
        {
            return sharableHeavyPool.FindLatestSharableMeshByOwnerId(this.Id);
        }

        public ICadSharableMeshData SetMesh(string processKey, IPartMesh mesh, MeshControls meshControls, uint timeStamp, bool isDoubleSided, int sourceBrepVariantKey)
        {
            // Overload that always targets mesh index 0; the next one takes the index from the
            // caller.
            return sharableHeavyPool.AddMeshData(this, 0, processKey, mesh, meshControls, timeStamp, isDoubleSided, sourceBrepVariantKey);
        }

        public ICadSharableMeshData SetMesh(string processKey, IPartMesh mesh, MeshControls meshControls, uint timeStamp, bool isDoubleSided, int sourceBrepVariantKey, int meshIndex)
        {
            return sharableHeavyPool.AddMeshData(this, meshIndex, processKey, mesh, meshControls, timeStamp, isDoubleSided, sourceBrepVariantKey);
        }

        public ICadSharableBrepData GetBrep()
        {
            return FindBrep(ActiveVariantKey);
        }

        /// <summary>
        /// Walks down from inputSlot to slot 0 and returns the first brep owned by this part.
        /// Example: with slot 2 empty and slot 1 filled, inputSlot 2 returns the brep from slot 1;
        /// a negative slot, or no brep at or below it, returns null.
        /// </summary>
        public ICadSharableBrepData FindBrep(int inputSlot)
        {
            ICadSharableBrepData result = null;
            while ((inputSlot >= 0) && (result == null))
            {
                result = sharableHeavyPool.FindSharableBrepByOwnerId(inputSlot, Id);
                inputSlot--;
            }
            return result;
        }

        public IList<ICadFace> FacesByFingerprint(ICoreFingerprint faceFingerprint, int variantKey)
        {
            // Viz-only parts search mesh faces and all other parts search brep faces, both found
            // with the downward slot search.
            if (IsVisualizationOnlyPart)
            {
                return FindMesh(variantKey).FindFacesByFingerprint(faceFingerprint);
            }
            else
            {
                return FindBrep(variantKey).FindFacesByFingerprint(faceFingerprint);
            }
        }

        /// <summary>
        /// The same downward slot search as FindBrep, applied to mesh records.
        /// </summary>
        public ICadSharableMeshData FindMesh(int inputSlot)
        {
            ICadSharableMeshData result = null;
            while ((inputSlot >= 0) && (result == null))
            {
                result = sharableHeavyPool.FindSharableMeshByOwnerId(inputSlot, Id);
                inputSlot--;
            }
            return result;
        }

        public string GetProcessKey(int slotIndex)
        {
            // Picks mesh or brep the same way as FacesByFingerprint and gives null when neither is
            // found.
            ICadSharableHeavyData sharableHeavyData = IsVisualizationOnlyPart ? (ICadSharableHeavyData) FindMesh(slotIndex) : FindBrep(slotIndex);
            return sharableHeavyData != null ? sharableHeavyData.ProcessKey : null;
        }

        public void ResolveOccurrencesSharables()
        {
            sharableHeavyPool.ResolveOccurrencesSharables(OwnerCadDoc);
        }

        public void ClearSharableHeavyPool()
        {
            sharableHeavyPool.Clear();
        }

        public int GetSharableHeavyPoolMeshTotal()
        {
            return sharableHeavyPool.GetMeshTotal();
        }

        public int GetSharableHeavyPoolBrepTotal()
        {
            return sharableHeavyPool.GetBrepTotal();
        }

        public IEnumerable<ICadSharableBrepData> GetSharableBrepsForAllVariants()
        {
            // Chains the non-null brep records of slots 0 to NumberOfVariants minus one with lazy
            // Concat, so the null filter runs only when the result is enumerated; with no variants
            // it returns null rather than an empty sequence.
            IEnumerable<ICadSharableBrepData> allSharableBreps = null;
            for (int variantIndex = 0; variantIndex < NumberOfVariants; variantIndex++)
            {
                var sharablesPerVariant = sharableHeavyPool.GetSharableBreps(variantIndex).DataList.Where(sbd => sbd != null);
                allSharableBreps = allSharableBreps == null ? sharablesPerVariant : allSharableBreps.Concat(sharablesPerVariant);
            }
            return allSharableBreps;
        }

        public IEnumerable<ICadSharableMeshData> GetSharableMeshesForAllVariants()
        {
            // The mesh counterpart of the method above, bounded by the pool's mesh index count; it
            // also returns null when that count is zero.
            IEnumerable<ICadSharableMeshData> allSharableMeshes = null;
            for (int variantIndex = 0; variantIndex < sharableHeavyPool.GetNumberOfMeshIndices(); variantIndex++)
            {
                var sharablesPerVariant = sharableHeavyPool.GetSharableMeshes(variantIndex).DataList.Where(smd => smd != null);
                allSharableMeshes = allSharableMeshes == null ? sharablesPerVariant : allSharableMeshes.Concat(sharablesPerVariant);
            }
            return allSharableMeshes;
        }

        public void FlipVariantZeroSystemDefinedToUserDefined()
        {
            // Touches slot 0 only; the generation is changed on the controls object each non-null
            // mesh record returns, which CountUserDefinedPolygons and WriteSharableMeshData read.
            foreach (var sharableMesh in sharableHeavyPool.GetSharableMeshes(0).DataList)
            {
                if (sharableMesh != null)
                {
                    sharableMesh.GetMeshControls().MeshGeneration = EMeshGeneration.eUserDefined;
                }
            }
        }

        public void DecrementBrepRefCount(int variantKey)
        {
            // Checks the exact slot only, without the downward search, and does nothing when that
            // slot holds no brep of this part.
            var brep = sharableHeavyPool.FindSharableBrepByOwnerId(variantKey, Id);
            if (brep != null)
            {
                brep.DecrementRefCount(this);
            }
        }

        public ICadSharableMeshData FindSharableMeshByOwner(int meshIndex)
        {
            return sharableHeavyPool.FindSharableMeshByOwnerId(meshIndex, Id);
        }

        public ICadSharableBrepData FindSharableBrepByOwner(int slotIndex)
        {
            return sharableHeavyPool.FindSharableBrepByOwnerId(slotIndex, Id);
        }

        public ICadSharableBrepData FindSharableBrepByProcessKey(int slotIndex, string processKey)
        {
            return sharableHeavyPool.FindSharableBrepByProcessKey(slotIndex, processKey);
        }

        public int GetNumberOfSharableMeshIndices()
        {
            return sharableHeavyPool.GetNumberOfMeshIndices();
        }

        public bool HasExistingMeshWithSameProcessKey(int slotIndex, string processKey)
        {
            // Uses FindMesh, so a mesh in a lower slot counts when the given slot is empty; the
            // result is true only when its key equals processKey exactly.
            ICadSharableMeshData sharableMesh = FindMesh(slotIndex);
            return sharableMesh != null && sharableMesh.ProcessKey == processKey;
        }

        public bool TryToReuseExistingSharableMesh(int slotIndex, string processKey)
        {
            // True means a matching mesh exists and nothing is changed. False means this part's
            // mesh at the exact slot was released and the timestamp updated, so the caller has to
            // build a new mesh.
            var sameMeshExists = HasExistingMeshWithSameProcessKey(slotIndex, processKey);

            if (!sameMeshExists)
            {
                DecrementMeshRefCount(slotIndex);
                UpdateTimestamp();
            }

            return sameMeshExists;
        }

        public IKernelPart NewSourceBrep(int slotIndex, ICadKernel cadKernel)
        {
            // Builds a kernel part from the brep at or below slotIndex, read as binary. It returns
            // null when there is no record, the stored size is zero or loading throws; on a throw
            // the kernel is restarted and a debug message names the owning part id.
            var therecord = FindBrep(slotIndex);
            if (therecord != null)
            {
                try
                {
                    int brepSize;
                    byte[] brepData;
                    therecord.GetBrepData(out brepData, out brepSize);
                    if (brepSize > 0)
                    {
                        return cadKernel.GetFactory().CreateKernelPart(cadKernel, brepData, brepSize,
                                                                EParasolidFormatType.eBinary);
                    }
                }
                catch (System.FormatException)
                {
                    cadKernel.KernelReStartup();
                    LoggingDocument.Instance.Log(LoggingLevel.eDebug, "kernel",
                              String.Format(System.Globalization.CultureInfo.InvariantCulture,
                                            "{0}: brep data is corrupt", therecord.OwnerPartId));
                }
                catch (Exception e)
                {
                    cadKernel.KernelReStartup();
                    LoggingDocument.Instance.Log(LoggingLevel.eDebug, "kernel",
                              String.Format(System.Globalization.CultureInfo.InvariantCulture,
                                            "{0}: Problem loading brep data {1}", therecord.OwnerPartId, e));
                }
            }
            return null;
        }

        public IOutputArgs RetessellateIfNeeded(IKernelPart brep, string brepProcessKey, int meshIndex, MeshControls meshSettings, int sourceBrepVariant)
        {
            IOutputArgs overallResult = new CoreOutputArgs{Success = true};
            // The mesh key is the brep's process key followed by the settings key, and the
            // settings key takes the bounding box size as input, so changed settings or a changed
            // box size can make a new key.
            string processKey = string.Concat(brepProcessKey, meshSettings.MakeProcessKey(BBox.Size()));
            // The old mesh is taken from the exact index, while the key check below also accepts a
            // mesh from a lower index.
            ICadSharableMeshData oldMesh = FindSharableMeshByOwner(meshIndex);

            // When a matching key is found, tessellation is skipped and success is returned
            // without touching any mesh.
            if (!this.HasExistingMeshWithSameProcessKey(meshIndex, processKey))
            {
                IPartMesh mesh = new PartMesh();
                UInt32 timeStamp = 0;
                bool isDoubleSided = false;
                // Tessellation fills the mesh, time stamp and double-sided flag through the ref
                // parameters.
                overallResult = brep.Tessellate(meshSettings, ref mesh, ref timeStamp, ref isDoubleSided);

                //only Decrements Ref and Sets mesh if tesellation was successful
                if (overallResult.Success)
                {
                    // On failure the previous mesh stays in place, and the failed result goes back
                    // to the caller.
                    if (oldMesh != null)
                    {
                        oldMesh.DecrementRefCount(this);
                    }
                    this.SetMesh(processKey, mesh, meshSettings, timeStamp, isDoubleSided, sourceBrepVariant,
                                 meshIndex);
                }
            }
            return overallResult;
        }

        public void RevertToOriginalMesh(ICadKernel cadKernel, int sourceVariantKey)
        {
            // Loads the source variant's brep, resets the active variant's settings to a default
            // MeshControls and retessellates into mesh index 0, then deletes the kernel part. The
            // active variant reset, timestamp and notification that follow also run when no brep
            // could be loaded.
            IKernelPart newBrep = NewSourceBrep(sourceVariantKey, cadKernel);
            if (newBrep != null)
            {
                // The settings are stored before GetMeshControls is read, so the retessellation
                // below uses the defaults as stored for the active variant.
                SetMeshControls(new MeshControls());
                RetessellateIfNeeded(newBrep, GetProcessKey(sourceVariantKey), 0,
                        GetMeshControls(), sourceVariantKey);
                newBrep.Delete();
            }
            ResetActiveVariantKey();
            UpdateTimestamp();
            NotifyObservers(null, DocUpdateType.Revert);

        }

        public void RevertTessellation(ICadKernel cadKernel, int sourceVariantKey, int targetVariantKey)
        {
            //Remove the meshRef
            DecrementMeshRefCount(targetVariantKey);
            // The target slot's mesh is released first. A part with a brep at or below the active
            // variant is then retessellated from the source slot; otherwise only the active
            // variant key is switched to the source.
            if (this.GetBrep() != null)
            {
                RevertToOriginalMesh(cadKernel, sourceVariantKey);
            }
            else
            {
                RevertToOriginalMesh(sourceVariantKey);
            }
        }

        private IEdgeCurve FindEdgeOnBodiesByPid(int edgePid)
        {
            // Returns the first edge with a matching pid, searching bodies in list order, or null.
            foreach (ICadModifiableBody cadModifiableBody in ModifiableBodies)
            {
                foreach (IEdgeCurve curve in cadModifiableBody.GetBody().GetMesh().EdgeList)
                {
                    if (curve.EdgePid == edgePid)
                    {
                        return curve;
                    }
                }
            }
            return null;
        }

        public IEdgeCurve FindEdgeByPid(int edgePid)
        {
            // A part without bodies searches its latest mesh instead.
            if (BodiesCount <= 0)
            {
                return GetMesh().FindEdgeByPid(edgePid);
            }
            return FindEdgeOnBodiesByPid(edgePid);
        }

        public ICadFace FindFaceByPid(int facePid)
        {
            return FindFaceByPid(facePid, ActiveVariantKey);
        }

        public ICadFace FindFaceByPid(int facePid, int variantSlot)
        {
            // Searches bodies first, then the mesh for viz-only parts, otherwise the brep; the
            // last two use the downward slot search.
            if (BodiesCount > 0)
            {
                return FindFaceOnBodiesByPid(facePid);
            }
            if (IsVisualizationOnlyPart)
            {
                return FindMesh(variantSlot).FindFaceByPid(facePid);
            }
            return FindBrep(variantSlot).FindFaceByPid(facePid);
        }

        private ICadFace FindFaceOnBodiesByPid(int facePid)
        {
            foreach (ICadModifiableBody cadModifiableBody in ModifiableBodies)
            {
                // On a match this builds a new CadDocVizFace for the pid with no sharable
                // attached, rather than returning the mesh face, so each call makes a new object.
                foreach (ITriStripFace t in cadModifiableBody.GetBody().GetMesh().TriStripFaceList)
                {
                    if (t.FacePid == facePid)
                    {
                        return new CadDocVizFace(this, null, facePid);
                    }
                }
            }
            return null;
        }

        public IEnumerable<ICadFace> GetFaces()
        {
            return GetFaces(ActiveVariantKey);
        }

        public IEnumerable<ICadFace> GetFaces(int variantKey)
        {
            // Chooses mesh or brep the same way as FindFaceByPid, but without a body check.
            return IsVisualizationOnlyPart ? FindMesh(variantKey).GetFaces() : FindBrep(variantKey).GetFaces();
        }

        public int GetNumberOfFaces(int variantKey)
        {
            return IsVisualizationOnlyPart ? FindMesh(variantKey).FaceCount : FindBrep(variantKey).FaceCount;
        }

        public override EntityType TypeOfEntity
        {
            get { return EntityType.eTypePart; }
        }

        protected override ICoreFingerprint CreateFingerprint()
        {
            // The fingerprint includes the index the product gives for this part's name, along
            // with id, name, signature, action id and source trails.
            return new PartFingerprint(Id, Name, GeometricSignature, ActionId, OwnerCadDoc.GetProduct().FindIndexOfName(this), SourceCadIdTrails);
        }

        #endregion

        public bool HasPerFaceCharacteristics()
        {
            // A part without a brep at or below the active variant gives false.
            var brep = GetBrep();
            return brep != null && brep.GetFaces().Cast<ICadBrepFace>().Any(face => face.HasColorAttribute);
        }

        public int FindVariantSlotIndex(int brepId)
        {
            // Searches slots from the highest down and returns the first slot holding a brep with
            // that id; it throws when no slot has one.
            for (int variantSlot = NumberOfVariants - 1; variantSlot >= 0; variantSlot--)
            {
                var breps = sharableHeavyPool.GetSharableBreps(variantSlot);
                foreach (var sharablebrep in breps.DataList)
                {
                    if (sharablebrep != null)
                    {
                        if (sharablebrep.Id == brepId)
                        {
                            return variantSlot;
                        }
                    }
                }
            }
            throw new Exception(String.Format(System.Globalization.CultureInfo.CurrentCulture, "Brep slot not found for brepId: {0}", brepId));
        }


        public void QuarantineDudPart()
        {
            // Clear data
            this.VariantBrepsInit();
            // Drops all brep and mesh data and tessellation settings. It then stores an empty
            // user-defined mesh at the active variant, marked viz-only, so the part still has a
            // mesh to show. The key uses the same 1e10 argument as ReplacePartMesh and
            // CollapseBodiesToPart.
            this.VariantTessellationInit();
            sharableHeavyPool.Clear();

            // Create a quarantined mesh to display
            MeshControls meshControls = new MeshControls();
            meshControls.MeshGeneration = EMeshGeneration.eUserDefined;
            SetMeshControls(meshControls);
            this.SetMesh(meshControls.MakeProcessKey(1e10), new PartMesh(), meshControls,
                sMeshTimeStamper++, false, ActiveVariantKey);
            GetSharableMesh().IsVizOnlyPart = true;
        }

        protected override void ReadPrimitives(XmlReader reader, Version documentVersion)
        {
            primitives.ReadXml(reader);
        }

        protected override void OnReadXml(XmlReader reader, Version documentVersion, IFingerprintCatalog fingerprintCatalog, AttributeIdAndType[] attributeIds)
        {
            // The v attribute is read before the reader moves anywhere; when it is absent, the
            // PartBodies section below is not read.
            var ccompversion = reader.GetAttribute("v");

            // The color attribute must hold three floats and bbox six doubles; other lengths leave
            // the current values. Setting DefaultColor here notifies observers during the read.
            reader.MoveToAttribute("color");
            var colorFloat = (float[])reader.ReadContentAs(typeof(float[]), null);
            if (colorFloat.Length == 3)
            {
                DefaultColor = new Color4f(colorFloat[0], colorFloat[1], colorFloat[2]);
            }

            reader.MoveToAttribute("bbox");
            var bboxdouble = (Double[]) reader.ReadContentAs(typeof (Double[]), null);
            if (bboxdouble.Length == 6)
            {
                var newMin = new Point3d(bboxdouble[0], bboxdouble[1], bboxdouble[2]);
                var newMax = new Point3d(bboxdouble[3], bboxdouble[4], bboxdouble[5]);
                // The first three values become Min and the last three Max; the existing box is
                // changed in place, without notifying.
                BBox.Min = newMin;
                BBox.Max = newMax;
            }

            reader.MoveToAttribute("signature");
            GeometricSignature.FromString(reader.ReadContentAsString());

            // Optional attribute; when absent the flag keeps its current value.
            if (reader.MoveToAttribute("isPartActuallyABody"))
            {
                IsPartActuallyABody = Boolean.Parse(reader.ReadContentAsString());
            }
            
            // The slot rises for every BRepVariant element, even one that yields no record, so
            // each record lands in the slot matching its position; WriteBrepData writes one
            // element per variant, empty ones included.
            var slot = 0;
            if (reader.MoveToElement() && reader.ReadToDescendant("BRepVariants") )
            {
                if (reader.ReadToDescendant("BRepVariant"))
                {
                    do
                    {
                        var sharable = ReadBrepData(reader, slot);
                        if (sharable != null)
                        {
                            ReadBrepFaceData(reader, sharable);
                        }
                        slot++;
                        reader.MoveToElement();
                    } while (reader.ReadToNextSibling("BRepVariant"));
                }
            }

            slot = 0;
            // Mesh records are numbered by MeshVariant position in the same way, starting again
            // from 0.
            if (reader.ReadToNextSibling("MeshVariants"))
            {
                if (reader.ReadToDescendant("MeshVariant"))
                {
                    do
                    {
                        var sharable = ReadMeshData(reader, slot, documentVersion);
                        if (sharable != null)
                        {
                            ReadVizFaceData(reader, sharable);
                        }
                        slot++;
                        reader.MoveToElement();
                    } while (reader.ReadToNextSibling("MeshVariant"));
                }
            }
            else
            {
                Console.WriteLine("No MeshVariants");
            }

            // PartBodies is read only for data carrying the v attribute, which OnWriteXml always
            // writes.
            if (ccompversion != null)
            {
                if (reader.ReadToNextSibling("PartBodies"))
                {
                    if (reader.ReadToDescendant("PartBody"))
                    {
                        do
                        {
                            ReadBodyData(reader, documentVersion, fingerprintCatalog, attributeIds);
                            reader.MoveToElement();
                        } while (reader.ReadToNextSibling("PartBody"));
                    }
                }
            }


        }
        

        private void ReadBodyData(XmlReader reader, Version documentVersion, IFingerprintCatalog fingerprintCatalog, AttributeIdAndType[] attributeIds)
        {
            // A body read from XML is added straight to the list, without the owner id and unique
            // id checks that AddModifiableBody applies.
            var body = CreateCadModifiableBody();
            body.ReadXml(reader, documentVersion, fingerprintCatalog, attributeIds);

            if (this.modifiableBodies == null)
            {
                modifiableBodies = new List<ICadModifiableBody>();
            }
            this.modifiableBodies.Add(body);
        }

        private ICadModifiableBody CreateCadModifiableBody()
        {
            return new CadDocModifiableBody(this);
        }

        public override int NumberOfPolygons
        {
            get { return CountPolygons(); }
        }

        public override void AddToBoundingBox(BBox boundingBox, Matrix4x4 transform, bool geometryOnly)
        {
            // An empty part box adds nothing; otherwise only the transformed Min and Max corners
            // are added.
            if (!BBox.IsEmpty())
            {
                boundingBox.Add(transform.Transform(BBox.Min));
                boundingBox.Add(transform.Transform(BBox.Max));
            }

            // Unless geometryOnly is set, every vertex of each non-deleted annotation's visual
            // representation is transformed and added, with one scratch point reused for all of
            // them.
            if (!geometryOnly)
            {
                var scratch = new Point3d();
                foreach (var annotation in GdtAnnotationsNotDeleted)
                {
                    foreach (ImmutablePrimitiveCoord argCoordinates in annotation.VisualRepresentation.Vertices)
                    {
                        scratch.Set(argCoordinates.X, argCoordinates.Y, argCoordinates.Z);
                        boundingBox.Add(transform.Transform(scratch));
                    }
                }
            }
        }

        private ICadSharableBrepData ReadBrepData(XmlReader reader, int slot)
        {
            // Returns null when the SharableBRepData or BRepData element is missing, or when the
            // decoded byte count differs from the size attribute. The owner id from
            // ownerEntityPathRefIds0 goes to the pool as read, not replaced by this part's id.
            ICadSharableBrepData sbdRecord = null;
            if (reader.ReadToDescendant("SharableBRepData"))
            {
                reader.MoveToAttribute("processKey");
                var key = reader.ReadContentAsString();

                reader.MoveToAttribute("ownerEntityPathRefIds0");
                var id = reader.ReadContentAsInt();

                reader.MoveToElement();

                if (reader.ReadToDescendant("BRepData"))
                {
                    reader.MoveToAttribute("size");
                    var brepsize = reader.ReadContentAsInt();

                    reader.MoveToElement();

                    using (var brepStream = new MemoryStream())
                    {
                        var buffchunk = new byte[4096];
                        int read;
                        long totalsofar = 0;
                        // Base64 content is decoded in 4096-byte chunks, and bytes beyond the
                        // declared size are counted but not kept. Example: size 5000 decodes as
                        // 4096 then 904, the total is 5000 and the record is stored; 6000 decoded
                        // bytes against size 5000 leave the total at 6000 and no record.
                        while ((read = reader.ReadElementContentAsBase64(buffchunk, 0, 4096)) > 0)
                        {
                            if (totalsofar + read <= brepsize)
                            {
                                brepStream.Write(buffchunk, 0, read);
                            }
                            totalsofar += read;
                            // Zeroes the part of the buffer just used before the next chunk is
                            // read.
                            Array.Clear(buffchunk, 0, read);
                        }

                        if (brepsize == totalsofar)
                        {
                            var brepdata = brepStream.ToArray();
                            var processedSize = brepdata.Length;
                            sbdRecord = sharableHeavyPool.AddBrepData(id, slot, key, brepdata, processedSize);
                        }
                    }
                }
                // Advances past the current node before the caller looks for a FaceData sibling.
                reader.Skip();
            }
            return sbdRecord;
        }

        private void ReadBrepFaceData(XmlReader reader, ICadSharableBrepData sharable)
        {
            // Each Face element becomes a CadDocBrepFace of this part, read from XML and added to
            // the record.
            if (reader.ReadToNextSibling("FaceData"))
            {
                if (reader.ReadToDescendant("Face"))
                {
                    do
                    {
                        ICadBrepFace newFace = new CadDocBrepFace(this, sharable);
                        newFace.ReadXml(reader);
                        sharable.AddFace(newFace);
                        reader.MoveToElement();
                    } while (reader.ReadToNextSibling("Face"));
                }
                reader.ReadToNextSibling("FaceData");
            }
            else
            {
                Console.WriteLine("No FaceData");
            }
        }

        private void ReadVizFaceData(XmlReader reader, ICadSharableMeshData sharable)
        {
            // A VizFaceData element marks the mesh record viz-only, mirroring WriteVizFaceData,
            // which writes it only for such records.
            if (reader.ReadToNextSibling("VizFaceData"))
            {
                sharable.IsVizOnlyPart = true;
                if (reader.ReadToDescendant("Face"))
                {
                    var meshFaces = sharable.GetMesh().GetIndexedFaceSnapshot();
                    do
                    {
                        ICadVizFace newFace = new CadDocVizFace(this, sharable);
                        newFace.ReadXml(reader);

                        // grab the mesh's matching face to transfer over color attribute stuff
                        var meshFace = meshFaces[newFace.FacePid];
                        newFace.HasColorAttribute = meshFace.HasColorAttribute; 
                        newFace.Color = meshFace.Color;

                        sharable.AddFace(newFace);
                        reader.MoveToElement();
                    } while (reader.ReadToNextSibling("Face"));
                }
                reader.ReadToNextSibling("VizFaceData");
            }
        }


        private ICadSharableMeshData ReadMeshData(XmlReader reader, int meshIndex, Version documentVersion)
        {
            // A missing sourceBrepVariant attribute leaves -1. Each record gets a new stamp from
            // the shared counter rather than a stored one, and the stored polygon count is
            // assigned after the pool adds the record.
            ICadSharableMeshData sbdRecord = null;
            if (reader.ReadToDescendant("SharableMeshData"))
            {
                reader.MoveToAttribute("processKey");
                var key = reader.ReadContentAsString();

                reader.MoveToAttribute("ownerEntityPathRefIds0");
                var id = reader.ReadContentAsInt();

                reader.MoveToAttribute("numberOfPolygons");
                var numberOfPolygons = reader.ReadContentAsInt();

                reader.MoveToAttribute("meshGenerationType");
                // Overwrites the part-wide field, so the last mesh record read decides it.
                meshGeneration = (EMeshGeneration)reader.ReadContentAsInt();

                var doubleSided = reader.MoveToAttribute("doubleSided");

                var sourceBrepVariant = -1;
                if (reader.MoveToAttribute("sourceBrepVariant"))
                {
                    sourceBrepVariant = reader.ReadContentAsInt();
                }

                IPartMesh mesh = new PartMesh();
                mesh.ReadXml(reader, documentVersion);

                var meshControls = new MeshControls{ MeshGeneration = meshGeneration};

                sbdRecord = sharableHeavyPool.AddMeshData(id, meshIndex, key, mesh, meshControls, sMeshTimeStamper++, doubleSided, sourceBrepVariant);
                sbdRecord.NumberOfPolygons = numberOfPolygons;
            }
            return sbdRecord;
        }

        protected override void WritePrimitives(XmlWriter writer)
        {
            // The writer wraps primitives in their own element, while ReadPrimitives hands the
            // reader straight to primitives.ReadXml.
            writer.WriteStartElement("Primitives");
            primitives.WriteXml(writer);
            writer.WriteEndElement();
        }

        protected override void OnWriteXml(XmlWriter writer, IFingerprintCatalog fingerprintCatalog, Dictionary<DynamicAttributeId, int> idToIndexMap)
        {
            // All attributes go out before any child element, as XmlWriter requires. v is always
            // 1, which is what lets OnReadXml read PartBodies, and the child sections follow the
            // order OnReadXml expects.
            writer.WriteAttributeString("color", defaultColor.ToString());
            writer.WriteAttributeString("bbox", bBox.ToString());
            writer.WriteAttributeString("signature", GeometricSignature.ToString());
            writer.WriteAttributeString("isPartActuallyABody", IsPartActuallyABody.ToString());
            writer.WriteAttributeString("v", "1");

            writer.WriteStartElement("BRepVariants");
            WriteBrepData(writer);
            writer.WriteEndElement();

            writer.WriteStartElement("MeshVariants");
            WriteMeshData(writer);
            writer.WriteEndElement();

            writer.WriteStartElement("PartBodies");
            WriteBodyData(writer, fingerprintCatalog, idToIndexMap);
            writer.WriteEndElement();
        }

        protected override string XmlElementName
        {
            get { return "Part"; }
        }

        private void WriteBodyData(XmlWriter writer, IFingerprintCatalog fingerprintCatalog, Dictionary<DynamicAttributeId, int> idToIndexMap)
        {
            foreach (var body in ModifiableBodies)
            {
                writer.WriteStartElement("PartBody");
                body.WriteXml(writer, fingerprintCatalog, idToIndexMap);
                writer.WriteEndElement();
            }
        }

        //Write[Brep, Mesh]Variants are similar but not really factorable
        private void WriteBrepData(XmlWriter writer)
        {
            // Writes one BRepVariant per variant slot, even when it is empty, so slot positions
            // survive a round trip; each non-null record is followed by its FaceData.
            var brepVariantCount = NumberOfVariants;
            for (var idx = 0; idx < brepVariantCount; idx++)
            {
                writer.WriteStartElement("BRepVariant");
                var breps = sharableHeavyPool.GetSharableBreps(idx);
                foreach (var brepRecord in breps.DataList)
                {
                    if (brepRecord != null)
                    {
                        WriteSharableBrepData(writer, brepRecord);
                        WriteBrepFaceData(writer, brepRecord);
                    }
                }
                writer.WriteEndElement();
            }
        }

        private void WriteMeshData(XmlWriter writer)
        {
            // Writes one MeshVariant per pool mesh index, empty ones included, matching the
            // position-based numbering in OnReadXml.
            var meshVariantCount = sharableHeavyPool.GetNumberOfMeshIndices();
            for (var idx = 0; idx < meshVariantCount; idx++)
            {
                writer.WriteStartElement("MeshVariant");
                var meshes = sharableHeavyPool.GetSharableMeshes(idx);
                foreach (var meshRecord in meshes.DataList)
                {
                    if (meshRecord != null)
                    {
                        WriteSharableMeshData(writer, meshRecord);
                        WriteVizFaceData(writer, meshRecord);
                    }
                }
                writer.WriteEndElement();
            }
        }

        private static void WriteSharableBrepData(XmlWriter writer, ICadSharableBrepData sbdRecord)
        {
            writer.WriteStartElement("SharableBRepData");

            writer.WriteAttributeString("processKey", sbdRecord.ProcessKey);

            // ownerEntityCount is always 1, and the owner part id goes into
            // ownerEntityPathRefIds0, the attribute ReadBrepData reads.
            writer.WriteStartAttribute("ownerEntityCount");
            writer.WriteValue(1);
            writer.WriteEndAttribute();

            writer.WriteStartAttribute("ownerEntityPathRefIds0");
            writer.WriteValue(sbdRecord.OwnerPartId);
            writer.WriteEndAttribute();

            byte[] data;
            int size;
            sbdRecord.GetBrepData(out data, out size);

            writer.WriteStartElement("BRepData");
            writer.WriteStartAttribute("size");
            writer.WriteValue(size);
            writer.WriteEndAttribute();

            // Writes the bytes as base64 in chunks of at most 4096; size 9000 gives 4096, 4096 and
            // 808, and size 0 leaves BRepData empty.
            var totalWritten = 0;
            while (totalWritten < size)
            {
                var remain = size - totalWritten;
                var buffsize = remain < 4096 ? remain : 4096;
                writer.WriteBase64(data, totalWritten, buffsize);
                totalWritten += buffsize;
            }

            writer.WriteEndElement();
            writer.WriteEndElement();
        }

        private static void WriteBrepFaceData(XmlWriter writer, ICadSharableBrepData sharableBrep)
        {
            writer.WriteStartElement("FaceData");
            foreach (var face in sharableBrep.GetFaces())
            {
                writer.WriteStartElement("Face");
                face.WriteXml(writer);
                writer.WriteEndElement();
            }
            writer.WriteEndElement();
        }

        private static void WriteVizFaceData(XmlWriter writer, ICadSharableMeshData sharableMesh)
        {
            // Only viz-only records get VizFaceData, and ReadVizFaceData sets the flag again when
            // it finds one.
            if (sharableMesh.IsVizOnlyPart)
            {
                writer.WriteStartElement("VizFaceData");
                foreach (var face in sharableMesh.GetFaces())
                {
                    writer.WriteStartElement("Face");
                    face.WriteXml(writer);
                    writer.WriteEndElement();
                }
                writer.WriteEndElement();
            }
        }

        private static void WriteSharableMeshData(XmlWriter writer, ICadSharableMeshData sharableMesh)
        {
            writer.WriteStartElement("SharableMeshData");

            writer.WriteAttributeString("processKey", sharableMesh.ProcessKey);

            writer.WriteStartAttribute("ownerEntityCount");
            writer.WriteValue(1);
            writer.WriteEndAttribute();

            writer.WriteStartAttribute("ownerEntityPathRefIds0");
            writer.WriteValue(sharableMesh.OwnerPartId);
            writer.WriteEndAttribute();

            writer.WriteStartAttribute("numberOfPolygons");
            writer.WriteValue(sharableMesh.NumberOfPolygons);
            writer.WriteEndAttribute();

            writer.WriteStartAttribute("meshGenerationType");
            // The generation is written as an integer with the invariant culture; ReadMeshData
            // reads it back with ReadContentAsInt and a cast.
            writer.WriteValue(Convert.ToInt32(sharableMesh.GetMeshControls().MeshGeneration, System.Globalization.CultureInfo.InvariantCulture));
            writer.WriteEndAttribute();

            // doubleSided is written only when true, while sourceBrepVariant is always written.
            if (sharableMesh.IsDoubleSided)
            {
                writer.WriteStartAttribute("doubleSided");
                writer.WriteValue(sharableMesh.IsDoubleSided);
                writer.WriteEndAttribute();
            }

            writer.WriteStartAttribute("sourceBrepVariant");
            writer.WriteValue(sharableMesh.SourceBrepVariantKey);
            writer.WriteEndAttribute();

            // The mesh writes its own content inside SharableMeshData, where ReadMeshData hands
            // the reader to PartMesh.ReadXml.
            sharableMesh.GetMesh().WriteXml(writer);

            writer.WriteEndElement();
        }

        #region new

        public bool HasMultipleColors
        {
            get
            {
                // Looks at the latest part mesh only, not at body meshes. Each face's packed
                // colour, with uncoloured faces taken as the default colour, is compared against
                // face 0; false for no mesh, no faces or one shared colour.
                IPartMesh partMesh = GetMesh();
                if (partMesh != null  &&  partMesh.FaceCount > 0)
                {
                    UInt32 firstFaceRgb = GetFaceColor(partMesh.GetFace(0)).ToUint32();
                    foreach (ITriStripFace face in partMesh.TriStripFaceList)
                    {
                        if (GetFaceColor(face).ToUint32() != firstFaceRgb)
                        {
                            return true;
                        }
                    }
                }
                return false;
            }
        }

        public Color4f GetFaceColor(ITriStripFace face)
        {
            if (face.HasColorAttribute)
            {
                return face.Color;
            }
            else
            {
                return this.DefaultColor;
            }
        }


        public void RevertToOriginalMesh(int activeVariantKey)
        {
            // Only switches the active variant and notifies; no mesh is rebuilt.
            ActiveVariantKey = activeVariantKey;
            UpdateTimestamp();
            NotifyObservers(null, DocUpdateType.Revert);
        }

        public void DecrementMeshRefCount(int variantKey)
        {
            // Checks the exact slot only, without the downward search, and does nothing when that
            // slot holds no mesh of this part.
            ICadSharableMeshData mesh = sharableHeavyPool.FindSharableMeshByOwnerId(variantKey, Id);
            if (mesh != null)
            {
                mesh.DecrementRefCount(this);
            }
        }

        ~CadDocPart()
        {
            Dispose(false);
        }

        // The bulk of the clean-up code is implemented in Dispose(bool)
        private void Dispose(bool disposing)
        {
        }

        public bool AreAllOccurrencesDeleted
        {
            // True when there are no occurrences, since All returns true for an empty sequence.
            get { return Occurrences.All(occurrence => occurrence.IsDeleted); }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion
        public void BuildVizSignatures()
        {
            // Needs a latest mesh. Its faces are renumbered with consecutive pids from 500 upward,
            // overwriting any existing pids; three faces get 500, 501 and 502.
            var shareableMesh = GetSharableMesh();

            // this IGidsbody has no ed faces; assign bogus facePids
            int facePidCounter = 500;
            foreach (var mtsFace in shareableMesh.GetMesh().TriStripFaceList)
            {
                mtsFace.FacePid = facePidCounter++;
            }

            // populate faceList so that FindFaceByPid will work
            shareableMesh.PopulateVizFaceData(this);
            BuildPartSignatureFromShareable();
        }

        public void BuildVizSignaturesLeaveFacePids()
        {
            // Unlike BuildVizSignatures, this keeps the mesh's current face pids.
            var shareableMesh = GetSharableMesh();
            
            // populate faceList so that FindFaceByPid will work
            shareableMesh.PopulateVizFaceData(this);
            BuildPartSignatureFromShareable();
        }

        private void BuildPartSignatureFromShareable()
        {
            // Area is the sum of face signature amounts, the centroid is the mean of face
            // centroids, and the point is the face PointOn with the greatest X, the first one on
            // ties. Example: two faces with centroids (0,0,0) and (2,2,0) give (1,1,0); a mesh
            // with no faces gets a default signature.
            var shareableMesh = GetSharableMesh();
            if (shareableMesh.FaceCount > 0)
            {
                var sumOfCentroid = new Point3d();
                var area = 0.0;
                Point3d maxX = null;

                foreach (var face in shareableMesh.GetFaces())
                {
                    var sig = face.GeometricSignature;
                    area += sig.Amount;
                    sumOfCentroid.AddInPlace(sig.Centroid.AsVector3d());
                    if (maxX == null || maxX.X < sig.PointOn.X)
                    {
                        maxX = sig.PointOn;
                    }
                }

                var count = shareableMesh.FaceCount;
                sumOfCentroid.X /= count;
                sumOfCentroid.Y /= count;
                sumOfCentroid.Z /= count;
                var signature = new CadGeometricSignature(area, sumOfCentroid, maxX);

                GeometricSignature = signature;
            }
            else
            {
                var signature = new CadGeometricSignature();
                GeometricSignature = signature;
            }
        }

        /// <summary>
        /// Use to bypass issues with BRep tessellation libs.  Will visualize but will give up boolean ability.
        /// Not viewports - that is handled by the Part being assigned a newShareableMesh.
        /// </summary>
        public void ReplacePartMesh(IPartMesh partMesh)
        {
            // The old time stamp is read before the pool is cleared and reused for the new mesh,
            // so a mesh must already exist.
            var marker = GetSharableMesh().TimeStamp;

            // In case FindSharableMeshByOwner actually returns the shareable entry that was on the document
            // The owner's Part will be removed if we don't explicitly remove the reference through this method.
            // All other validation for these references are done by the ICadSharableHeavyPool.
            ClearSharableHeavyPool();

            MeshControls mc = new MeshControls();
            mc.MeshGeneration = EMeshGeneration.eUserDefined;
            // The new mesh goes into slot 0, marked double-sided, under the key built from 1e10
            // like the other user-defined meshes here.
            this.SetMesh(mc.MakeProcessKey(1e10), partMesh, mc, marker, true, 0);

            BBox.Set(partMesh.GetBBox());

            // The face list is filled before the signature is built, because the signature sums
            // the faces' own signatures.
            GetSharableMesh().PopulateVizFaceData(this);
            BuildPartSignatureFromShareable();
        }

        public void CollapseBodiesToPart()
        {
            // Throws without bodies. The body list is kept afterwards, so members that test
            // BodiesCount first still read the bodies rather than the combined mesh.
            if (this.ModifiableBodiesCount == 0)
            {
                throw new Exception("No modifiableBodies");
            }

            // In case FindSharableMeshByOwner actually returns the shareable entry that was on the document
            // The owner's Part will be removed if we don't explicitly remove the reference through this method.
            // All other validation for these references are done by the ICadSharableHeavyPool.
            ClearSharableHeavyPool();

            IPartMesh combinedMesh = new PartMesh();
            foreach (var body in Bodies)
            {
                IPartMesh bodyMesh = body.GetMesh();
                combinedMesh.Append(bodyMesh);
            }
            MeshControls mc = new MeshControls();
            mc.MeshGeneration = EMeshGeneration.eUserDefined;
            this.SetMesh(mc.MakeProcessKey(1e10), combinedMesh, mc, sMeshTimeStamper++, true, 0);
            // The combined mesh in slot 0 is flagged viz-only, and the box is set from that mesh
            // without notifying.
            GetSharableMesh().IsVizOnlyPart = true;

            BBox.Set(combinedMesh.GetBBox());
        }

        public ICadBody AddNamedBody(IPartMesh bodyMesh, string bodyName)
        {
            // Pid collisions are checked before anything changes. The box then grows by the body's
            // box, and the body gets its name, published name and mesh before it is added to this
            // part and registered with the product.
            CheckForCollidingFacePids(bodyMesh);

            BBox.Add(bodyMesh.GetBBox());

            ICadBody cadBody = new CadDocBody(bodyName, this);
            cadBody.Name = string.Copy(bodyName);
            cadBody.PublishedName = string.Copy(bodyName);

            cadBody.SetMesh(bodyMesh);

            AddModifiableBody(cadBody);

            OwnerCadDoc.GetProduct().AddBody(cadBody);

            return cadBody;
        }

        private void CheckForCollidingFacePids(IPartMesh bodyMesh)
        {
            // Throws on the first face pid already found in any existing body; pids within the new
            // mesh are not compared with each other.
            foreach (var face in bodyMesh.TriStripFaceList)
            {
                var pid = face.FacePid;

                foreach (var body in Bodies)
                {
                    if (body.FindFaceByPid(pid) != null)
                    {
                        throw new Exception("Colliding FacePid " + pid);
                    }
                }
            }
        }

        public ICadBody BodyByName(string sourceName)
        {
            // Returns the first body whose name equals sourceName exactly, or null.
            foreach (var cadModifiableBody in ModifiableBodies)
            {
                if (cadModifiableBody.GetBody().Name == sourceName)
                {
                    return cadModifiableBody.GetBody();
                }
            }
            return null;
        }

        public int ModifiableBodiesCount
        { 
            get
            {
                return (this.modifiableBodies == null) ? 0 : this.modifiableBodies.Count;
            }
        }

        public int BodiesCount
        {
            get
            {
                // Counts the same list as ModifiableBodiesCount, so the two always agree.
                return ModifiableBodiesCount;
            }
        }

        public ICadBody GetNamedBody(string bodyName)
        {
            return null;
        }

        public void BuildPartSignatureFromBodies()
        {
            // Throws without bodies. It builds the signature from the face centroids and areas of
            // every body mesh, then calls QuarantineDudPart, which replaces the pool with one
            // holding an empty viz-only mesh.
            if (ModifiableBodiesCount == 0)
            {
                throw new Exception("No modifiableBodies");
            }

            // In case FindSharableMeshByOwner actually returns the shareable entry that was on the document
            // The owner's Part will be removed if we don't explicitly remove the reference through this method.
            // All other validation for these references are done by the ICadSharableHeavyPool.
            ClearSharableHeavyPool();

            var signaturSet = false;
            double faceArea = 0.0;
            if (this.ModifiableBodiesCount > 0)
            {
                var sumOfCentroid = new Point3d();
                var area = 0.0;
                Point3d maxX = null;

                foreach (var bodyPair in Bodies)
                {
                    IPartMesh bodyMesh = bodyPair.GetMesh();
                    foreach (var face in bodyMesh.TriStripFaceList)
                    {
                        // GetCentroidAndArea fills faceArea through the ref parameter for each
                        // face before it is added to the total.
                        var centroid = bodyMesh.GetCentroidAndArea(face, ref faceArea);
                        area += faceArea;
                        sumOfCentroid.AddInPlace(centroid.AsVector3d());
                        if (maxX == null || maxX.X < centroid.X)
                        {
                            maxX = centroid;
                        }
                    }

                    var count = bodyMesh.FaceCount;
                    if (count > 0)
                    {
                        sumOfCentroid.X /= count;
                        sumOfCentroid.Y /= count;
                        sumOfCentroid.Z /= count;
                    }
                }

                // maxX stays null only when no body mesh has a face, and that case leads to the
                // default signature below.
                if (maxX != null)
                {
                    var signature = new CadGeometricSignature(area, sumOfCentroid, maxX);

                    GeometricSignature = signature;
                    signaturSet = true;
                }
            }
            if (!signaturSet)
            {
                var signature = new CadGeometricSignature();
                GeometricSignature = signature;
            }

            // Ensure visualization on components without PartMeshes
            QuarantineDudPart();
        }
    }
}
