
/*
 * Decides whether the currently selected inspection characteristic can be re-associated with the
 * current selection, and performs that re-association. Selection, characteristic and
 * render-property changes all re-run the same enablement check. The check compares the
 * characteristic's stored associations against the selected faces and non-balloon GDT occurrences,
 * and falls back to comparing camera settings when they match. Executing builds association
 * fingerprints from the selection and hands them to the recipe with camera settings chosen by
 * GetCameraSettings, then marks the project unsaved and re-runs the check.
 */
namespace Selmevex.Core.Workstation.LegacyCommands
{
    using System;
    using System.Linq;
    using System.Collections.Generic;
    using System.ComponentModel;

    using Selmevex.Core.Framework.CommandSets;
    using Selmevex.Core.Framework.Documents;
    using Selmevex.Core.Framework.Documents.Script.CommandArgs;
    using Selmevex.Core.Framework.Documents.Script.Commands;
    using Selmevex.Core.Framework.Logging.Documents;
    using Selmevex.Core.Framework.Toolkits;
    using Selmevex.Core.Framework.Utility;
    using Selmevex.Core.Component.Caching.Implementation.Documents;
    using Selmevex.Core.Component.Caching.Implementation.Manager;

    /// <summary>
    /// Command used to assign a face or tolerance dataset to an inspection characteristic.  
    /// </summary>
    public class AssignToInspectionCharacteristicCommand : InspectionCharacteristicCommand
    {
        public override string CommandName
        {
            get { return "AssignToInspectionCharacteristic"; }
        }

        #region Constructors

        public AssignToInspectionCharacteristicCommand()
            : base("Assign To Inspection Characteristic", "Assign To Inspection Characteristic")
        {
        }

        #endregion

        protected override void SelectionChangedHandler(object sender, SelectionChangedEventArgs<ISelectedItem> e)
        {
            UpdateCanExecute();
        }

        protected override void SelectedCharacteristicChanged()
        {
            UpdateCanExecute();
        }

        protected override void RenderPropertyChangedHandler(object sender, PropertyChangedEventArgs e)
        {
            UpdateCanExecute();
        }

        /// <summary>
        /// Each early exit disables the command when a prerequisite is absent: no recipe, no
        /// inspection planning arguments, no planning data on the product, or no characteristic for
        /// the selected id. Otherwise the command is enabled only if assigning would change
        /// something, either the associated entities or the camera settings.
        /// </summary>
        private void UpdateCanExecute()
        {
            if (recipe == null)
            {
                CanExecute = false;
                return;
            }

            IInspectionPlanningCmdArgs inspectionPlanningCmdArgs = recipe.GetInspectionPlanningCmdArgs(false);
            if (inspectionPlanningCmdArgs == null)
            {
                CanExecute = false;
                return;
            }

            if (Product.InspectionPlanning == null)
            {
                CanExecute = false;
                return;
            }

            EvaluatedInspectionPlanningRecord characteristic = Product.InspectionPlanning.GetCharacteristicById(selectedInspectionCharacteristicIdParameter);
            if (characteristic == null)
            {
                CanExecute = false;
                return;
            }
            var currentSelection = CurrentSelection;
            int selectionFingerprintsCount = 0;
            bool found = false;
            // The dictionary is used as a set keyed by the fingerprintable object itself, so an
            // entity selected twice counts once.
            Dictionary<IFingerprintable, IFingerprintable> _currentSelFingerprintables =
                new Dictionary<IFingerprintable, IFingerprintable>();

            var selFaces = currentSelection.GetFaces();
            foreach (var face in selFaces)
            {
                _currentSelFingerprintables[face] = face;
            }

            var gdtOccurrencesCur = currentSelection.GetGdtOccurrences();
            var allGdtsCur = gdtOccurrencesCur.Where(o => !o.Gdt.IsBalloon);
            foreach (var gdtOccurrence in allGdtsCur)
            {
                _currentSelFingerprintables[gdtOccurrence] = gdtOccurrence;
            }

            // A count mismatch alone proves the association set would change. For example, a
            // characteristic with 3 associations and a selection of one face plus one GDT gives 3
            // != 2, so the command is enabled.
            selectionFingerprintsCount = _currentSelFingerprintables.Count;
            if (characteristic.AssociationsCount != selectionFingerprintsCount)
            {
                CanExecute = true;
                return;
            }

            // The counts are equal here, so one stored association missing from the selection
            // means the sets differ. For example, stored {F1, G2} against selected {F1, G1} finds
            // G2 missing.
            found = characteristic.Associations.Any((a) =>
            {
                return !_currentSelFingerprintables.ContainsKey(a);
            });

            if (found)
            {
                CanExecute = true;
                return;
            }

            // looks like the associations are exactly the same as the selection
            // now check if the camera settings are different.
            var newSettings = GetCameraSettings(characteristic, currentSelection.GetSelectedNonBalloonGdtOccurrences()
                .FirstOrDefault());
            // object.Equals returns true when both sides are null and otherwise defers to the
            // settings type's Equals, so the command stays disabled only when the settings
            // recomputed for the selection equal those already stored.
            var oldSettings = characteristic.CameraSettings;
            if (!object.Equals(oldSettings, newSettings))
            {
                CanExecute = true;
            }
            else
            {

                CanExecute = false;
            }
        }

        /// <summary>
        /// Picks the view in priority order: the parent characteristic's associated view when a
        /// parent id is set, then a product view for the given GDT occurrence, which may be null
        /// when nothing is selected. The result is copied into a new CameraSettings object. If
        /// neither view exists, the live render view's camera settings are returned instead.
        /// </summary>
        private Framework.Utility.ICameraSettings GetCameraSettings(EvaluatedInspectionPlanningRecord characteristic,
            ICadGdtOccurrence selectedOcc)
        {
            INamedView view = null;
            if (characteristic.ParentId != Guid.Empty)
            {
                // get the camera settings of the parent
                var parentCharacteristic = Product.InspectionPlanning.GetCharacteristicById(characteristic.ParentId);
                view = parentCharacteristic.AssociatedView;
            }

            if (view == null)
            {
                view = Product.GetAViewForGdtOccurrence(selectedOcc);
            }

            if (view != null)
            {
                var settings = new Framework.Utility.CameraSettings();
                settings.CopySettingsFrom(view);
                return settings;
            }

            return renderView.CameraSettings;
        }

        protected override void OnExecute(ProgressTracker progressTracker, object commandParameter)
        {
            // Fingerprints come from the selected non-balloon GDT occurrences plus any extra
            // non-GDT selections such as hole centers and cones. The first GDT occurrence also
            // drives the camera choice, the same way the enablement check computes it.
            ICadGdtOccurrence[] gdtOccurrences = CurrentSelection.GetSelectedNonBalloonGdtOccurrences().ToArray();

            // look for non-gdt selections (i.e. hole centers and hole cones)
            IEnumerable<InspectionPlanningRecordAssociation> fingerprints = gdtOccurrences.Select(g => g.Fingerprint).Concat(
                InspectionPlanningHelpers.GetAdditionalNonGdtSelectedAssociationFingerprints(
                    CurrentSelection)).Select(f => new InspectionPlanningRecordAssociation(f, -1));

            EvaluatedInspectionPlanningRecord characteristic = Product.InspectionPlanning.GetCharacteristicById(selectedInspectionCharacteristicIdParameter);
            // legacy assocaition assignment
            Framework.Utility.ICameraSettings settingsToUse = GetCameraSettings(characteristic,
                gdtOccurrences.FirstOrDefault());

            recipe.UpdateCharacteristicAssociations(selectedInspectionCharacteristicIdParameter, fingerprints, progressTracker, settingsToUse);

            IsProjectSaved = false;
        }

        protected override void OnPostExecute(IUserInputService userInputService)
        {
            // Re-running the check after execution lets the enabled state reflect the
            // characteristic's updated associations and camera settings.
            UpdateCanExecute();
        }
    }
}
