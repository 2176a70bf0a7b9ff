/*
 * Retessellates a part's meshes from a source variant key into a target variant key, and can
 * revert to the source. ExecuteTool takes the per-body path when the part has bodies, and
 * otherwise the part-level mesh path for Mesh tessellation. Both paths build a process key from
 * the source key and the mesh settings, skip work when the target already holds that key, and
 * otherwise run PolyCrunchMesh. PolyCrunchMesh wraps the native CrunchMesh call and retries when
 * the output contains NaN values. The Init methods must be called first; until then the variant
 * keys are 0.
 */
using System;
using System.Linq;

using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Utility;
using Selmevex.Core.Framework.Utility.CustomEventArgs;
using Selmevex.Core.Framework.Primitives.Mesh;
using Selmevex.Core.Framework.CommandSets;
using Selmevex.Core.Framework.Factory;
using MeshTessellatorManaged;

namespace Selmevex.Core.Framework.Documents.Script.Commands
{
    public class CadTessellateTool
    {
        public ICadDocument Document { get; private set; }
        private int SourceVariantKey { get; set; }
        private int TargetVariantKey { get; set; }

        public IOutputArgs ExecuteTool(ICadPart part, MeshControls meshSettings)
        {
            if (part == null) return CoreOutputArgs.Fail("Invalid entity");

            TessellationType tesselateType = meshSettings.TessellateType;
            
            // Bodies take priority whatever the tessellation type. A part with no bodies fails for
            // Brep and for any type other than Mesh.
            if (part.BodiesCount > 0)
            {
                return TessellateBodies(part, meshSettings);
            }
            else if (tesselateType == TessellationType.Brep)
            {
                return CoreOutputArgs.Fail("Brep Retessellation is Deprecated");
            }
            else if (tesselateType == TessellationType.Mesh)
            {
                return TessellateMesh(part, meshSettings);
            }
            return CoreOutputArgs.Fail("Unable to Tessellate");
        }

        public IOutputArgs Revert(ICadPart part)
        {
            if (part == null) return CoreOutputArgs.Fail("Invalid entity");

            // Mirrors ExecuteTool's branch choice: each body reverts on its own, otherwise the
            // part reverts between both keys; success is reported either way.
            if (part.BodiesCount > 0)
            {
                RevertToOriginalBodies(part);
            }
            else
            {
                part.RevertTessellation(SourceVariantKey, TargetVariantKey);
            }
            return CoreOutputArgs.Succeed();
        }

        /// <summary>
        /// Every body is reverted to the source key before the part's active variant is switched,
        /// then observers get a single End notification.
        /// </summary>
        private IOutputArgs RevertToOriginalBodies(ICadPart part)
        {
            foreach (ICadModifiableBody body in part.ModifiableBodies)
            {
                body.Revert(SourceVariantKey);
            }

            part.ActiveVariantKey = SourceVariantKey;
            part.UpdateTimestamp();
            part.NotifyObservers(null, DocUpdateType.End);
            return CoreOutputArgs.Succeed();
        }

        /// <summary>
        /// The result is created as a success and stays that way: a body whose crunch fails keeps
        /// its previous target body and processing moves on to the next body.
        /// </summary>
        private IOutputArgs TessellateBodies(ICadPart part, MeshControls meshSettings)
        {
            IOutputArgs args = new CoreOutputArgs
            {
                Success = true
            };

            foreach (ICadModifiableBody body in part.ModifiableBodies)
            {
                string baseMeshProcessKey = body.GetProcessKey(SourceVariantKey);
                // Same source key and same settings for the same bounding-box size give the same
                // key, which is what lets TryToReuseExistingBody skip the recrunch.
                string meshProcessKey = baseMeshProcessKey + meshSettings.MakeProcessKey(part.BBox.Size());
                
                if (body.TryToReuseExistingBody(TargetVariantKey, meshProcessKey))
                    continue;

                meshSettings.CacheMesh = CoreToolkitFactory.Instance.EnableMeshOptimizationCache;
                // A null source key is stored as "", while the concatenated process key above is
                // built from it unchanged.
                meshSettings.SourceProcessKey = baseMeshProcessKey ?? "";

                // The input mesh is the source body's mesh looked up with the target variant key;
                // the output starts as an empty PartMesh for the native crunch to fill.
                MeshCrunchInfo meshCrunchInfo = new MeshCrunchInfo
                {
                    TimeStamp = 0,
                    IsDoubleSided = false,
                    MeshSettings = meshSettings,
                    InMesh = body.GetSourceBody(TargetVariantKey).GetMesh(),
                    OutMesh = new PartMesh(),
                    Part = part
                };
                
                PolyCrunchMesh(meshCrunchInfo);
                if (meshCrunchInfo.Result.Success)
                {
                    // The new body is made with ShallowCopy of that same source body and differs
                    // from it only in the crunched mesh, which UpdateBody stores under the target
                    // key with the process key.
                    ICadBody newBodyBuilder = body.GetSourceBody(TargetVariantKey).ShallowCopy();

                    newBodyBuilder.SetMesh(meshCrunchInfo.OutMesh);

                    body.UpdateBody(newBodyBuilder, TargetVariantKey, meshProcessKey);
                }
            }

            // Observers are notified once after all bodies, not once per body.
            part.UpdateTimestamp();
            part.NotifyObservers(null, DocUpdateType.End);
            return args;
        }

        private IOutputArgs TessellateMesh(ICadPart part, MeshControls meshSettings)
        {
            string baseMeshProcessKey = part.GetProcessKey(SourceVariantKey);
            string meshProcessKey = baseMeshProcessKey + meshSettings.MakeProcessKey(part.BBox.Size());

            // When the target already has a mesh with this key, crunching is skipped, but the
            // timestamp update and notification below still run.
            if (!part.HasExistingMeshWithSameProcessKey(TargetVariantKey, meshProcessKey))
            {
                ICadSharableMeshData meshData = part.FindMesh(SourceVariantKey);
                if (meshData == null)
                {
                    // can be ok. Brep entities exists but no meshes yet.
                    return CoreOutputArgs.Succeed();
                }

                meshSettings.CacheMesh = CoreToolkitFactory.Instance.EnableMeshOptimizationCache;
                meshSettings.SourceProcessKey = baseMeshProcessKey ?? "";

                MeshCrunchInfo meshCrunchInfo = new MeshCrunchInfo
                {
                    TimeStamp = 0,
                    IsDoubleSided = false,
                    MeshSettings = meshSettings,
                    InMesh = meshData.GetMesh(),
                    OutMesh = new PartMesh(),
                    Part = part
                };
                
                PolyCrunchMesh(meshCrunchInfo);
                if (meshCrunchInfo.Result.Success)
                {
                    // The target's current mesh loses a reference before its replacement is
                    // stored.
                    part.DecrementMeshRefCount(TargetVariantKey);

                    var inMeshData = ReplaceSharedMesh(meshData, part, meshCrunchInfo.OutMesh, TargetVariantKey, meshProcessKey,
                        meshSettings, meshCrunchInfo.TimeStamp, meshCrunchInfo.IsDoubleSided, SourceVariantKey);

                    // Face data is populated only when SetMesh returned mesh data.
                    inMeshData?.PopulateVizFaceData(part);
                }
                else
                {
                    // A failed crunch restores the part's original mesh for the source key rather
                    // than leaving a partial result.
                    part.RevertToOriginalMesh(SourceVariantKey);
                }
            }
            
            part.UpdateTimestamp();
            part.NotifyObservers(null, DocUpdateType.End);
            return CoreOutputArgs.Succeed();
        }

        /// <summary>
        /// Runs up to three crunch passes. The first uses the settings as given. The second runs
        /// only after success with NaN output and RemoveHoles set. The third runs on any remaining
        /// NaN with optimization forced to 100 percent, and its output is not checked again. When
        /// RemoveHoles is set, ApplyTheCrunch replaces InMesh, so a retry starts from the previous
        /// pass's intermediate mesh.
        /// </summary>
        private void PolyCrunchMesh(MeshCrunchInfo meshCrunchInfo)
        {
            ApplyTheCrunch(meshCrunchInfo);

            bool meshHasNaN = false;
            if (meshCrunchInfo.Result.Success)
                meshHasNaN = meshCrunchInfo.OutMesh.MeshHasNaN();

            if (meshCrunchInfo.Result.Success &
                meshHasNaN &&                     // NaN can result from remove holes if the minHole size is to small for the tessellation to
                meshCrunchInfo.MeshSettings.RemoveHoles)                      // make a watertight mesh, or if the mesh is not watertight. We don't want to send zero length vertices to the viewport,
            {                                                                 // so try again without remove holes
                // Setting MinHoleSize equal to MaxHoleSize collapses the hole-size range passed to
                // RemoveHoles to a single value.
                meshCrunchInfo.MeshSettings.MinHoleSize = meshCrunchInfo.MeshSettings.MaxHoleSize;
                ApplyTheCrunch(meshCrunchInfo);
                if (meshCrunchInfo.Result.Success)
                    meshHasNaN = meshCrunchInfo.OutMesh.MeshHasNaN();
            }

            if (meshCrunchInfo.Result.Success & meshHasNaN)
            {                                                 // If the NaN is not caused by RemoveHoles, then we can't fix the problem. Just get rid of
                                                              // the NaN's by minimizing the number of polugones
                meshCrunchInfo.MeshSettings.MeshOptimizationPercent = 100;
                ApplyTheCrunch(meshCrunchInfo);
            }
        }

        private void ApplyTheCrunch(MeshCrunchInfo meshCrunchInfo)
        {
            // Reset at the start of every pass, so retries don't accumulate it.
            meshCrunchInfo.ExpectedPolyReductionDueToRemoveHoles = 0;
            if (meshCrunchInfo.InMesh.MeshHasNaN()) Console.WriteLine("Bad Input");

            float weldtolerance = 0.00001f;
            // The welded copy becomes MeshToCrunch while InMesh keeps the unwelded mesh.
            PartMesh partMesh = meshCrunchInfo.InMesh.WeldVertices(weldtolerance);
            meshCrunchInfo.MeshToCrunch = partMesh;

            // With RemoveHoles, the mesh is crunched once, holes between MinHoleSize and
            // MaxHoleSize are removed from that output, and the result is fed back as input into a
            // fresh output for a second crunch. Only the second Result is kept.
            if (meshCrunchInfo.MeshSettings.RemoveHoles)
            {
                meshCrunchInfo.Result = MeshTessellatorManaged.MeshTessellatorManaged.CrunchMesh(meshCrunchInfo);

                double planarAngle = meshCrunchInfo.MeshSettings.MeshOptimizationHolePlanarAngleTolerance;

                // An angle at or below 0.000001 or above 99.9 falls back to 1; for example, 0 or
                // 120 becomes 1, while 45 is kept.
                if (planarAngle < 0.000001 || planarAngle > 99.9)
                    planarAngle = 1;

                PartMesh mesh = meshCrunchInfo.OutMesh;

                FeatureMesh meshAnalyzer = new FeatureMesh(mesh, planarAngle);

                meshAnalyzer.RemoveHoles(meshCrunchInfo.MeshSettings.MinHoleSize, meshCrunchInfo.MeshSettings.MaxHoleSize);

                meshCrunchInfo.MeshToCrunch = meshCrunchInfo.InMesh = mesh;
                meshCrunchInfo.OutMesh = new PartMesh();

                meshCrunchInfo.Result = MeshTessellatorManaged.MeshTessellatorManaged.CrunchMesh(meshCrunchInfo);
                
                return;
            }

            meshCrunchInfo.Result = MeshTessellatorManaged.MeshTessellatorManaged.CrunchMesh(meshCrunchInfo);
        }

        /// <summary>
        /// Init and the two InitVariantKey methods are the only places these values are set, since
        /// the setters are private.
        /// </summary>
        public void Init(ICadDocument inDocument)
        {
            Document = inDocument;
        }

        public void InitSourceVariantKey(int inVariantKey)
        {
            SourceVariantKey = inVariantKey;
        }

        public void InitTargetVariantKey(int inVariantKey)
        {
            TargetVariantKey = inVariantKey;
        }

        /// <summary>
        /// The old mesh data is told that its heavy data is going away before the part stores the
        /// new mesh. The target variant key arrives as inMeshIndex, and the new data, possibly
        /// null, is returned.
        /// </summary>
        private static ICadSharableMeshData ReplaceSharedMesh(ICadSharableMeshData inOldMeshData, ICadPart inPart, PartMesh inMesh,
            int inMeshIndex, string inProcessKey, MeshControls inMeshControls, uint inTimeStamp, bool inIsDoubleSided, int inSourceBrepVariantKey)
        {
            if (inOldMeshData != null)
            {
                inOldMeshData.OnShareAbleHeavyDataDeleted();
            }
            ICadSharableMeshData inMeshData = inPart.SetMesh(inProcessKey, inMesh, inMeshControls, inTimeStamp, inIsDoubleSided, inSourceBrepVariantKey, inMeshIndex);

            return inMeshData;
        }
    }
}
