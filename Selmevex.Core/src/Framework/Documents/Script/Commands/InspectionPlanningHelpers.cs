/*
 * Builds inspection characteristics for a CAD product from a GD&T occurrence, from extra face
 * associations, or from both, and hands each one to the command args, which return its id.
 * AddInspectionCharacteristic picks a camera, derives the type text, the association list and the
 * nominal, limit and tolerance strings, then calls args.AddInspectionCharacteristic.
 * SplitInspectionCharacteristic takes the faces associated with one GD&T occurrence and groups
 * them by adjacency. When there is more than one group, it calls AddInspectionCharacteristic once
 * per group with no GD&T and advances the progress tracker after each call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Selmevex.Core.Framework.CommandSets;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Fingerprints;
using Selmevex.Core.Framework.Utility;
using Selmevex.Core.Framework.Utility.Math;

namespace Selmevex.Core.Framework.Documents.Script.Commands
{
    /// <summary>
    /// Pairs a GD&amp;T occurrence with a fragment index. An index above zero makes
    /// AddInspectionCharacteristic blank the nominal, tolerance and unit values, and it also blanks
    /// the type unless the GD&amp;T is a runout face.
    /// </summary>
    public class InspectionPlanningGdtOccurrenceAssociation
    {
        public InspectionPlanningGdtOccurrenceAssociation(ICadGdtOccurrence gdtOccurrence, int entityFragmentIndex)
        {
            GdtOccurrence = gdtOccurrence;
            EntityFragmentIndex = entityFragmentIndex;
        }

        public ICadGdtOccurrence GdtOccurrence { get; }
        public int EntityFragmentIndex { get; }
    }

    public static class InspectionPlanningHelpers
    {
        /// <summary>
        /// Selects the fingerprints of the faces in the current selection lazily, so they are read
        /// only when the result is enumerated.
        /// </summary>
        public static IEnumerable<ICoreFingerprint> GetAdditionalNonGdtSelectedAssociationFingerprints(IRichSelection currentSelection)
        {
            return currentSelection.GetFaces().Select(o => o.Fingerprint);
        }

        public static Guid AddInspectionCharacteristic(Guid parentId, InspectionPlanningGdtOccurrenceAssociation gdtAssociation, IEnumerable<InspectionPlanningRecordAssociation> additionalAssociations, ICadProduct product,
            out bool hasGdtNotInViewError, ICameraSettings cameraSettings, IInspectionPlanningCmdArgs args, string inspectionClass, bool isKeyCharacteristic, string requirementText)
        {
            hasGdtNotInViewError = false;
            // The occurrence is used for the view lookup only when its visual representation has
            // at least one primitive group. Otherwise no view is searched and the error flag stays
            // false, but gdtAssociation is still used below for the type, units and values.
            var gdt = gdtAssociation != null && gdtAssociation.GdtOccurrence.Gdt.VisualRepresentation.PrimitiveGroupCount > 0 ? gdtAssociation.GdtOccurrence : null;
            if (gdt != null)
            {
                var view = product.GetAViewForGdtOccurrence(gdt);
                // A missing view only raises the out flag: the characteristic is still added,
                // using the caller's camera or the default one.
                if (view == null)
                {
                    hasGdtNotInViewError = true;
                }

                if (view != null)
                {
                    // The view's camera settings are copied into a new object that replaces the
                    // caller's camera for this characteristic.
                    var viewCamera = new CameraSettings();
                    viewCamera.CopySettingsFrom(view);
                    cameraSettings = viewCamera;
                }
            }

            // Fallback camera when neither the caller nor a view supplies one: positioned at the
            // origin, +Y up, looking along -Z.
            if (cameraSettings == null)
            {
                cameraSettings = new CameraSettings
                {
                    Position = new Vector3d(0, 0, 0),
                    UpVector = new Vector3d(0, 1, 0),
                    ViewDirection = new Vector3d(0, 0, -1)
                };
            }

            var type = GetInspectionCharacteristicType(gdtAssociation, additionalAssociations);
            var units = gdtAssociation != null ? gdtAssociation.GdtOccurrence.Gdt.LengthUnit.ToString() : "";
            var assoc = new List<InspectionPlanningRecordAssociation>();
            if (gdtAssociation != null)
            {
                // The GD&T occurrence's own fingerprint goes first, ahead of the additional
                // associations.
                assoc.Add(new InspectionPlanningRecordAssociation(gdtAssociation.GdtOccurrence.Fingerprint, gdtAssociation.EntityFragmentIndex));
            }

            assoc.AddRange(additionalAssociations);

            var nominal = "";
            var lowerT = "";
            var upperT = "";
            if (gdtAssociation != null)
            {
                var gdtAnn = gdtAssociation.GdtOccurrence.Gdt;
                nominal = gdtAnn.NominalValue ?? "";
                lowerT = gdtAnn.LowerTolerance ?? "";
                upperT = gdtAnn.UpperTolerance ?? "";
            }

            // A fragment index above zero clears all four strings, units included, so a fragment
            // characteristic carries no values. For example, an index of 2 gives four empty
            // strings.
            if (gdtAssociation != null && gdtAssociation.EntityFragmentIndex > 0)
            {
                nominal = "";
                lowerT = "";
                upperT = "";
                units = "";
            }

            // The fourth argument is nominal plus the upper tolerance and the fifth is nominal
            // minus the lower tolerance. For example, nominal 10, upper 0.1 and lower 0.05 give
            // 10.1 and 9.95.
            var details = new InspectionPlanningDetails(type, inspectionClass,
                nominal,
                (PreciseValue.Parse(nominal) + PreciseValue.Parse(upperT)).ToStringWithBadValueBackup(""),
                (PreciseValue.Parse(nominal) - PreciseValue.Parse(lowerT)).ToStringWithBadValueBackup(""),
                upperT, lowerT, units, isKeyCharacteristic, "", requirementText);
            return args.AddInspectionCharacteristic(parentId, assoc, details, cameraSettings);
        }

        /// <summary>
        /// With no GD&amp;T, the result is "Face" if any additional fingerprint is a
        /// FaceFingerprint, otherwise empty. A Size GD&amp;T with a non-default dimension type
        /// yields that type's text followed by " Size". Any other GD&amp;T yields its GdtType name.
        /// </summary>
        static string GetInspectionCharacteristicType(InspectionPlanningGdtOccurrenceAssociation gdtAssociation, IEnumerable<InspectionPlanningRecordAssociation> additionalAssociations)
        {
            if (gdtAssociation == null)
            {
                if (additionalAssociations.Any(a => a.Fingerprint is FaceFingerprint))
                {
                    return "Face";
                }

                return "";
            }

            if (gdtAssociation.EntityFragmentIndex > 0 &&
                gdtAssociation.GdtOccurrence.Gdt.GdtType != GdtType.RunoutFace)
            {
                return "";
            }

            var type = gdtAssociation.GdtOccurrence.Gdt.GdtType;
            if (type == GdtType.Size)
            {
                var dimensionType = gdtAssociation.GdtOccurrence.Gdt.DimensionType;
                if (dimensionType != DimensionType.Default)
                {
                    return dimensionType.GetTextForDimensionType() + " " + type;
                }
            }

            return type.ToString();
        }

        public static void SplitInspectionCharacteristic(ICadProduct product, InspectionPlanningGdtOccurrenceAssociation associatedGdtOccurrence, ProgressTracker progressTracker, ICameraSettings cameraSettings, IInspectionPlanningCmdArgs args, Guid parentId, string inspectionClass, bool isKeyCharacteristic, string requirementText)
        {
            var entities = from gdtAssociation in associatedGdtOccurrence.GdtOccurrence.GetAssociatedEntities()
                select gdtAssociation;
            // Keying a dictionary by face removes duplicate entities before grouping.
            var faces = new Dictionary<ICadFace, ICadFace>();
            foreach (var face in entities.OfType<ICadFace>())
            {
                faces[face] = face;
            }

            var groups = new List<List<ICadFace>>();
            foreach (var faceGroup in faces.Keys)
            {
                // Each face joins the first existing group that holds a face adjacent to it. For
                // faces A, B and C, where C touches A and B but A and B do not touch each other,
                // the order A, B, C gives the groups {A, C} and {B}.
                FindOrAddFaceGroup(faceGroup, groups).Add(faceGroup);
            }

            // With zero or one group, nothing is added and the progress tracker is never
            // initialised.
            if (groups.Count > 1)
            {
                progressTracker.Init(groups.Count);
                foreach (var setToAddTo in groups)
                {
                    // Each group becomes a characteristic with no GD&T and fragment index -1, so
                    // its nominal, limits and units are empty and the camera is the caller's or
                    // the default one.
                    AddInspectionCharacteristic(parentId, null,
                        setToAddTo.Select(f => new InspectionPlanningRecordAssociation(f.Fingerprint, -1)), product,
                        out _, cameraSettings, args, inspectionClass, isKeyCharacteristic, requirementText);
                    progressTracker.FinishedItem();
                }
            }
        }

        /// <summary>
        /// Returns the matching group. When no group has an adjacent face, it appends a new empty
        /// group and returns that one, so the first face searched always starts a group. The caller
        /// adds the face itself.
        /// </summary>
        static List<ICadFace> FindOrAddFaceGroup(ICadFace searchFace, List<List<ICadFace>> faceGroups)
        {
            foreach (var faceGroup in faceGroups)
            {
                foreach (var cadFace in faceGroup)
                {
                    if (cadFace.IsAdjacentTo(searchFace))
                    {
                        return faceGroup;
                    }
                }
            }

            var newList = new List<ICadFace>();
            faceGroups.Add(newList);
            return newList;
        }
    }
}
