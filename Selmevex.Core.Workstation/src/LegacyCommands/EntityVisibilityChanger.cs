/*
 * Base for commands that show or hide the selected entities in the render view; the constructor's
 * EHideShowMode fixes the direction. CanExecute is recomputed on every selection change and on
 * every visibility change the renderer raises. The RenderControl setter moves that subscription to
 * the new renderer. The command is enabled when a selected component occurrence (or any nested
 * occurrence), GDT, supplemental geometry or overlay text box is not yet in the target state, or
 * when any dimension is selected. OnExecute gathers the affected ids and hands them to the
 * renderer in one ShowOrHideObjects call.
 */
using System.Collections.Generic;
using System.Linq;
using Selmevex.Core.Component.UI.Interfaces.DataObjects;
using Selmevex.Core.Framework.CommandSets;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Utility;

namespace Selmevex.Core.Workstation.LegacyCommands
{
    public abstract class EntityVisibilityChanger : SelectedEntityWatcher
    {
        private ICoreRenderer coreRenderer;
        private readonly EHideShowMode hideShowMode;

        protected EntityVisibilityChanger(EHideShowMode doMode, string displayText, string detailedDisplayText)
            : base(displayText, detailedDisplayText)
        {
            hideShowMode = doMode;
        }

        #region Command Parameters

        [CoreCommandParameter("RenderView", "RenderView")]
        public ICoreRenderer RenderControl
        {
            set
            {
                // Detaches from the old renderer first so its events no longer re-evaluate this
                // command.
                if (coreRenderer != null)
                {
                    coreRenderer.EntityVisibilityChanged -= coreControl_EntityVisibilityChanged;
                }
                coreRenderer = value;
                if (coreRenderer != null)
                {
                    coreRenderer.EntityVisibilityChanged += coreControl_EntityVisibilityChanged;
                }
            }
        }

        #endregion Command Parameters

        private void EvaluateMenuEnabled()
        {
            // Show maps to Visible, and any other mode maps to Hidden.
            var stateDesired = hideShowMode == EHideShowMode.Show ? EHideFlag.Visible : EHideFlag.Hidden;

            Framework.Documents.Script.IRichSelection rs = CurrentSelection;

            // Dimension and auxiliary section dimension selections enable the command without any
            // visibility check. Evaluation short-circuits, so the recursive component check runs
            // first.
            CanExecute = rs.GetComponentOccurrences().Any(c => IsCurrentStateReversedRecursive(c, stateDesired))
                || IsCurrentStateReversed(rs.GetGdtOccurrences().Select(gdt => gdt.Id), stateDesired)
                || IsCurrentStateReversed(rs.GetSupplementalGeometryOccurrences().Select(supplementalGeometry => supplementalGeometry.Id), stateDesired)
                || IsCurrentStateReversed(rs.GetOverlayTextBoxOccurrences().Select(overlayTextBox => overlayTextBox.Id), stateDesired)
                || rs.GetEntityIds(EntityType.DimensionOccurrence).Any()
                || rs.GetEntityIds(EntityType.AuxiliarySectionDimensionOccurrence).Any();
        }

        private bool IsCurrentStateReversed(IEnumerable<int> entitiesId, EHideFlag stateDesired)
        {
            List<int> selectedEntitiesId = entitiesId.ToList();
            // An empty category returns false, so it never enables the command by itself.
            if (selectedEntitiesId.Count == 0)
            {
                return false;
            }

            // The renderer is asked whether all ids are already visible (Show) or hidden (Hide);
            // the command is enabled if not.
            return !coreRenderer.AllObjectsHaveVisibilityState(selectedEntitiesId, stateDesired == EHideFlag.Visible);
        }

        protected override void OnExecute(ProgressTracker progressTracker, object commandParameter)
        {
            Framework.Documents.Script.IRichSelection rs = CurrentSelection;
            // Only the selected component ids themselves are listed here, with no descent into
            // nested occurrences as in the enablement check.
            List<int> entitiesToChange = new List<int>(rs.GetComponentOccurrences().Select(c => c.Id));
            entitiesToChange.AddRange(rs.GetGdtOccurrences().Select(iCadGdtOccurrence => iCadGdtOccurrence.Id));
            entitiesToChange.AddRange(rs.GetSupplementalGeometryOccurrences().Select(iCadSupplementalGeometryOccurrence => iCadSupplementalGeometryOccurrence.Id));
            entitiesToChange.AddRange(rs.GetOverlayTextBoxOccurrences().Select(iCadOverlayTextBoxOccurrence => iCadOverlayTextBoxOccurrence.Id));
            // Dimension selections contribute the entity ids of their child tree objects, not
            // their own ids.
            entitiesToChange.AddRange(treeObjectProvider.GetChildTreeObjectEntityIds(rs.GetEntityIds(EntityType.AuxiliarySectionDimensionOccurrence)));
            entitiesToChange.AddRange(treeObjectProvider.GetChildTreeObjectEntityIds(rs.GetEntityIds(EntityType.DimensionOccurrence)));

            coreRenderer.ShowOrHideObjects(entitiesToChange, hideShowMode, false);
        }

        /// <summary>
        /// Stops at the first occurrence whose tree visibility differs from the target and returns
        /// true. Assemblies are followed through their referenced assembly's instances and those
        /// entities' occurrences. An occurrence with no tree object counts as not reversed, and its
        /// children are skipped. For example, a visible assembly holding one hidden part, with
        /// target Visible, returns true at the part.
        /// </summary>
        private bool IsCurrentStateReversedRecursive(Framework.Documents.ICadComponentOccurrence iCadComponentOccurrence, EHideFlag targetState)
        {
            ITreeObject occTreeObject =
                treeObjectProvider.GetTreeObject(iCadComponentOccurrence.Id);

            if (occTreeObject != null)
            {
                if (occTreeObject.Visibility != targetState)
                {
                    return true;
                }

                if (iCadComponentOccurrence is ICadAssemblyOccurrence asmOccurrence)
                {
                    foreach (ICadInstance asmInstance in asmOccurrence.ReferencedAssembly.Instances)
                    {
                        foreach (ICadComponentOccurrence subOccurrence in asmInstance.ReferencedEntity.Occurrences)
                        {
                            if (IsCurrentStateReversedRecursive(subOccurrence, targetState))
                            {
                                return true;
                            }
                        }
                    }
                }
            }

            return false;
        }

        private void coreControl_EntityVisibilityChanged(object sender, EntityVisibilityChangedEventArgs e)
        {
            // A visibility change can flip enablement without any selection change, so it
            // re-checks here.
            EvaluateMenuEnabled();
        }

        protected override void OnSelectionChanged()
        {
            // Called by the base watcher when the selection changes.
            EvaluateMenuEnabled();
        }
    }
}
