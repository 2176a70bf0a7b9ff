/*
 * Holds the frames produced by evaluating an animation sequence, in the order they were added. It
 * also keeps the sequence's Id and name, and the work instruction row and binding the sequence was
 * evaluated against. Frames can be read by index, enumerated, or found by the view they came from.
 * Both view-based lookups skip frames whose original view is null.
 */
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Selmevex.Core.Framework.DynamicObjectModel;
using Selmevex.Core.Framework.Utility;

namespace Selmevex.Core.Framework.Documents
{
    public class EvaluatedAnimationSequence : IEvaluatedAnimationSequence
    {
        List<IEvaluatedAnimationFrame> steps = new List<IEvaluatedAnimationFrame>();

        public EvaluatedAnimationSequence(AnimationSequenceId id, string name, DataRow workInstructionRow, KeyCellBinding workInstructionBinding)
        {
            Id = id;
            Name = name;
            WorkInstructionRow = workInstructionRow;
            WorkInstructionBinding = workInstructionBinding;
        }

        public AnimationSequenceId Id { get; }

        public string Name { get; }

        public DataRow WorkInstructionRow { get; }
        
        public KeyCellBinding WorkInstructionBinding { get; }
        
        public IEvaluatedAnimationFrame FirstValidFrame
        {
            get
            {
                // Null when the sequence is empty or no frame has an original view.
                IEvaluatedAnimationFrame result = steps.Where(step => step.OriginalView != null).FirstOrDefault();
                return result;
            }
        }

        public int FrameCount => steps.Count;

        public void AddFrame(IEvaluatedAnimationFrame frame)
        {
            steps.Add(frame);
        }

        /// <summary>
        /// Out-of-range indexes throw from List&lt;T&gt;.
        /// </summary>
        public IEvaluatedAnimationFrame this[int frameIndex] => steps[frameIndex];

        public IEvaluatedAnimationSequence DeepCopy()
        {
            // The clone shares Id, Name, the DataRow and the binding with the source; only the
            // frame list is new, filled with deep copies of each frame in the same order.
            var result = (EvaluatedAnimationSequence)MemberwiseClone();
            result.steps = new List<IEvaluatedAnimationFrame>();
            foreach (var step in steps)
            {
                result.steps.Add(step.DeepCopy());
            }
            return result;
        }

        public IEvaluatedAnimationFrame GetFrame(ViewId containedViewId)
        {
            // The first match wins if several frames share the view; null when none matches.
            IEvaluatedAnimationFrame result = steps.
                FirstOrDefault(step => step.OriginalView != null && step.OriginalView.ViewId == containedViewId);
            return result;
        }

        public IEnumerator<IEvaluatedAnimationFrame> GetEnumerator()
        {
            return steps.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
