/*
 * Holds a CAD part's geometry. Brep and mesh data are kept per variant slot in a sharable heavy
 * pool, next to per-variant tessellation settings and an optional list of bodies that each carry
 * their own mesh. Face, edge, polygon and memory queries go to the bodies when any exist;
 * otherwise they go to the pool mesh for a slot, falling back to lower slots. Retessellation
 * builds a process key from the brep key plus the mesh settings and replaces a slot's mesh only
 * when that key changes. The part reads and writes itself as XML: mesh variants with their viz
 * face data, then bodies; brep variants in older layouts are skipped. Most queries answer null,
 * zero or empty while HasGeometry is false, and every method that stores a mesh, brep or body sets
 * HasGeometry.
 */
using System;
using System.Collections.Generic;
using Selmevex.Core.Framework.DynamicObjectModel;
using Selmevex.Core.Framework.Documents;
using System.Linq;
using System.Xml;
using System.Globalization;
using Selmevex.Core.Framework.Logging.Documents;
using Selmevex.Core.Framework.Utility;
using Selmevex.Core.Framework.Primitives.Mesh;
using Selmevex.Core.Framework.Primitives;
using Selmevex.Core.Framework.Utility.CustomEventArgs;
using Selmevex.Core.Framework;
using Selmevex.Core.Framework.Logging;
using Selmevex.Core.Framework.Fingerprints;
using Selmevex.Core.Framework.Kernel;
using Selmevex.Core.Framework.CommandSets;
using Selmevex.Core.Framework.Utility.Math;

namespace Selmevex.Core.Framework.Documents
{
    /// <summary>
    /// CadDocPart is a component that has geometry. 
    /// <para> A Part can have one or more variants. Each variant is owned by a process blame token. </para>
    /// <para> The tessellator also has a process token. By comparing the tokens, we can determine if the part's and process's cad settings are aligned.</para>
    /// </summary>
    [Serializable]
    public class CadDocPart : CadDocDagComponent, ICadPart
    {
        /// <summary>
        /// Static counter shared by every part. It supplies mesh timestamps in QuarantineDudPart,
        /// ReadMeshData and CollapseBodiesToPart, and is post-incremented each time, so successive
        /// stamps rise by one.
        /// </summary>
        private static uint sMeshTimeStamper = 32323;
        /// <summary>
        /// Box of the part in its own coordinates. The BBox setter notifies observers, but
        /// AddNamedBody, ReplacePartMesh, CollapseBodiesToPart and OnReadXml change this object in
        /// place through the getter, which sends no notification.
        /// </summary>
        private BBox bBox = new BBox();
        private Color4f defaultColor = Color4f.DefaultColor;
        /// <summary>
        /// Not serialized. OnDeserialization therefore has to recreate it, because a deserialized
        /// object is not built by its constructor or field initializers.
        /// </summary>
        [NonSerialized] private Primitives.Primitives primitives = new Primitives.Primitives();
        private bool hasGeometry;
        /// <summary>
        /// Pool of brep and mesh variants owned by this part. DeepCopy gives the copy its own pool
        /// through Copy, ShallowCopy shares this one, and QuarantineDudPart replaces it with a new
        /// one.
        /// </summary>
        private ICadSharableHeavyPool sharableHeavyPool;
        /// <summary>
        /// Each tessellation setting has its own variant list, keyed by ActiveVariantKey.
        /// SetMeshControls writes to all of them and the GetTessellation* helpers read them back,
        /// falling back to fixed values when no entry exists.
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
        /// A single value for the part, not one per variant. SetMeshControls sets it and
        /// ReadMeshData overwrites it, so after a load it holds the generation type of the last
        /// mesh read.
        /// </summary>
        private EMeshGeneration meshGeneration;
        private bool isPartActuallyABody;
        /// <summary>
        /// Set from the first added body or from the last mesh stored or read. It stays null until
        /// one of those happens, and DominantColor then falls back to defaultColor.
        /// </summary>
        private Color4f dominantColor;

        /// <summary>
        /// Null until the first body is added. Readers such as Bodies and ModifiableBodies treat
        /// null as an empty list.
        /// </summary>
        private List<ICadModifiableBody> modifiableBodies;
        /// <summary>
        /// Running face pid offsets used by AddNamedBody. It starts as {0}, and each body with
        /// faces appends the first pid free for the next body.
        /// </summary>
        private List<int> PartBodyFacePidOffsets;

        /// <summary>
        /// The base constructor runs first. After it, the pool and the tessellation variant lists
        /// are created, so the part is ready for SetBrepData, SetMesh and SetMeshControls.
        /// </summary>
        public CadDocPart(ICadDocument ownerDocument, int? id = null) : base(ownerDocument, id)
        {
            VariantBrepsInit();

            VariantTessellationInit();
        }

        public bool HasGeometry
        {
            get => hasGeometry;
            set => hasGeometry = value;
        }

        /// <summary>
        /// Restores the non-serialized primitives container before the base class finishes its own
        /// deserialization work.
        /// </summary>
        public override void OnDeserialization(object sender)
        {
            primitives = new Primitives.Primitives();
            base.OnDeserialization(sender);
        }

        /// <summary>
        /// Builds an independent copy for ownerDocument. The copy keeps this part's field values
        /// except those replaced below. Its tessellation settings start empty, so its getters
        /// return the fallback values until SetMeshControls is called on it.
        /// </summary>
        public ICadPart DeepCopy(ICadDocument ownerDocument, bool keepOriginalId, string newName, string newPublishedName, int newActionId, bool keepOriginalSupplementalGeometryIds, bool copyAll)
        {
            // The product's fast name index is cleared before the copy is renamed.
            ownerDocument.GetProduct().ClearFastNameIndex();

            // MemberwiseClone copies references. Every mutable field that the copy must not share
            // with this part is reassigned afterwards.
            var newPart = (CadDocPart)MemberwiseClone();
            newPart.BranchFromOriginal();
            newPart.Name = newName;
            newPart.PublishedName = newPublishedName;
            newPart.ActionId = newActionId;
            // The signature is built from this part's signature instead of sharing the same
            // object.
            newPart.GeometricSignature = new CadGeometricSignature(GeometricSignature);

            newPart.VariantTessellationInit();
            // Ownership is set here without an update, and then set again through OwnerCadDoc at
            // the end, after the contained entities have been copied.
            newPart.SetOwnerCadDocNoUpdate(ownerDocument);

            if (!keepOriginalId)
            {
                // A new id replaces the copied one unless the caller asked to keep it.
                newPart.MakeNewId();
            }

            // The pool is copied with the new part as owner, so breps and meshes added to the copy
            // do not land in this part's pool.
            newPart.sharableHeavyPool = sharableHeavyPool.Copy(newPart);

            // The copy gets its own body list, face pid offsets and box, so bodies added to it
            // or growth of its box leave this part as it is.
            newPart.modifiableBodies = modifiableBodies == null ? null : new List<ICadModifiableBody>(modifiableBodies);
            newPart.PartBodyFacePidOffsets = PartBodyFacePidOffsets == null ? null : new List<int>(PartBodyFacePidOffsets);
            newPart.bBox = new BBox(bBox.Min, bBox.Max);

            // don't want contributors from Demo document :(
            newPart.sourceCadIdTrails = null;

            // Contained entities are copied only after the id and the pool are in place.
            newPart.DeepCopyContainedEntities(keepOriginalSupplementalGeometryIds, copyAll);

            newPart.OwnerCadDoc = ownerDocument;
            newPart.dominantColor = dominantColor;
            return newPart;
        }

        /// <summary>
        /// Builds a copy that shares this part's breps and meshes through the same pool. Lists such
        /// as the bodies and face pid offsets are also shared, because MemberwiseClone copies only
        /// references. Only the tessellation settings start fresh.
        /// </summary>
        public ICadPart ShallowCopy(ICadDocument ownerDocument)
        {
            var newPart = (CadDocPart)MemberwiseClone();
            newPart.VariantTessellationInit();
            newPart.SetOwnerCadDocNoUpdate(ownerDocument);
            newPart.sharableHeavyPool = sharableHeavyPool; // with shallow copy, share the Breps & Meshes
            newPart.dominantColor = dominantColor;
            return newPart;
        }

        /// <summary>
        /// Returns a new list on each call, holding the body behind every modifiable body in
        /// insertion order. Changes to this list do not reach the part.
        /// </summary>
        public IEnumerable<ICadBody> Bodies
        {
            get
            {
                if (modifiableBodies == null)
                {
                    return Array.Empty<ICadBody>();
                }
                else
                {
                    var outbodiesList = new List<ICadBody>();

                    foreach (var modifiableBody in modifiableBodies)
                    {
                        outbodiesList.Add(modifiableBody.GetBody());
                    }

                    return outbodiesList;
                }
            }
        }

        /// <summary>
        /// Returns the part's own list, not a copy, so callers see bodies added later.
        /// </summary>
        public IEnumerable<ICadModifiableBody> ModifiableBodies
        {
            get
            {
                if (modifiableBodies == null)
                {
                    return Array.Empty<ICadModifiableBody>();
                }
                else
                {
                    return modifiableBodies;
                }
            }
        }

        /// <summary>
        /// Registers a body with this part. It throws when the body names another owner, and it
        /// lets the product check the body id for uniqueness before the body is wrapped and stored.
        /// Only the first body sets dominantColor.
        /// </summary>
        private void AddModifiableBody(ICadBody body)
        {
            if (body.OwnerComponentId != this.Id)
            {
                throw new Exception("OwnerComponentId mismatch");
            }

            if (modifiableBodies == null)
            {
                modifiableBodies = new List<ICadModifiableBody>();
            }

            var id = body.Id;
            this.OwnerCadDoc.GetProduct().CheckForUniqueId(id);
            this.modifiableBodies.Add(
                new CadDocModifiableBody(body, this)
            );

            if (modifiableBodies.Count == 1)
            {
                this.dominantColor = body.DominantColor;
            }
        }

        /// <summary>
        /// Asks the product on each access for the occurrences that reference this part's id.
        /// </summary>
        public IEnumerable<ICadComponentOccurrence> PartOccurrences
        {
            get { return OwnerCadDoc.GetProduct().GetOccurrencesForEntity(Id); }
        }

        /// <summary>
        /// Enumerates PartOccurrences fully to count it, so each read repeats the product lookup.
        /// </summary>
        public int PartOccurrenceCount => new List<ICadComponentOccurrence>(PartOccurrences).Count;

        /// <summary>
        /// With bodies present the result is the sum of their mesh face counts, and the pool is
        /// ignored. Without bodies it is the face count of the latest pool mesh owned by this part,
        /// or 0 when there is none.
        /// </summary>
        public int CurrentFaceCount
        {
            get
            {
                var numFaces = 0;
                if (HasGeometry == true)
                {
                    if (BodiesCount > 0)
                    {
                        foreach (var body in Bodies)
                        {
                            numFaces += body.GetMesh().FaceCount;
                        }
                    }
                    else
                    {
                        var foundSharableHeavyData = GetSharableMesh();
                        if (foundSharableHeavyData != null)
                        {
                            numFaces = foundSharableHeavyData.FaceCount;
                        }
                    }
                }

                return numFaces;
            }
        }

        /// <summary>
        /// With bodies present this counts the polygons of every body mesh. Otherwise it counts the
        /// polygons of the latest pool mesh, but only when that mesh's controls mark it
        /// E_USER_DEFINED; any other generation type gives 0.
        /// </summary>
        public int CountUserDefinedPolygons()
        {
            if (HasGeometry == true)
            {
                if (BodiesCount > 0)
                {
                    var totalUserPolys = 0;
                    foreach (var body in Bodies)
                    {
                        totalUserPolys += body.GetMesh().GetNumberOfPolygons();
                    }

                    return totalUserPolys;
                }
                else
                {
                    var foundSharableHeavyData = sharableHeavyPool.FindLatestSharableMeshByOwnerId(Id);
                    if (foundSharableHeavyData != null)
                    {
                        if (foundSharableHeavyData.GetMeshControls().MeshGeneration == EMeshGeneration.E_USER_DEFINED)
                        {
                            return foundSharableHeavyData.NumberOfPolygons;
                        }
                    }
                }
            }

            return 0;
        }

        /// <summary>
        /// Same routing as CountUserDefinedPolygons but with no generation filter. NumberOfPolygons
        /// returns this value.
        /// </summary>
        public int CountPolygons()
        {
            if (HasGeometry == true)
            {
                if (BodiesCount > 0)
                {
                    var sum = 0;

                    foreach (var body in Bodies)
                    {
                        sum += body.GetMesh().GetNumberOfPolygons();
                    }

                    return sum;
                }
                else
                {
                    var foundSharableHeavyData = sharableHeavyPool.FindLatestSharableMeshByOwnerId(Id);
                    if (foundSharableHeavyData != null)
                    {
                        return foundSharableHeavyData.NumberOfPolygons;
                    }
                }
            }

            return 0;
        }

        public Color4f DefaultColor
        {
            get => defaultColor;
            set
            {
                defaultColor = value;
                NotifyObservers(null, DocUpdateType.NonSpatialEdit);
            }
        }

        /// <summary>
        /// Without geometry this is always defaultColor. With geometry it is the stored dominant
        /// color, or defaultColor while that is still null.
        /// </summary>
        public Color4f DominantColor
        {
            get
            {
                if (HasGeometry == true)
                {
                    return this.dominantColor ?? defaultColor;
                }

                return defaultColor;
            }
        }

        public BBox BBox
        {
            get => bBox;
            set
            {
                bBox = value;
                NotifyObservers(null, DocUpdateType.SpatialEdit);
            }
        }

        /// <summary>
        /// Counts the pool meshes owned by this part's id. Bodies are not counted.
        /// </summary>
        public int NumberOfMeshes
        {
            get
            {
                if (HasGeometry == false)
                {
                    return 0;
                }
                else
                {
                    return sharableHeavyPool.GetNumberOfMeshesByOwner(Id);
                }
            }
        }

        /// <summary>
        /// Adds up the reported data size of every non-null brep in slots 0 to NumberOfVariants -
        /// 1. The byte array returned alongside the size is not used.
        /// </summary>
        public int BrepMemoryUsage
        {
            get
            {
                var memorySize = 0;
                if (HasGeometry == true)
                {
                    for (var i = 0; i < NumberOfVariants; i++)
                    {
                        var sharableBrepVariants = sharableHeavyPool.GetSharableBreps(i);

                        foreach (var sharableBrep in sharableBrepVariants.DataList)
                        {
                            if (sharableBrep != null)
                            {
                                sharableBrep.GetBrepData(out var junkBytes, out var dataSize);
                                memorySize += dataSize;
                            }
                        }
                    }
                }

                return memorySize;
            }
        }

        /// <summary>
        /// With bodies present only the body meshes are summed and the method returns early.
        /// Without bodies it sums every non-null mesh at every pool mesh index.
        /// </summary>
        public int MeshMemoryUsage
        {
            get
            {
                var meshMemorySize = 0;
                if (HasGeometry == true)
                {
                    if (BodiesCount > 0)
                    {
                        foreach (var body in Bodies)
                        {
                            meshMemorySize += body.GetMesh().MeshMemoryUsage;
                        }

                        return meshMemorySize;
                    }
                    else
                    {
                        var totalNumMeshIndices = sharableHeavyPool.GetNumberOfMeshIndices();
                        for (var i = 0; i < totalNumMeshIndices; i++)
                        {
                            var sharableMeshVariants = sharableHeavyPool.GetSharableMeshes(i);

                            foreach (var sharableMesh in sharableMeshVariants.DataList)
                            {
                                if (sharableMesh != null)
                                {
                                    meshMemorySize += sharableMesh.GetMesh().MeshMemoryUsage;
                                }
                            }
                        }
                    }
                }

                return meshMemorySize;
            }
        }

        public bool IsPartActuallyABody
        {
            get => this.isPartActuallyABody;
            set => this.isPartActuallyABody = value;
        }

        public override IDynamicObjectType ObjectType => StandardDynamicObjectTypes.ComponentType;

        /// <summary>
        /// Replaces the pool reference with a new, empty pool owned by this part.
        /// </summary>
        private void VariantBrepsInit()
        {
            sharableHeavyPool = new CadDocSharableHeavyPool(this);
        }

        /// <summary>
        /// Creates one empty variant list per tessellation setting. Angles, sizes and percentages
        /// are stored as doubles; the tessellation type and the color boundary flag are stored as
        /// ints.
        /// </summary>
        private void VariantTessellationInit()
        {
            this.tessellationAngleVariants = new CadDocVariantDataList(EVariantDataType.EDouble, this);
            this.tessellationChordHeightVariants = new CadDocVariantDataList(EVariantDataType.EDouble, this);
            this.tessellationMaxStepSizeVariants = new CadDocVariantDataList(EVariantDataType.EDouble, this);
            this.tessellateType = new CadDocVariantDataList(EVariantDataType.EInt, this);
            this.tessellationMeshOptimizationPercent = new CadDocVariantDataList(EVariantDataType.EDouble, this);
            this.tessellationSmoothAngle = new CadDocVariantDataList(EVariantDataType.EDouble, this);
            this.tessellationPreserveColorBoundaries = new CadDocVariantDataList(EVariantDataType.EInt, this);
            this.tessellationMaxHoleSize = new CadDocVariantDataList(EVariantDataType.EDouble, this);
            this.tessellationMinHoleSize = new CadDocVariantDataList(EVariantDataType.EDouble, this);
            this.tessellationMeshOptimizationHolePlanarAngleTolerance = new CadDocVariantDataList(EVariantDataType.EDouble, this);
        }

        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "CadDocPart '{0}'/'{1}', id {2}",
                                 this.Name, this.PublishedName, this.Id
                                 );
        }

        /// <summary>
        /// Writes every setting under the current ActiveVariantKey. A later change of the active
        /// variant therefore makes GetMeshControls read another variant's values or the fallbacks.
        /// </summary>
        public void SetMeshControls(MeshControls meshSettings)
        {
            tessellationAngleVariants.AssignItem(ActiveVariantKey, meshSettings.FacetAngle);
            tessellationChordHeightVariants.AssignItem(ActiveVariantKey, meshSettings.ChordHeight);
            tessellationMaxStepSizeVariants.AssignItem(ActiveVariantKey, meshSettings.MaxFacetSize);

            tessellateType.AssignItem(ActiveVariantKey, (int)meshSettings.TessellateType);
            tessellationMeshOptimizationPercent.AssignItem(ActiveVariantKey, meshSettings.MeshOptimizationPercent);
            tessellationSmoothAngle.AssignItem(ActiveVariantKey, meshSettings.SmoothAngle);
            tessellationPreserveColorBoundaries.AssignItem(ActiveVariantKey, meshSettings.PreserveColorBoundaries);
            tessellationMinHoleSize.AssignItem(ActiveVariantKey, meshSettings.MinHoleSize);
            tessellationMaxHoleSize.AssignItem(ActiveVariantKey, meshSettings.MaxHoleSize);
            tessellationMeshOptimizationHolePlanarAngleTolerance.AssignItem(ActiveVariantKey, meshSettings.MeshOptimizationHolePlanarAngleTolerance);

            meshGeneration = meshSettings.MeshGeneration;
        }

        /// <summary>
        /// Builds new controls from the active variant, one getter per setting. A setting never
        /// stored returns its fallback; for example, with nothing assigned MeshOptimizationPercent
        /// comes back as 50.0 and SmoothAngle as 30.0.
        /// </summary>
        public MeshControls GetMeshControls()
        {
            return new MeshControls
            {
                FacetAngle = GetTessellationAngle(),
                ChordHeight = GetTessellationChordHeight(),
                MaxFacetSize = GetTessellationMaxStepSize(),
                TessellateType = GetTessellationTessellateType(),
                MeshOptimizationPercent = GetTessellationMeshOptimizationPercent(),
                SmoothAngle = GetTessellationSmoothAngle(),
                PreserveColorBoundaries = GetTessellationPreserveColorBoundaries(),
                MinHoleSize = GetTessellationMinHoleSize(),
                MaxHoleSize = GetTessellationMaxHoleSize(),
                MeshOptimizationHolePlanarAngleTolerance = GetMeshOptimizationHolePlanarAngleTolerance(),
                MeshGeneration = meshGeneration,
            };
        }

        /// <summary>
        /// When the active variant has no entry, 1.0 is returned. The other getters below follow
        /// the same pattern with their own fallback values.
        /// </summary>
        private double GetMeshOptimizationHolePlanarAngleTolerance()
        {
            var variant = tessellationMeshOptimizationHolePlanarAngleTolerance.GetFreshestData(ActiveVariantKey);

            if (variant == null)
            {
                return 1.0;
            }

            return variant.ToDouble();
        }

        private double GetTessellationChordHeight()
        {
            var variant = tessellationChordHeightVariants.GetFreshestData(ActiveVariantKey);

            if (variant == null)
            {
                return -1.0;
            }

            return variant.ToDouble();
        }

        private double GetTessellationMaxStepSize()
        {
            var variant = tessellationMaxStepSizeVariants.GetFreshestData(ActiveVariantKey);

            if (variant == null)
            {
                return -1.0;
            }

            return variant.ToDouble();
        }

        private double GetTessellationAngle()
        {
            var variant = tessellationAngleVariants.GetFreshestData(ActiveVariantKey);

            if (variant == null)
            {
                return -1.0;
            }

            return variant.ToDouble();
        }

        /// <summary>
        /// Stored as an int by SetMeshControls and cast back to the enum here. When no entry exists
        /// the fallback is e_render_tess.
        /// </summary>
        private TessellationType GetTessellationTessellateType()
        {
            var variant = tessellateType.GetFreshestData(ActiveVariantKey);

            if (variant == null)
            {
                return TessellationType.e_render_tess;
            }

            return (TessellationType)variant.ToInt();
        }

        private double GetTessellationMeshOptimizationPercent()
        {
            var variant = tessellationMeshOptimizationPercent.GetFreshestData(ActiveVariantKey);

            if (variant == null)
            {
                return 50.0;
            }

            return variant.ToDouble();
        }

        private double GetTessellationSmoothAngle()
        {
            var variant = tessellationSmoothAngle.GetFreshestData(ActiveVariantKey);

            if (variant == null)
            {
                return 30.0;
            }

            return variant.ToDouble();
        }

        private int GetTessellationPreserveColorBoundaries()
        {
            var variant = tessellationPreserveColorBoundaries.GetFreshestData(ActiveVariantKey);

            if (variant == null)
            {
                return 0;
            }

            return variant.ToInt();
        }

        private double GetTessellationMinHoleSize()
        {
            var variant = tessellationMinHoleSize.GetFreshestData(ActiveVariantKey);

            if (variant == null)
            {
                return 1;
            }

            return variant.ToDouble();
        }

        private double GetTessellationMaxHoleSize()
        {
            var variant = tessellationMaxHoleSize.GetFreshestData(ActiveVariantKey);

            if (variant == null)
            {
                return 1;
            }

            return variant.ToDouble();
        }

        /// <summary>
        /// Stores the brep in slot 0 under processKey and marks the part as having geometry.
        /// </summary>
        public ICadSharableBrepData SetBrepData(byte[] brepData, int dataSize, string processKey)
        {
            HasGeometry = true;
            // 0 is always the newest variant
            return sharableHeavyPool.AddBrepData(this, 0, processKey, brepData, dataSize);
        }

        /// <summary>
        /// Same as the overload above but targets an explicit slot.
        /// </summary>
        public ICadSharableBrepData SetBrepData(byte[] brepData, int dataSize, string processKey, int slotIndex)
        {
            HasGeometry = true;
            return sharableHeavyPool.AddBrepData(this, slotIndex, processKey, brepData, dataSize);
        }

        /// <summary>
        /// Looks up the brep for the active variant, falling back to lower slots through FindBrep.
        /// Without geometry or without a brep, the outputs are null and 0.
        /// </summary>
        public void GetBrepData(out byte[] brepData, out int dataSize)
        {
            var foundBrep = HasGeometry == true ? FindBrep(ActiveVariantKey) : null;
            if (foundBrep != null)
            {
                foundBrep.GetBrepData(out brepData, out dataSize);
            }
            else
            {
                brepData = null;
                dataSize = 0;
            }
        }

        /// <summary>
        /// Returns the mesh of the latest pool mesh owned by this part. The result is null without
        /// geometry or when no pool mesh exists; body meshes are not consulted.
        /// </summary>
        public PartMesh GetMesh()
        {
            var foundMesh = this.GetSharableMesh();
            if (HasGeometry == false)
            {
                return null;
            }

            return foundMesh?.GetMesh();
        }

        public Primitives.Primitives GetPrimitives()
        {
            return this.primitives;
        }

        public ICadSharableMeshData GetSharableMesh()
        {
            if (HasGeometry == false)
            {
                return null;
            }

            return sharableHeavyPool.FindLatestSharableMeshByOwnerId(Id);
        }

        /// <summary>
        /// Stores the mesh in slot 0 and takes the mesh's dominant color as the part's.
        /// </summary>
        public ICadSharableMeshData SetMesh(string processKey, PartMesh mesh, MeshControls meshControls, uint timeStamp, bool isDoubleSided, int sourceBrepVariantKey)
        {
            HasGeometry = true;

            // 0 is always the newest variant
            var newSharable = sharableHeavyPool.AddMeshData(this, 0, processKey, mesh, meshControls, timeStamp, isDoubleSided, sourceBrepVariantKey);

            this.dominantColor = mesh.DominantColor;
            return newSharable;
        }

        /// <summary>
        /// Same as the overload above but stores at meshIndex.
        /// </summary>
        public ICadSharableMeshData SetMesh(string processKey, PartMesh mesh, MeshControls meshControls, uint timeStamp, bool isDoubleSided, int sourceBrepVariantKey, int meshIndex)
        {
            this.HasGeometry = true;

            var newShareable = sharableHeavyPool.AddMeshData(this, meshIndex, processKey, mesh, meshControls, timeStamp, isDoubleSided, sourceBrepVariantKey);
            this.dominantColor = mesh.DominantColor;
            return newShareable;
        }

        /// <summary>
        /// Brep for the active variant, with the same fallback to lower slots as FindBrep.
        /// </summary>
        public ICadSharableBrepData GetBrep()
        {
            return this.FindBrep(this.ActiveVariantKey);
        }

        /// <summary>
        /// Searches from inputSlot down to slot 0 and returns the first brep owned by this part.
        /// For example, with inputSlot 3 and breps only in slots 1 and 0, slots 3 and 2 miss and
        /// slot 1's brep is returned. A negative slot, or no geometry, gives null.
        /// </summary>
        public ICadSharableBrepData FindBrep(int inputSlot)
        {
            ICadSharableBrepData foundSharable = null;

            if (HasGeometry == true)
            {
                while (inputSlot >= 0 && foundSharable == null)
                {
                    foundSharable = this.sharableHeavyPool.FindSharableBrepByOwnerId(inputSlot, Id);
                    inputSlot--;
                }
            }

            return foundSharable;
        }

        /// <summary>
        /// Without geometry this returns an empty list. With geometry but no mesh in variantKey or
        /// any lower slot, the null-conditional makes the result null.
        /// </summary>
        public IList<ICadFace> FacesByFingerprint(ICoreFingerprint faceFingerprint, int variantKey)
        {
            if (HasGeometry == true)
            {
                return FindMesh(variantKey)?.FindFacesByFingerprint(faceFingerprint);
            }

            return new List<ICadFace>();
        }

        /// <summary>
        /// Mesh counterpart of FindBrep: it walks down from inputSlot to 0 and returns the first
        /// mesh owned by this part.
        /// </summary>
        public ICadSharableMeshData FindMesh(int inputSlot)
        {
            ICadSharableMeshData foundSharable = null;

            if (HasGeometry == true)
            {
                while (inputSlot >= 0 && foundSharable == null)
                {
                    foundSharable = this.sharableHeavyPool.FindSharableMeshByOwnerId(inputSlot, Id);
                    inputSlot--;
                }
            }

            return foundSharable;
        }

        /// <summary>
        /// Process key of the mesh found by FindMesh, so a slot without its own mesh reports the
        /// key of the nearest lower slot. The result is null when none is found.
        /// </summary>
        public string GetProcessKey(int slotIndex)
        {
            ICadSharableHeavyData foundSharable = this.FindMesh(slotIndex);
            return foundSharable?.ProcessKey;
        }

        public void ResolveOccurrencesSharables()
        {
            sharableHeavyPool.ResolveOccurrencesSharables(this.OwnerCadDoc);
        }

        public void ClearSharableHeavyPool()
        {
            sharableHeavyPool.Clear();
        }

        public int GetSharableHeavyPoolMeshTotal()
        {
            return this.sharableHeavyPool.GetMeshTotal();
        }

        public int GetSharableHeavyPoolBrepTotal()
        {
            return this.sharableHeavyPool.GetBrepTotal();
        }

        /// <summary>
        /// Joins the non-null breps of slots 0 to NumberOfVariants - 1 lazily with Concat. The
        /// result is null, not empty, without geometry or when there are no variants.
        /// </summary>
        public IEnumerable<ICadSharableBrepData> GetSharableBrepsForAllVariants()
        {
            IEnumerable<ICadSharableBrepData> retBreps = null;

            if (this.HasGeometry == true)
            {
                for (var i = 0; i < NumberOfVariants; i++)
                {
                    var moreBreps = this.sharableHeavyPool
                                                                   .GetSharableBreps(i)
                                                                   .DataList
                                                                   .Where(sbd => sbd != null);
                    if (retBreps == null)
                    {
                        retBreps = moreBreps;
                    }
                    else
                    {
                        retBreps = retBreps.Concat(moreBreps);
                    }
                }
            }

            return retBreps;
        }

        /// <summary>
        /// Same as GetSharableBrepsForAllVariants but over the pool's mesh indices. It returns null
        /// without geometry or when there are no indices.
        /// </summary>
        public IEnumerable<ICadSharableMeshData> GetSharableMeshesForAllVariants()
        {
            IEnumerable<ICadSharableMeshData> retMeshes = null;

            if (this.HasGeometry == true)
            {
                var numMeshIndices = this.sharableHeavyPool.GetNumberOfMeshIndices();

                for (var i = 0; i < numMeshIndices; i++)
                {
                    var moreMeshes = this.sharableHeavyPool
                                                                 .GetSharableMeshes(i)
                                                                 .DataList
                                                                 .Where(smd => smd != null);
                    if (retMeshes == null)
                    {
                        retMeshes = moreMeshes;
                    }
                    else
                    {
                        retMeshes = retMeshes.Concat(moreMeshes);
                    }
                }
            }

            return retMeshes;
        }

        /// <summary>
        /// Marks every mesh of variant zero as user defined.
        /// </summary>
        public void FlipVariantZeroSystemDefinedToUserDefined()
        {
            // Only slot 0 is touched. The generation type is changed on each mesh's own controls
            // object, not on the part's meshGeneration field.
            if (this.HasGeometry)
            {
                foreach (var sharable in this.sharableHeavyPool.GetSharableMeshes(0).DataList)
                {
                    if (sharable != null)
                    {
                        sharable.GetMeshControls().MeshGeneration = EMeshGeneration.E_USER_DEFINED;
                    }
                }
            }
        }

        /// <summary>
        /// Targets exactly variantKey, with no fallback to lower slots, and releases this part's
        /// reference on that brep.
        /// </summary>
        public void DecrementBrepRefCount(int variantKey)
        {
            if (this.HasGeometry == true)
            {
                var foundSharable = sharableHeavyPool.FindSharableBrepByOwnerId(variantKey, this.Id);
                if (foundSharable != null)
                {
                    foundSharable.DecrementRefCount(this);
                }
            }
        }

        /// <summary>
        /// Exact-slot lookup, unlike FindMesh, which falls back to lower slots.
        /// </summary>
        public ICadSharableMeshData FindSharableMeshByOwner(int meshIndex)
        {
            if (HasGeometry == false)
            {
                return null;
            }

            return sharableHeavyPool.FindSharableMeshByOwnerId(meshIndex, Id);
        }

        public ICadSharableBrepData FindSharableBrepByOwner(int slotIndex)
        {
            if (HasGeometry == false)
            {
                return null;
            }

            return sharableHeavyPool.FindSharableBrepByOwnerId(slotIndex, Id);
        }

        public ICadSharableBrepData FindSharableBrepByProcessKey(int slotIndex, string processKey)
        {
            if (HasGeometry == false)
            {
                return null;
            }

            return sharableHeavyPool.FindSharableBrepByProcessKey(slotIndex, processKey);
        }

        public int GetNumberOfSharableMeshIndices()
        {
            if (HasGeometry == false)
            {
                return 0;
            }

            return sharableHeavyPool.GetNumberOfMeshIndices();
        }

        /// <summary>
        /// Uses FindMesh, so a mesh inherited from a lower slot can match too. Process keys are
        /// compared with ordinal string equality.
        /// </summary>
        public bool HasExistingMeshWithSameProcessKey(int slotIndex, string processKey)
        {
            if (HasGeometry == true)
            {
                var foundShareable = this.FindMesh(slotIndex);
                return foundShareable != null && foundShareable.ProcessKey == processKey;
            }

            return false;
        }

        /// <summary>
        /// Without geometry this reports true and changes nothing. Otherwise, when the slot's mesh
        /// has another process key, that mesh's reference is released at the exact slot and the
        /// timestamp is bumped before false is returned, so the caller can store a new mesh.
        /// </summary>
        public bool TryToReuseExistingSharableMesh(int slotIndex, string processKey)
        {
            if (HasGeometry == false)
            {
                return true;
            }

            var foundShareable = this.HasExistingMeshWithSameProcessKey(slotIndex, processKey);
            if (!foundShareable)
            {
                DecrementMeshRefCount(slotIndex);
                UpdateTimestamp();
            }

            return foundShareable;
        }

        /// <summary>
        /// Builds a kernel part from the binary brep bytes found for slotIndex or a lower slot. The
        /// caller owns the result, as RevertToOriginalMesh shows by deleting it. An empty brep or a
        /// load failure gives null.
        /// </summary>
        public IKernelPart NewSourceBrep(int slotIndex, ICadKernel cadKernel)
        {
            var foundBrep = FindBrep(slotIndex);
            if (foundBrep != null)
            {
                try
                {
                    foundBrep.GetBrepData(out var brepData, out var dataSize);
                    if (dataSize > 0)
                    {
                        return cadKernel.GetFactory()
                                        .CreateKernelPart(cadKernel, brepData, dataSize,
                                        EParasolidFormatType.e_binary);
                    }
                }
                catch (FormatException)
                {
                    // After a failed load the kernel is restarted before logging, so later kernel
                    // calls start from a fresh state. Both catch branches then fall through to
                    // return null.
                    cadKernel.KernelReStartup();
                    LoggingDocument.Instance.Log(LoggingLevel.Error, "kernel",
                        string.Format(CultureInfo.InvariantCulture, "{0}: brep data is corrupt", foundBrep.OwnerPartId));
                }
                catch (Exception ex)
                {
                    cadKernel.KernelReStartup();
                    LoggingDocument.Instance.Log(LoggingLevel.Error, "kernel",
                        string.Format(CultureInfo.InvariantCulture, "{0}: Problem loading brep data {1}", foundBrep.OwnerPartId, ex));
                }

                return null;
            }

            return null;
        }

        /// <summary>
        /// The mesh process key is the brep's key followed by the settings key made from the box
        /// size, so a change to the brep, the settings or the box size gives a new key. A match
        /// leaves the slot alone and returns success. Otherwise the brep is tessellated, and only
        /// on success is the old exact-slot mesh released and the new mesh stored at meshIndex; a
        /// failed result is returned with the old mesh in place.
        /// </summary>
        public IOutputArgs RetessellateIfNeeded(IKernelPart brep, string brepProcessKey, int meshIndex,
            MeshControls meshSettings, int sourceBrepVariant)
        {
            var outputArgs = CoreOutputArgs.Succeed();
            var processKey = brepProcessKey + meshSettings.MakeProcessKey(BBox.Size());
            // Read before tessellation. The equality test below uses FindMesh, which can match a
            // lower slot, whereas this is the exact mesh that gets released.
            var foundSharable = this.FindSharableMeshByOwner(meshIndex);

            if (this.HasExistingMeshWithSameProcessKey(meshIndex, processKey) == false)
            {
                var partMesh = new PartMesh();
                outputArgs = brep.Tessellate(meshSettings, ref partMesh, out var timestamp,
                    out var isDoubleSided);
                if (outputArgs.Success)
                {
                    if (foundSharable != null)
                    {
                        foundSharable.DecrementRefCount(this);
                    }

                    SetMesh(processKey, partMesh, meshSettings, timestamp, isDoubleSided,
                        sourceBrepVariant, meshIndex);
                }
            }

            return outputArgs;
        }

        /// <summary>
        /// Rebuilds slot 0 from the brep found for sourceVariantKey, using default mesh settings
        /// and that slot's mesh process key as the brep key. The temporary kernel part is deleted
        /// afterwards. Whether or not a brep was found, the active variant is reset and observers
        /// are notified once.
        /// </summary>
        public void RevertToOriginalMesh(ICadKernel cadKernel, int sourceVariantKey)
        {
            if (this.HasGeometry == false)
            {
                return;
            }

            var sourceBrep = NewSourceBrep(sourceVariantKey, cadKernel);

            if (sourceBrep != null)
            {
                // Let's revert to default mesh settings instead of the selected variant settings.
                SetMeshControls(new MeshControls());

                // GetMeshControls now reads the defaults just assigned for the active variant, and
                // these are used for tessellation.
                RetessellateIfNeeded(sourceBrep, this.GetProcessKey(sourceVariantKey), 0, this.GetMeshControls(), sourceVariantKey);

                sourceBrep.Delete();
            }

            // notify last, so that rebuild geometry only happens once :)
            ResetActiveVariantKey();
            UpdateTimestamp();
            NotifyObservers(null, DocUpdateType.Revert);
        }

        /// <summary>
        /// Releases the target slot's mesh at that exact slot, then switches the active variant to
        /// sourceVariantKey through the int overload of RevertToOriginalMesh, which notifies
        /// observers.
        /// </summary>
        public void RevertTessellation(int sourceVariantKey, int targetVariantKey)
        {
            if (this.HasGeometry == false)
            {
                return;
            }

            // destroy targetVariantKey
            this.DecrementMeshRefCount(targetVariantKey);

            RevertToOriginalMesh(sourceVariantKey);
        }

        /// <summary>
        /// Checks the bodies in list order and returns the first edge with the given pid. Bodies
        /// without a mesh are skipped.
        /// </summary>
        private EdgeCurve FindEdgeOnBodiesByPid(int edgePid)
        {
            if (this.HasGeometry == true)
            {
                foreach (var modifiableBody in ModifiableBodies)
                {
                    var mesh = modifiableBody.GetBody().GetMesh();
                    if (mesh != null)
                    {
                        foreach (var edge in mesh.EdgeList)
                        {
                            if (edge.EdgePid == edgePid)
                            {
                                return edge;
                            }
                        }
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// With bodies present only bodies are searched; otherwise the latest pool mesh is
        /// searched.
        /// </summary>
        public EdgeCurve FindEdgeByPid(int edgePid)
        {
            if (HasGeometry == false)
            {
                return null;
            }

            if (BodiesCount > 0)
            {
                return FindEdgeOnBodiesByPid(edgePid);
            }

            return GetMesh()?.FindEdgeByPid(edgePid);
        }

        public ICadFace FindFaceByPid(int facePid)
        {
            return FindFaceByPid(facePid, ActiveVariantKey);
        }

        /// <summary>
        /// With bodies present variantSlot is ignored and bodies are searched. Otherwise the mesh
        /// for variantSlot, or the nearest lower slot, is searched.
        /// </summary>
        public ICadFace FindFaceByPid(int facePid, int variantSlot)
        {
            if (HasGeometry == false)
            {
                return null;
            }

            if (BodiesCount > 0)
            {
                return FindFaceOnBodiesByPid(facePid);
            }

            return FindMesh(variantSlot)?.FindFaceByPid(facePid);
        }

        /// <summary>
        /// Like FindFaceByPid, except that without bodies the brep of the active variant is
        /// searched instead of a mesh.
        /// </summary>
        public ICadFace FindBrepFaceByPid(int facePid)
        {
            if (HasGeometry == false)
            {
                return null;
            }

            if (BodiesCount > 0)
            {
                return FindFaceOnBodiesByPid(facePid);
            }

            return FindBrep(ActiveVariantKey)?.FindFaceByPid(facePid);
        }
        
        /// <summary>
        /// Returns a new viz face with no sharable mesh, built for the pid once any body mesh
        /// contains a face with that pid, so each call creates a new object.
        /// </summary>
        private ICadFace FindFaceOnBodiesByPid(int facePid)
        {
            if (HasGeometry == true)
            {
                foreach (var modifiableBody in ModifiableBodies)
                {
                    var body = modifiableBody.GetBody();
                    var mesh = body.GetMesh();

                    foreach (var foundFace in mesh.TriStripFaceList)
                    {
                        if (foundFace.FacePid == facePid)
                        {
                            var vizFace = new CadDocVizFace(this, null, facePid);
                            return vizFace;
                        }
                    }
                }
            }

            return null;
        }

        public IEnumerable<ICadFace> GetFaces()
        {
            return GetFaces(ActiveVariantKey);
        }

        /// <summary>
        /// Returns null, not an empty sequence, without geometry or when no mesh is found for
        /// variantKey or below.
        /// </summary>
        public IEnumerable<ICadFace> GetFaces(int variantKey)
        {
            if (HasGeometry == false)
            {
                return null;
            }

            return FindMesh(variantKey)?.GetFaces();
        }

        /// <summary>
        /// Gathers faces from each body in list order into a new list. It returns null when there
        /// are no bodies or HasGeometry is false, because BodiesCount is 0 in both cases.
        /// </summary>
        public IEnumerable<ICadFace> GetBodyFaces()
        {
            if (BodiesCount == 0)
            {
                return null;
            }
            else
            {
                var retFaces = new List<ICadFace>();

                foreach (var modifiableBody in Bodies)
                {
                    retFaces.AddRange(modifiableBody.GetFaces());
                }

                return retFaces;
            }
        }

        public override EntityType TypeOfEntity => EntityType.Occurrence;

        /// <summary>
        /// The fingerprint combines the id, name, geometric signature, action id, the product's
        /// index for this part's name and the source id trails.
        /// </summary>
        protected override ICoreFingerprint CreateFingerprint()
        {
            return new PartFingerprint(new int?(Id),
                                       this.Name,
                                       this.GeometricSignature,
                                       this.ActionId,
                                       this.OwnerCadDoc.GetProduct().FindIndexOfName(this),
                                       SourceCadIdTrails);
        }

        /// <summary>
        /// True as soon as any face of the active variant's brep has a color attribute. Cast throws
        /// InvalidCastException if a returned face is not an ICadBrepFace.
        /// </summary>
        public bool HasPerFaceCharacteristics()
        {
            // GetBrep returns null when there is no geometry or no brep. That case gives false.
            var brep = this.GetBrep();
            if (brep == null)
            {
                return false;
            }

            var anyFacesHaveColorAttribute = brep.GetFaces().Cast<ICadBrepFace>().Any(face => face.HasColorAttribute);
            return anyFacesHaveColorAttribute;
        }

        /// <summary>
        /// Searches from the highest variant slot down to 0 and returns the first slot holding a
        /// brep with brepId. It throws when the id is in no slot or the part has no geometry.
        /// </summary>
        public int FindVariantSlotIndex(int brepId)
        {
            if (this.HasGeometry == true)
            {
                for (var slotIndex = this.NumberOfVariants - 1; slotIndex >= 0; slotIndex--)
                {
                    var breps = this.sharableHeavyPool.GetSharableBreps(slotIndex).DataList;
                    foreach (var brep in breps)
                    {
                        if ((brep != null) && (brep.Id == brepId))
                        {
                            return slotIndex;
                        }
                    }
                }
            }

            throw new Exception($"Brep slot not found for brepId: {brepId}");
        }

        /// <summary>
        /// Mesh exception
        /// </summary>
        public void QuarantineDudPart()
        {
            // we don't want to break the document by allowing a geometry update/step to occur.
            // if the geometry causes a breakage anywhere else in the pipeline, we'll remove it here from the cad part
            // by creating barely legal geometry in its place

            // Clear tessellation
            VariantBrepsInit();
            // The pool and the tessellation settings are rebuilt before anything else, so no
            // earlier variant or setting survives. Bodies are left as they are.
            VariantTessellationInit();
            this.sharableHeavyPool.Clear();

            var meshSettings = new MeshControls()
            {
                MeshGeneration = EMeshGeneration.E_USER_DEFINED,
            };
            this.SetMeshControls(meshSettings);
            // An empty user-defined mesh goes into slot 0 with the next static timestamp and
            // single-sided. The active variant key is recorded as its source brep variant, and
            // SetMesh sets HasGeometry to true again.
            this.SetMesh(meshSettings.MakeProcessKey(1e10), new PartMesh(), meshSettings, sMeshTimeStamper++, false,
                ActiveVariantKey);
            GetSharableMesh(); // potential crash point
        }

        protected override void ReadPrimitives(XmlReader reader, Version documentVersion)
        {
            this.primitives.ReadXml(reader);
        }

        /// <summary>
        /// Attributes are read in a fixed order: color, bbox, signature, then the optional
        /// isPartActuallyABody, after which the reader moves to child elements. A v attribute that
        /// is absent or equal to "1" selects the layout with BRepVariants before MeshVariants;
        /// OnWriteXml writes "2".
        /// </summary>
        protected override void OnReadXml(XmlReader reader, Version documentVersion, IFingerprintCatalog fingerprintCatalog, AttributeIdAndType[] attributeIds)
        {
            var versionInfo = reader.GetAttribute("v");

            reader.MoveToAttribute("color");
            var defaultColorArray = (float[])reader.ReadContentAs(typeof(float[]), null);
            // Only an array of three floats is taken as a color; any other length leaves the
            // current default. The assignment goes through DefaultColor, so it notifies observers.
            if (defaultColorArray.Length == 3)
            {
                DefaultColor = new Color4f(defaultColorArray[0], defaultColorArray[1], defaultColorArray[2]);
            }

            reader.MoveToAttribute("bbox");
            var bbox = (double[])reader.ReadContentAs(typeof(double[]), null);
            // Six values are read as min x, y, z followed by max x, y, z and written into the
            // existing box; any other count leaves the box unchanged.
            if (bbox.Length == 6)
            {
                var bboxMin = new Vector3d(bbox[0], bbox[1], bbox[2]);
                var bboxMax = new Vector3d(bbox[3], bbox[4], bbox[5]);

                this.BBox.Min = bboxMin;
                this.BBox.Max = bboxMax;
            }

            reader.MoveToAttribute("signature");
            this.GeometricSignature.FromString(reader.ReadContentAsString());

            if (reader.MoveToAttribute("isPartActuallyABody"))
            {
                this.IsPartActuallyABody = bool.Parse(reader.ReadContentAsString());
            }

            // Tessellations
            var slot = 0;
            if (reader.MoveToElement())
            {
                // Brep variants are read only to move past them. IgnoreBrepData keeps none of
                // their data.
                var readingBreps = versionInfo == null || versionInfo == "1";

                if (readingBreps && reader.ReadToDescendant("BRepVariants"))
                {
                    if (reader.ReadToDescendant("BRepVariant") && reader.IsEmptyElement == false)
                    {
                        do
                        {
                            this.IgnoreBrepData(reader, slot);
                            reader.MoveToElement();
                        } while (reader.ReadToNextSibling("BRepVariant"));
                    }

                    reader.ReadToNextSibling("BRepVariants");
                }

                slot = 0;
                // After skipping brep variants MeshVariants is a sibling; in the newer layout it
                // is the first descendant.
                if (readingBreps ? reader.ReadToNextSibling("MeshVariants") : reader.ReadToDescendant("MeshVariants"))
                {
                    if (reader.ReadToDescendant("MeshVariant"))
                    {
                        do
                        {
                            // Each MeshVariant element takes the next slot starting at 0. The slot
                            // also advances when the element holds no mesh, so later meshes keep
                            // the slot indices they were written with.
                            ICadSharableMeshData meshVariant = this.ReadMeshData(reader, slot, documentVersion);
                            if (meshVariant != null)
                            {
                                // When the saved viz face data is missing, the viz faces are
                                // rebuilt from the mesh instead.
                                if (!this.ReadVizFaceData(reader, meshVariant))
                                {
                                    meshVariant.PopulateVizFaceData(this);
                                }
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

                // Bodies are read only when a v attribute is present at all.
                if (versionInfo != null)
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
        }

        /// <summary>
        /// Adds the body straight to the list. It does not go through AddModifiableBody, so there
        /// is no owner check, no uniqueness check on the id and no dominant color update.
        /// </summary>
        void ReadBodyData(XmlReader reader, Version documentVersion, IFingerprintCatalog fingerprintCatalog, AttributeIdAndType[] attributeIds)
        {
            this.HasGeometry = true;

            var cadModifiableBody = CreateCadModifiableBody();
            cadModifiableBody.ReadXml(reader, documentVersion, fingerprintCatalog, attributeIds);

            if (this.modifiableBodies == null)
            {
                this.modifiableBodies = new List<ICadModifiableBody>();
            }

            this.modifiableBodies.Add(cadModifiableBody);
        }

        private ICadModifiableBody CreateCadModifiableBody()
        {
            this.HasGeometry = true;
            return new CadDocModifiableBody(this);
        }

        public override int NumberOfPolygons => CountPolygons();

        /// <summary>
        /// Only the two corners of the part box are transformed and added to boundingBox. When
        /// geometryOnly is false, every vertex of each GD&amp;T label that is not deleted is added
        /// as well.
        /// </summary>
        public override void AddToBoundingBox(BBox boundingBox, Matrix4x4 transform, bool geometryOnly)
        {
            if (this.BBox.IsEmpty() == false)
            {
                boundingBox.Add(transform.TransformPosition(this.BBox.Min));
                boundingBox.Add(transform.TransformPosition(this.BBox.Max));
            }

            if (geometryOnly == false)
            {
                var ptOut = new Vector3d();
                foreach (var gdtLabel in GdtAnnotationsNotDeleted)
                {
                    foreach (var coord in gdtLabel.VisualRepresentation.Vertices)
                    {
                        ptOut.Set(coord.X, coord.Y, coord.Z);
                        boundingBox.Add(transform.TransformPosition(ptOut));
                    }
                }
            }
        }

        /// <summary>
        /// Moves past one brep variant without keeping its data. One new id is allocated from the
        /// owner document for each BRepData element, and FaceData siblings are stepped over before
        /// the rest is skipped.
        /// </summary>
        private void IgnoreBrepData(XmlReader reader, int slot)
        {
            if (reader.ReadToDescendant("SharableBRepData"))
            {
                {
                    if (reader.ReadToDescendant("BRepData"))
                    {
                        OwnerCadDoc.AllocateNewId();
                        while (reader.ReadToNextSibling("FaceData"))
                        {
                        }
                    }

                    reader.Skip();
                }
            }
        }

        /// <summary>
        /// Returns false when no VizFaceData sibling follows, so the caller rebuilds the faces.
        /// Each saved face takes its color attribute and color from the mesh face with the same
        /// pid, so mesh colors win over anything stored with the face.
        /// </summary>
        private bool ReadVizFaceData(XmlReader reader, ICadSharableMeshData sharable)
        {
            if (reader.ReadToNextSibling("VizFaceData"))
            {
                this.HasGeometry = true;
                if (reader.ReadToDescendant("Face"))
                {
                    var faceLookupByPid = sharable.GetMesh().GetIndexedFaceSnapshot();

                    do
                    {
                        ICadVizFace face = new CadDocVizFace(this, sharable);
                        face.ReadXml(reader);

                        var meshFace = faceLookupByPid[face.FacePid];
                        face.HasColorAttribute = meshFace.HasColorAttribute;
                        face.Color = meshFace.Color;

                        sharable.AddFace(face);
                        reader.MoveToElement();
                    } while (reader.ReadToNextSibling("Face"));
                }

                // Move the cursor off the correct node
                reader.ReadToNextSibling("VizFaceData");

                return true;
            }

            return false;
        }

        /// <summary>
        /// Reads one sharable mesh and adds it at meshIndex. The first argument to AddMeshData is
        /// the owner id that WriteSharableMeshData stores under ownerEntityPathRefIds0. The
        /// timestamp comes from the static counter, not from the file.
        /// </summary>
        private ICadSharableMeshData ReadMeshData(XmlReader reader, int meshIndex, Version documentVersion)
        {
            ICadSharableMeshData sharableMesh = null;

            if (reader.ReadToDescendant("SharableMeshData"))
            {
                this.HasGeometry = true;
                reader.MoveToAttribute("processKey");
                var processKey = reader.ReadContentAsString();

                reader.MoveToAttribute("ownerEntityPathRefIds0");
                var ownerEntityCount = reader.ReadContentAsInt();

                reader.MoveToAttribute("numberOfPolygons");
                var numPolys = reader.ReadContentAsInt();

                reader.MoveToAttribute("meshGenerationType");
                meshGeneration = (EMeshGeneration)reader.ReadContentAsInt();

                // Being double-sided is taken from whether the attribute exists, which matches the
                // writer, since it writes the attribute only when the value is true.
                var doubleSided = reader.MoveToAttribute("doubleSided");

                // A file without this attribute gives -1 as the source brep variant.
                var sourceBrepVariant = -1;
                if (reader.MoveToAttribute("sourceBrepVariant"))
                {
                    sourceBrepVariant = reader.ReadContentAsInt();
                }

                var partMesh = new PartMesh();
                partMesh.ReadXml(reader, documentVersion);

                var meshControls = new MeshControls()
                {
                    MeshGeneration = meshGeneration
                };

                sharableMesh = sharableHeavyPool.AddMeshData(ownerEntityCount, meshIndex, processKey, partMesh,
                    meshControls, sMeshTimeStamper++, doubleSided, sourceBrepVariant);
                // The saved polygon count replaces whatever AddMeshData computed.
                sharableMesh.NumberOfPolygons = numPolys;

                this.dominantColor = partMesh.DominantColor;
            }

            return sharableMesh;
        }

        protected override void WritePrimitives(XmlWriter writer)
        {
            writer.WriteStartElement("Primitives");
            this.primitives.WriteXml(writer);
            writer.WriteEndElement();
        }

        /// <summary>
        /// Writes the attributes that OnReadXml expects, tags the layout as version "2", then
        /// writes mesh variants and bodies. No brep data is written.
        /// </summary>
        protected override void OnWriteXml(XmlWriter writer, IFingerprintCatalog fingerprintCatalog, Dictionary<DynamicAttributeId, int> idToIndexMap)
        {
            writer.WriteAttributeString("color", defaultColor.ToString());
            writer.WriteAttributeString("bbox", BBox.ToString());
            writer.WriteAttributeString("signature", GeometricSignature.ToString());
            writer.WriteAttributeString("isPartActuallyABody", this.IsPartActuallyABody.ToString());
            writer.WriteAttributeString("v", "2");

            // Tessellation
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
            foreach (var modifiableBody in ModifiableBodies)
            {
                writer.WriteStartElement("PartBody");
                modifiableBody.WriteXml(writer, fingerprintCatalog, idToIndexMap);
                writer.WriteEndElement();
            }
        }

        /// <summary>
        /// Writes one MeshVariant element per pool mesh index, even when every entry at that index
        /// is null, so the reader's slot count stays aligned.
        /// </summary>
        private void WriteMeshData(XmlWriter writer)
        {
            var numMeshVariant = sharableHeavyPool.GetNumberOfMeshIndices();
            for (var i = 0; i < numMeshVariant; i++)
            {
                writer.WriteStartElement("MeshVariant");

                foreach (var sharableMesh in sharableHeavyPool.GetSharableMeshes(i).DataList)
                {
                    if (sharableMesh != null)
                    {
                        WriteSharableMeshData(writer, sharableMesh);
                        WriteVizFaceData(writer, sharableMesh);
                    }
                }

                writer.WriteEndElement();
            }
        }

        private static void WriteVizFaceData(XmlWriter writer, ICadSharableMeshData sharableMesh)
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

        /// <summary>
        /// The owner entity count is always written as 1, with this mesh's owner part id as the
        /// only owner reference.
        /// </summary>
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
            writer.WriteValue(Convert.ToInt32(sharableMesh.GetMeshControls().MeshGeneration,
                CultureInfo.InvariantCulture));
            writer.WriteEndAttribute();

            if (sharableMesh.IsDoubleSided)
            {
                writer.WriteStartAttribute("doubleSided");
                writer.WriteValue(sharableMesh.IsDoubleSided);
                writer.WriteEndAttribute();
            }

            writer.WriteStartAttribute("sourceBrepVariant");
            writer.WriteValue(sharableMesh.SourceBrepVariantKey);
            writer.WriteEndAttribute();

            sharableMesh.GetMesh().WriteXml(writer);

            writer.WriteEndElement();
        }

        /// <summary>
        /// A face without a color attribute uses the part's default color.
        /// </summary>
        public Color4f GetFaceColor(TriStripFace face)
        {
            if (face.HasColorAttribute == true)
            {
                return face.Color;
            }

            return DefaultColor;
        }

        /// <summary>
        /// Compares the packed effective color of each face in the latest pool mesh with that of
        /// the first face. For example, faces with no attribute, no attribute and a red attribute
        /// give true unless red equals the default color. No mesh or no faces gives false.
        /// </summary>
        public bool HasMultipleColors
        {
            get
            {
                PartMesh partMesh = GetMesh();
                if (partMesh != null && partMesh.FaceCount > 0)
                {
                    UInt32 firstFaceRgb = GetFaceColor(partMesh.TriStripFaceList[0]).ToUint32();
                    foreach (TriStripFace face in partMesh.TriStripFaceList)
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

        /// <summary>
        /// Switches the active variant only. No mesh or brep is rebuilt, and nothing happens
        /// without geometry.
        /// </summary>
        public void RevertToOriginalMesh(int activeVariantKey)
        {
            if (HasGeometry == true)
            {
                // not that the meshes/breps are deleted, change the active variant view
                ActiveVariantKey = activeVariantKey;
                UpdateTimestamp();

                NotifyObservers(null, DocUpdateType.Revert);
            }
        }

        /// <summary>
        /// Exact-slot release with no fallback to lower slots, and a no-op when no mesh is found.
        /// </summary>
        public void DecrementMeshRefCount(int variantKey)
        {
            if (this.HasGeometry == false)
            {
                return;
            }

            var foundSharable = sharableHeavyPool.FindSharableMeshByOwnerId(variantKey, Id);
            if (foundSharable != null)
            {
                foundSharable.DecrementRefCount(this);
            }
        }

        #region Dispose Implementation

        /// <summary>
        /// The finalizer calls the same Dispose(bool) path as Dispose(), passing false.
        /// </summary>
        ~CadDocPart()
        {
            this.Dispose(false);
        }

        void Dispose(bool disposing)
        {
        }

        /// <summary>
        /// All returns true for an empty sequence, so a part with no occurrences counts as having
        /// all of them deleted.
        /// </summary>
        public bool AreAllOccurrencesDeleted => Occurrences.All(occurrence => occurrence.IsDeleted);

        // Public implementation of Dispose pattern callable by consumers.
        public void Dispose()
        {
            // SuppressFinalize keeps the finalizer from running again after an explicit Dispose.
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Needs geometry and a pool mesh, because GetSharableMesh would return null and the face
        /// loop would fail. Face pids are rewritten in list order as 500, 501, 502 and so on before
        /// the viz faces and the part signature are rebuilt from them.
        /// </summary>
        public void BuildVizSignatures()
        {
            var shareable = GetSharableMesh();

            // because we sometimes do multiple meshes per part
            // we need to unique-ify the facepids so that we don't break the faceprint/facespline relationship

            // facepids start at 1 in mesh operations, and they need to start substantially higher than that
            var uniqueFacePids = 500;
            foreach (var face in shareable.GetMesh().TriStripFaceList)
            {
                face.FacePid = uniqueFacePids++;
            }

            shareable.PopulateVizFaceData(this);

            BuildPartSignatureFromShareable();
        }

        /// <summary>
        /// Same rebuild as BuildVizSignatures but keeps the existing face pids.
        /// </summary>
        public void BuildVizSignaturesLeaveFacePids()
        {
            var shareable = GetSharableMesh();

            shareable.PopulateVizFaceData(this);

            BuildPartSignatureFromShareable();
        }

        /// <summary>
        /// Total area is the sum of the face signature amounts, and the centroid is the unweighted
        /// mean of the face centroids. The point-on value is the one with the largest X. For
        /// example, centroids (0,0,0), (2,0,0) and (4,3,0) give (2,1,0). No geometry or no faces
        /// gives a default signature.
        /// </summary>
        private void BuildPartSignatureFromShareable()
        {
            var shareable = GetSharableMesh();

            if (HasGeometry == true && shareable.FaceCount > 0)
            {
                var meshCentroid = new Vector3d();
                double totalArea = 0;

                Vector3d farthestPointOn = null;

                foreach (var face in shareable.GetFaces())
                {
                    var faceSig = face.GeometricSignature;

                    totalArea += faceSig.Amount;

                    meshCentroid.AddInPlace(faceSig.Centroid);

                    if ((farthestPointOn == null) || (farthestPointOn.X < faceSig.PointOn.X))
                    {
                        farthestPointOn = faceSig.PointOn;
                    }
                }

                var numFaces = shareable.FaceCount;
                meshCentroid.X /= numFaces;
                meshCentroid.Y /= numFaces;
                meshCentroid.Z /= numFaces;

                var sig = new CadGeometricSignature(totalArea, meshCentroid, farthestPointOn);

                GeometricSignature = sig;
            }
            else
            {
                var sig = new CadGeometricSignature();
                GeometricSignature = sig;
            }
        }

        /// <summary>
        /// Needs an existing pool mesh, whose timestamp is carried over. The pool is then emptied
        /// and the new mesh stored as a double-sided, user-defined slot 0 mesh; the box is set from
        /// it and the viz faces and signature are rebuilt.
        /// </summary>
        public void ReplacePartMesh(PartMesh partMesh)
        {
            var timeStamp = GetSharableMesh().TimeStamp;

            ClearSharableHeavyPool();

            var meshControls = new MeshControls
            {
                MeshGeneration = EMeshGeneration.E_USER_DEFINED
            };

            SetMesh(meshControls.MakeProcessKey(1e10), partMesh, meshControls, timeStamp, true, 0);

            this.BBox.Set(partMesh.GetBBox());

            GetSharableMesh().PopulateVizFaceData(this);

            BuildPartSignatureFromShareable();
        }

        /// <summary>
        /// Throws when there are no bodies. The body meshes are appended in list order into one
        /// mesh that becomes the only pool mesh, and the box is set from it. The bodies stay in the
        /// list, so body-first queries still read them.
        /// </summary>
        public void CollapseBodiesToPart()
        {
            if (ModifiableBodiesCount == 0)
            {
                throw new Exception("No modifiableBodies");
            }

            ClearSharableHeavyPool();

            var partMesh = new PartMesh();

            foreach (var body in Bodies)
            {
                var bodyMesh = body.GetMesh();
                partMesh.Append(bodyMesh);
            }

            var meshControls = new MeshControls
            {
                MeshGeneration = EMeshGeneration.E_USER_DEFINED
            };

            SetMesh(meshControls.MakeProcessKey(1e10), partMesh, meshControls, sMeshTimeStamper++, true, 0);

            GetSharableMesh();
            BBox.Set(partMesh.GetBBox());
        }

        /// <summary>
        /// Bodies with faces get distinct pid ranges. The highest pid is read before renumbering
        /// and added to the last offset plus one. For example, a first body with highest pid 6
        /// gives {0, 7}; a second with highest pid 10 is renumbered by 7 and gives {0, 7, 18}. A
        /// body without faces adds no offset and does not grow the box.
        /// </summary>
        public ICadBody AddNamedBody(PartMesh bodyMesh, string bodyName)
        {
            if (bodyMesh.FaceCount > 0)
            {
                if (this.PartBodyFacePidOffsets == null)
                {
                    // ie. {0}
                    this.PartBodyFacePidOffsets = new List<int>() {0};
                }

                var highestFacePidInNewMesh = bodyMesh.GetHighestFacePid();
                var lastOffset = PartBodyFacePidOffsets[PartBodyFacePidOffsets.Count - 1];

                if (lastOffset != 0)
                {
                    bodyMesh.RenumberFacePids(lastOffset);
                }

                // ie. {0, 7, 18, 24, 31, 45}
                var nextOffset = highestFacePidInNewMesh + 1 + lastOffset;
                PartBodyFacePidOffsets.Add(nextOffset);

                // Throws when a pid, after renumbering, already exists on one of the part's
                // bodies.
                this.CheckForCollidingFacePids(bodyMesh);

                this.BBox.Add(bodyMesh.GetBBox());
            }

            var newBody = new CadDocBody(bodyName, this);
            newBody.Name = string.Copy(bodyName);
            newBody.PublishedName = string.Copy(bodyName);

            newBody.SetMesh(bodyMesh);

            AddModifiableBody(newBody);
            OwnerCadDoc.GetProduct().AddBody(newBody);

            this.HasGeometry = true;

            return newBody;
        }

        /// <summary>
        /// Adds the body keeping its own face pids. PartBodyFacePidOffsets is not changed, so any
        /// pid clash with existing bodies makes the collision check throw.
        /// </summary>
        public ICadBody AddNamedBodyWithoutFacePidOffsets(PartMesh bodyMesh, string bodyName)
        {
            this.CheckForCollidingFacePids(bodyMesh);

            this.BBox.Add(bodyMesh.GetBBox());

            var newBody = new CadDocBody(bodyName, this);
            newBody.Name = string.Copy(bodyName);
            newBody.PublishedName = string.Copy(bodyName);

            newBody.SetMesh(bodyMesh);

            AddModifiableBody(newBody);
            OwnerCadDoc.GetProduct().AddBody(newBody);

            this.HasGeometry = true;

            return newBody;
        }

        /// <summary>
        /// Skipped while the part has no geometry, for example before its first body. Otherwise
        /// every new face pid is looked up on each existing body.
        /// </summary>
        private void CheckForCollidingFacePids(PartMesh bodyMesh)
        {
            if (this.hasGeometry == false)
            {
                return;
            }
            
            foreach (var newFace in bodyMesh.TriStripFaceList)
            {
                var facePid = newFace.FacePid;
                foreach (var body in Bodies)
                {
                    var foundFace = body.FindFaceByPid(facePid);
                    if (foundFace != null)
                    {
                        throw new Exception("Colliding FacePid " + facePid);
                    }
                }
            }
        }

        /// <summary>
        /// Returns the first body in list order whose name matches; null without geometry or a
        /// match.
        /// </summary>
        public ICadBody BodyByName(string sourceName)
        {
            if (HasGeometry == true)
            {
                foreach (var body in ModifiableBodies)
                {
                    if (body.GetBody().MatchesName(sourceName))
                    {
                        return body.GetBody();
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Reports 0 while HasGeometry is false, even when bodies are in the list.
        /// </summary>
        public int ModifiableBodiesCount
        {
            get
            {
                if (HasGeometry == false || modifiableBodies == null)
                {
                    return 0;
                }

                return modifiableBodies.Count;
            }
        }

        public int BodiesCount => ModifiableBodiesCount;

        public ICadBody GetNamedBody(string bodyName)
        {
            return null;
        }

        /// <summary>
        /// Throws when there are no bodies. The pool mesh is cleared and a signature is built from
        /// each face's area and centroid computed by its mesh, with the largest-X centroid as
        /// point-on. QuarantineDudPart then leaves an empty user-defined mesh in the pool.
        /// </summary>
        public void BuildPartSignatureFromBodies()
        {
            if (ModifiableBodiesCount == 0)
            {
                throw new Exception("No modifiableBodies");
            }

            // blow away Parts mesh
            ClearSharableHeavyPool();

            var sigIsUnset = true;

            if (ModifiableBodiesCount > 0)
            {
                var meshCentroid = new Vector3d();
                double totalArea = 0;

                Vector3d farthestPointOn = null;

                foreach (var body in Bodies)
                {
                    var mesh = body.GetMesh();
                    foreach (var face in mesh.TriStripFaceList)
                    {
                        double faceCentroid;
                        var faceCentroidPt = mesh.GetCentroidAndArea(face, out faceCentroid);

                        totalArea += faceCentroid;

                        meshCentroid.AddInPlace(faceCentroidPt);

                        if ((farthestPointOn == null) || (farthestPointOn.X < faceCentroidPt.X))
                        {
                            farthestPointOn = faceCentroidPt;
                        }
                    }

                    var numFaces = mesh.FaceCount;
                    if (numFaces > 0)
                    {
                        meshCentroid.X /= numFaces;
                        meshCentroid.Y /= numFaces;
                        meshCentroid.Z /= numFaces;
                    }
                }

                // A signature is built only when at least one face was seen; otherwise the default
                // signature below is used.
                if (farthestPointOn != null)
                {
                    var sig = new CadGeometricSignature(totalArea, meshCentroid, farthestPointOn);

                    this.GeometricSignature = sig;
                    sigIsUnset = false;
                }
            }

            if (sigIsUnset == true)
            {
                var sig = new CadGeometricSignature();
                GeometricSignature = sig;
            }

            this.QuarantineDudPart();
        }

        #endregion Dispose Implementation
    }
}
