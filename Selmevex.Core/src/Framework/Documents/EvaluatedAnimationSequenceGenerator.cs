using System;
using System.Data;
using System.Diagnostics.CodeAnalysis;
using Selmevex.Core.Framework.DynamicObjectModel;
using Selmevex.Core.Framework.Utility;

namespace Selmevex.Core.Framework.Documents
{
    public class EvaluatedAnimationSequenceGenerator
    {
        readonly EvaluatedAnimationFrameGenerator frameGenerator;

        public EvaluatedAnimationSequenceGenerator(IHideableEntityProvider hideableEntityProvider)
        {
            frameGenerator = new EvaluatedAnimationFrameGenerator(hideableEntityProvider);
        }

        /// <summary>
        /// Evaluate an animation sequence up to the given step and return an evaluated animation sequence.
        /// </summary>
        /// <param name="processPlanning">The process planning information associated with a part.</param>
        /// <param name="lastStepToEvaluate">The last step to evaluate in the animation sequence.</param>
        /// <param name="animationSequence">An animation sequence.</param>
        /// <param name="workspace">A workspace containing step hidden and shown overrides.</param>
        /// <param name="allOccurrences">An array of all the occurrences that will be considered in step generation.</param>
        /// <returns>An evaluated animation sequence. Evaluated with hidden and shown parameters.</returns>
        public IEvaluatedAnimationSequence EvaluateToStep(
            ProcessPlanningInfo processPlanning, 
            ViewId lastStepToEvaluate,
            IAnimationSequence animationSequence, 
            IDynamicObject workspace,
            ICadOccurrence[] allOccurrences)
        {
            // A null sequence gives null instead of an empty evaluated sequence.
            if (animationSequence == null)
            {
                return null;
            }
            DataRow workInstruction = null;
            DataTable processingPlanningTable = null;
            KeyCellBinding workInstructionBinding = animationSequence.WorkInstructionBinding;
            // The work-instruction row is looked up only with a workspace, a non-empty binding and
            // a valid plan attribute; otherwise it stays null.
            if (workspace != null && !workInstructionBinding.IsEmpty && processPlanning.ProcessPlanAttributeId != DynamicAttributeId.InvalidId)
            {
                // The user-defined plan comes from the planning info itself, not from a workspace
                // attribute.
                if (processPlanning.ProcessPlanAttributeId == ProcessPlanningInfo.UserDefinedProcessPlanId)
                {
                    processingPlanningTable = processPlanning.UserDefinedTable;
                }
                else if (workspace.HasAttribute(processPlanning.ProcessPlanAttributeId))
                {
                    processingPlanningTable = workspace.GetAttributeValue(processPlanning.ProcessPlanAttributeId) as DataTable;
                }
                if (processingPlanningTable != null && processingPlanningTable.Columns.Contains(workInstructionBinding.ColumnName))
                {
                    foreach (DataRow row in processingPlanningTable.Rows)
                    {
                        // The first row whose binding column matches the key is used; later
                        // matches are ignored.
                        if (Equals(LinkingText.From(row[workInstructionBinding.ColumnName]), workInstructionBinding.KeyValue))
                        {
                            workInstruction = row;
                            break;
                        }
                    }
                }
            }
            IEvaluatedAnimationSequence eas = new EvaluatedAnimationSequence(animationSequence.Id, animationSequence.Name, workInstruction, workInstructionBinding);
            // Configure the "previous camera" so we can reference it for steps that do not specify a camera angle.
            ICameraSettings previousCamera = null;
            for (int frameIndex = 0; frameIndex < animationSequence.Frames.Count; ++frameIndex)
            {
                IAnimationFrame currentAnimationFrame = animationSequence.Frames[frameIndex];
                // A null last frame is skipped; a null frame elsewhere would throw when its view
                // is read.
                if (frameIndex == animationSequence.Frames.Count - 1 && currentAnimationFrame == null)
                {
                    continue;
                }
                // Try to get the next animation frame.
                IAnimationFrame nextAnimationFrame = frameIndex + 1 < animationSequence.Frames.Count 
                    ? animationSequence.Frames[frameIndex + 1]
                    : null;
                // Get the current named view.
                INamedView currentView = currentAnimationFrame.ContainedView;
                // Get the camera.
                ICameraSettings currentCamera = null;
                // The first frame always sets the camera so later frames have one to inherit; a
                // frame without a view sets it to null.
                if (currentAnimationFrame.UseThisCamera || frameIndex == 0)
                {
                    if (currentView != null)
                    {
                        currentCamera = new CameraSettings();
                        currentCamera.CopySettingsFrom(currentView);
                    }
                    // Override the previous setting.
                    previousCamera = currentCamera;
                }
                else // Use the existing previous setting.
                {
                    currentCamera = previousCamera;
                }
                // Evaluate the animation frame.
                IEvaluatedAnimationFrame evaluatedAnimationFrame = frameGenerator.Evaluate(
                    currentAnimationFrame, 
                    eas,
                    nextAnimationFrame, 
                    currentView, 
                    currentCamera, 
                    allOccurrences);
                // Add evaluated animation frame.
                eas.AddFrame(evaluatedAnimationFrame);
                // If we've reached the last animation frame, stop.
                if (evaluatedAnimationFrame.OriginalView != null && evaluatedAnimationFrame.OriginalView.ViewId == lastStepToEvaluate)
                {
                    break;
                }
            }
            return eas;
        }

        /// <summary>
        /// Evaluate an animation sequence and returns evaluated animation sequence.
        /// </summary>
        /// <param name="processPlanning">The process planning information associated with a part.</param>
        /// <param name="animationSequence">An animation sequence.</param>
        /// <param name="workspace">A workspace containing step hidden and shown overrides.</param>
        /// <param name="allOccurrences">An array of all the occurrences that will be considered in step generation.</param>
        /// <returns>An evaluated animation sequence. Evaluated with hidden and shown parameters.</returns>
        public IEvaluatedAnimationSequence Evaluate(ProcessPlanningInfo processPlanning, IAnimationSequence animationSequence, IDynamicObject workspace, ICadOccurrence[] allOccurrences)
        {
            if (animationSequence == null)
            {
                return null;
            }
            // The invalid id never matches a frame view, so every frame is evaluated.
            return EvaluateToStep(processPlanning, ViewId.InvalidId, animationSequence, workspace, allOccurrences);
        }
    }
}
