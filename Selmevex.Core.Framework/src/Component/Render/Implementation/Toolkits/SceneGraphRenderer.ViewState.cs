/*
 * Keeps the renderer's local copy of per-entity placement matrices, clipping state, camera, render
 * settings and capture state, and passes each change to Send under its own command name. The
 * placement-style setters write into one of four id-to-matrix dictionaries through Store, and the
 * matching getters read back through Read, so a getter answers from the dictionary and never
 * queries the page. The clipping and box cross-section setters keep enabledClippingPlanes,
 * boxClippingPlaneInfo and boxCrossSectionMargin consistent, and most of them raise
 * BoxCrossSectionDirty so listeners can recompute. Image capture works as a pair:
 * PrepareSceneGraphStateForImageCapture saves the render settings and mode, and
 * RestoreSceneGraphStateAfterImageCapture puts them back.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Selmevex.Core.Component.UI.Interfaces.DataObjects;
using Selmevex.Core.Framework;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Utility;
using Selmevex.Core.Framework.Utility.Math;

namespace Selmevex.Core.Component.Render.Implementation.Toolkits
{
    /// <summary>Placements, clipping, camera, display settings and annotation tools.</summary>
    public partial class SceneGraphRenderer
    {
        /// <summary>
        /// The matrices are stored locally before they are sent, so GetPlacements answers from the
        /// dictionary. Ids and matrices pair up by index, as Store describes.
        /// </summary>
        public void SetPlacements(List<int> entityIds, List<Matrix4x4> matrices)
        {
            Store(placements, entityIds, matrices);
            Send("setPlacements", entityIds, matrices);
        }

        public List<Matrix4x4> GetPlacements(List<int> entityIds)
        {
            return Read(placements, entityIds);
        }

        public void SetCoordinateSystems(List<int> entityIds, List<Matrix4x4> matrices)
        {
            Store(coordinateSystems, entityIds, matrices);
            Send("setCoordinateSystems", entityIds, matrices);
        }

        public List<Matrix4x4> GetCoordinateSystems(List<int> entityIds)
        {
            return Read(coordinateSystems, entityIds);
        }

        public void SetAnimationPlacements(List<int> entityIds, List<Matrix4x4> matrices)
        {
            Store(animationPlacements, entityIds, matrices);
            Send("setAnimationPlacements", entityIds, matrices);
        }

        public List<Matrix4x4> GetAnimationPlacements(List<int> entityIds)
        {
            return Read(animationPlacements, entityIds);
        }

        public void SetAnimationCoordinateSystems(List<int> entityIds, List<Matrix4x4> matrices)
        {
            Store(animationCoordinateSystems, entityIds, matrices);
            Send("setAnimationCoordinateSystems", entityIds, matrices);
        }

        /// <summary>
        /// The values are read before they are removed, so the result holds what was last set.
        /// Afterwards these ids read back as a freshly constructed matrix until they are set again.
        /// The reset is sent even for ids that had no stored value.
        /// </summary>
        public List<Matrix4x4> GetAndResetAnimationCoordinateSystems(List<int> entityIds)
        {
            var result = Read(animationCoordinateSystems, entityIds);
            foreach (int id in entityIds)
            {
                animationCoordinateSystems.Remove(id);
            }

            Send("resetAnimationCoordinateSystems", entityIds);
            return result;
        }

        public void ResetPlacement(bool resetCoordinateSystem, int entityId, bool refresh)
        {
            ResetPlacementMultiple(resetCoordinateSystem, new List<int> { entityId }, refresh);
        }

        /// <summary>
        /// Clears each id's placement, and its coordinate system only when resetCoordinateSystem is
        /// true. Animation placements are left alone. PlacementDirty fires once for the whole
        /// batch, including for an empty list.
        /// </summary>
        public void ResetPlacementMultiple(bool resetCoordinateSystem, List<int> entityIds, bool refresh)
        {
            foreach (int id in entityIds)
            {
                placements.Remove(id);
                if (resetCoordinateSystem)
                {
                    coordinateSystems.Remove(id);
                }
            }

            Send("resetPlacements", entityIds, resetCoordinateSystem, refresh);
            PlacementDirty?.Invoke(this, EventArgs.Empty);
        }

        public void RealignCoordinateSystem()
        {
            Send("realignCoordinateSystem");
        }

        public void EnablePlacementWidget(bool enable)
        {
            Send("enablePlacementWidget", enable);
        }

        public void SetPlacementWidgetSize(int sizeInPercent)
        {
            Send("setPlacementWidgetSize", sizeInPercent);
        }

        /// <summary>
        /// Raises the same event as a placement reset, without changing any stored state or sending
        /// anything.
        /// </summary>
        public void FirePlacementDirty()
        {
            PlacementDirty?.Invoke(this, EventArgs.Empty);
        }

        public void ShowCrossSectionTool()
        {
            crossSectionToolShown = true;
            Send("showCrossSectionTool", true);
        }

        public void HideCrossSectionTool()
        {
            crossSectionToolShown = false;
            Send("showCrossSectionTool", false);
        }

        /// <summary>
        /// True only while the cross-section tool is shown and at least one clipping plane index is
        /// enabled. Hiding the tool does not clear the enabled indices, so showing it again brings
        /// back the same answer.
        /// </summary>
        public bool CrossSectionPlaneIsSelected()
        {
            return crossSectionToolShown && enabledClippingPlanes.Count > 0;
        }

        public bool ClippingPlaneIsEnabled(int clippingPlaneIndex)
        {
            return enabledClippingPlanes.Contains(clippingPlaneIndex);
        }

        /// <summary>
        /// enabledClippingPlanes is a set, so enabling an index twice, or disabling one that is not
        /// enabled, changes nothing locally. The send and the BoxCrossSectionDirty event still
        /// happen in both cases.
        /// </summary>
        public void SetClippingPlaneEnabled(int clippingPlaneIndex, bool enabled)
        {
            if (enabled)
            {
                enabledClippingPlanes.Add(clippingPlaneIndex);
            }
            else
            {
                enabledClippingPlanes.Remove(clippingPlaneIndex);
            }

            Send("setClippingPlaneEnabled", clippingPlaneIndex, enabled);
            BoxCrossSectionDirty?.Invoke(this, EventArgs.Empty);
        }

        public void SetClippingPlanes(List<Plane3d> planes)
        {
            // A null list is treated as empty, and the input is copied so later changes to the
            // caller's list do not reach the stored planes. The planes go to Send as their
            // ToString text.
            clippingPlanes = new List<Plane3d>(planes ?? new List<Plane3d>());
            Send("setClippingPlanes", clippingPlanes.Select(p => p.ToString()).ToList());
        }

        public List<Plane3d> GetClippingPlanes()
        {
            // Returns a new list so that callers cannot add or remove stored planes.
            return new List<Plane3d>(clippingPlanes);
        }

        public void SetCurrentlySelectedClippingPlaneAsPrimary()
        {
            // The primary plane becomes the lowest enabled index; for example, {4, 2} gives 2.
            // Without box info, or with nothing enabled, the local state is untouched and no event
            // fires, but the command is still sent.
            if (boxClippingPlaneInfo != null && enabledClippingPlanes.Count > 0)
            {
                boxClippingPlaneInfo.primaryClippingPlane = enabledClippingPlanes.Min();
                BoxCrossSectionDirty?.Invoke(this, EventArgs.Empty);
            }

            Send("setSelectedClippingPlaneAsPrimary");
        }

        public void EnableClippingForSelectedOccurrences(int[] occurrenceIds)
        {
            // clippingDisabled holds the occurrence ids that are excluded from clipping. Removing
            // ids that are not in it, or adding ids that are already there, is harmless because it
            // is a set.
            clippingDisabled.ExceptWith(occurrenceIds);
            Send("setClippingForOccurrences", occurrenceIds.ToList(), true);
            BoxCrossSectionDirty?.Invoke(this, EventArgs.Empty);
        }

        public void DisableClippingForSelectedOccurrences(int[] occurrenceIds)
        {
            clippingDisabled.UnionWith(occurrenceIds);
            Send("setClippingForOccurrences", occurrenceIds.ToList(), false);
            BoxCrossSectionDirty?.Invoke(this, EventArgs.Empty);
        }

        public void ResetCrossSectionBoundingBox()
        {
            Send("resetCrossSectionBoundingBox");
            BoxCrossSectionDirty?.Invoke(this, EventArgs.Empty);
        }

        public float GetBoxCrossSectionMargin()
        {
            return boxCrossSectionMargin;
        }

        public void SetBoxCrossSectionMargin(float margin)
        {
            // The margin is kept in two places, the field and the current box info. Both are
            // updated so that GetBoxCrossSectionMargin and GetBoxClippingPlaneInfo agree.
            boxCrossSectionMargin = margin;
            if (boxClippingPlaneInfo != null)
            {
                boxClippingPlaneInfo.margin = margin;
            }

            Send("setBoxCrossSectionMargin", margin);
            BoxCrossSectionDirty?.Invoke(this, EventArgs.Empty);
        }

        public BoxClippingPlaneInfo GetBoxClippingPlaneInfo()
        {
            return boxClippingPlaneInfo;
        }

        public void SetBoxClippingPlaneInfo(BoxClippingPlaneInfo info)
        {
            // Replaces enabledClippingPlanes with the indices whose flag in info.enabled is true;
            // for example, [true, false, true] gives {0, 2}. With null, the set is emptied and the
            // margin keeps its previous value, which is sent along with the empty list. No
            // BoxCrossSectionDirty is raised here.
            boxClippingPlaneInfo = info;
            enabledClippingPlanes.Clear();
            if (info != null)
            {
                boxCrossSectionMargin = info.margin;
                for (int i = 0; i < info.enabled.Length; i++)
                {
                    if (info.enabled[i])
                    {
                        enabledClippingPlanes.Add(i);
                    }
                }
            }

            Send("setBoxClippingPlanes", enabledClippingPlanes.ToList(), boxCrossSectionMargin);
        }

        public void ClearBoxClippingPlaneInfo()
        {
            SetBoxClippingPlaneInfo(null);
        }

        public Vector3d GetCameraPosition()
        {
            // Each camera getter builds a new Vector3d from the stored vector instead of handing
            // out the stored instance.
            return new Vector3d(cameraPosition);
        }

        public Vector3d GetCameraUpVector()
        {
            return new Vector3d(cameraUpVector);
        }

        public Vector3d GetCameraViewDirection()
        {
            return new Vector3d(cameraViewDirection);
        }

        public float GetCameraTargetDistance()
        {
            return cameraTargetDistance;
        }

        public float GetCameraWindowSize()
        {
            return cameraWindowSize;
        }

        public float GetCameraFieldOfView()
        {
            return cameraFieldOfView;
        }

        public bool HasXYClips(ref float x, ref float y)
        {
            // A negative value on either axis means no clip. With the defaults of -1, this returns
            // false and leaves x and y unchanged; with clips of 0.5 and 0.25, it returns true and
            // writes both.
            if (clipX < 0 || clipY < 0)
            {
                return false;
            }

            x = clipX;
            y = clipY;
            return true;
        }

        public EViewProjectionMode GetCameraProjectionMode()
        {
            return projectionMode;
        }

        public void SetCameraProjectionMode(EViewProjectionMode mode)
        {
            projectionMode = mode;
            Send("setProjection", mode.ToString());
        }

        public void SetCameraWithSettings(ICameraSettings settings)
        {
            SetCameraDirect(settings);
        }

        public void SetCameraDirect(ICameraSettings settings)
        {
            // A null settings object is ignored. Every camera field is replaced. ClipX and ClipY
            // are kept only here for HasXYClips and are not part of the setCamera call.
            if (settings == null)
            {
                return;
            }

            projectionMode = settings.Projection;
            cameraPosition = new Vector3d(settings.Position);
            cameraUpVector = new Vector3d(settings.UpVector);
            cameraViewDirection = new Vector3d(settings.ViewDirection);
            cameraTargetDistance = settings.TargetDistance;
            cameraWindowSize = settings.WindowSize;
            cameraFieldOfView = settings.FieldOfView;
            clipX = settings.ClipX;
            clipY = settings.ClipY;
            Send("setCamera", projectionMode.ToString(), cameraPosition, cameraUpVector, cameraViewDirection, cameraTargetDistance, cameraWindowSize, cameraFieldOfView);
        }

        public void SetCameraWithView(INamedView namedView, bool fixedCameraSettings)
        {
            if (namedView != null)
            {
                // SetCameraDirect accepts INamedView, so a named view is applied like any other
                // camera settings. A null view leaves the camera as it is.
                SetCameraDirect(namedView);
            }
        }

        public void SetCameraToPlacementAxis(int axis, bool negate)
        {
            // Builds a unit vector along the chosen axis; for example, axis 2 gives (0, 0, 1). An
            // axis outside 0 to 2 gives the zero vector.
            var direction = new Vector3d(axis == 0 ? 1 : 0, axis == 1 ? 1 : 0, axis == 2 ? 1 : 0);
            cameraViewDirection = negate ? direction : direction.Scale(-1);
            Send("setCameraToPlacementAxis", axis, negate);
        }

        public int SetDoubleClick(int x, int y, bool negate)
        {
            Send("doubleClick", x, y, negate);
            return 0;
        }

        public void SetDefaultCameraMode(ERenderManipulatorMode mode)
        {
            Send("setDefaultCameraMode", mode.ToString());
        }

        public RenderSettings GetRenderSettings()
        {
            // Returns a clone so that the caller cannot change the stored settings.
            return renderSettings.Clone();
        }

        public void SetRenderSettings(RenderSettings settings)
        {
            // Stores a clone, or fresh defaults for null. Only Wireframe and Transparent are sent,
            // so the other RenderSettings members stay local.
            renderSettings = settings?.Clone() ?? new RenderSettings();
            Send("setRenderSettings", renderSettings.Wireframe, renderSettings.Transparent);
        }

        public RenderMode GetRenderMode()
        {
            return renderMode;
        }

        public void SetRenderMode(RenderMode mode)
        {
            renderMode = mode;
            Send("setRenderMode", mode.ToString());
        }

        public void CompassAxisLabel(string axisLabel, string compassAxisLabel, int axisId)
        {
            Send("setAxisLabel", axisLabel, compassAxisLabel, axisId);
        }

        public void SetBackgroundGradientTopColor(System.Drawing.Color color)
        {
            // Colors are sent as the packed ARGB integer from Color.ToArgb.
            Send("setColor", "backgroundTop", color.ToArgb());
        }

        public void SetBackgroundGradientBottomColor(System.Drawing.Color color)
        {
            Send("setColor", "backgroundBottom", color.ToArgb());
        }

        public void SetSelectionColor(System.Drawing.Color color)
        {
            Send("setColor", "selection", color.ToArgb());
        }

        public void SetCrossSectionCapColor(System.Drawing.Color color)
        {
            Send("setColor", "crossSectionCap", color.ToArgb());
        }

        public void SetQueryColor(System.Drawing.Color color)
        {
            Send("setColor", "query", color.ToArgb());
        }

        public void SetAssociationColor(System.Drawing.Color color)
        {
            Send("setColor", "association", color.ToArgb());
        }

        public void PrepareSceneGraphStateForImageCapture(bool restoreToDefaultColors, int width, int height, ERenderMode screenMode, System.Drawing.Color backgroundColor, System.Drawing.Color crossSectionCapColor, RenderMode renderModeOverride, bool pmiInFront, ReducedPointFont pointFont, bool removeUndesiredIllustrationLines)
        {
            // Saves the settings and mode so the restore can undo the override below. A second
            // call before the restore saves the already overridden state. An override of
            // RenderMode.Undefined keeps the current mode.
            capturedRenderSettings = renderSettings.Clone();
            capturedRenderMode = renderMode;
            if (renderModeOverride != RenderMode.Undefined)
            {
                renderMode = renderModeOverride;
            }

            Send("prepareCapture", restoreToDefaultColors, width, height, screenMode.ToString(), backgroundColor.ToArgb(), crossSectionCapColor.ToArgb(), renderMode.ToString(), pmiInFront, pointFont.ToString(), removeUndesiredIllustrationLines);
        }

        public void RestoreSceneGraphStateAfterImageCapture()
        {
            // capturedRenderSettings also marks that a capture was prepared. Without it, nothing
            // local is restored, and clearing it makes a second restore do nothing locally.
            // restoreCapture is sent either way.
            if (capturedRenderSettings != null)
            {
                renderSettings = capturedRenderSettings;
                renderMode = capturedRenderMode;
                capturedRenderSettings = null;
            }

            Send("restoreCapture");
        }

        private static void Store(Dictionary<int, Matrix4x4> map, List<int> ids, List<Matrix4x4> matrices)
        {
            // Pairs ids and matrices by index and stops at the shorter list, so ids [3, 5, 7] with
            // two matrices store only 3 and 5. A repeated id keeps the later matrix.
            for (int i = 0; i < ids.Count && i < matrices.Count; i++)
            {
                map[ids[i]] = matrices[i];
            }
        }

        private static List<Matrix4x4> Read(Dictionary<int, Matrix4x4> map, List<int> ids)
        {
            // Returns one matrix per requested id, in the same order. Ids with no stored value get
            // a freshly constructed Matrix4x4, so the result always has ids.Count entries.
            var result = new List<Matrix4x4>(ids.Count);
            foreach (int id in ids)
            {
                Matrix4x4 matrix;
                result.Add(map.TryGetValue(id, out matrix) ? matrix : new Matrix4x4());
            }

            return result;
        }
    }
}
