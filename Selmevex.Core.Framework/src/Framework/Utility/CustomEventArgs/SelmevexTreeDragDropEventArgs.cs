namespace Selmevex.Core.Framework.Utility.CustomEventArgs
{
    /// <summary>
    /// A node of the assembly tree dragged over another: the handler says whether it may be
    /// dropped there through AllowDrop.
    /// </summary>
    public class SelmevexTreeDragDropEventArgs : System.EventArgs
    {
        /// <summary>
        /// isDeepCopy is the drag with Alt held, isCopy the drag with Ctrl held; neither is a move.
        /// </summary>
        public SelmevexTreeDragDropEventArgs(int sourceId, int targetId, bool isDeepCopy, bool isCopy)
        {
            SourceId = sourceId;
            TargetId = targetId;
            IsDeepCopy = isDeepCopy;
            IsCopy = isCopy;
            AllowDrop = true;
        }

        public int SourceId { get; private set; }

        /// <summary>
        /// The node under the pointer; -1 when there is none.
        /// </summary>
        public int TargetId { get; private set; }

        public bool IsDeepCopy { get; private set; }

        public bool IsCopy { get; private set; }

        /// <summary>
        /// True until a handler refuses the drop.
        /// </summary>
        public bool AllowDrop { get; set; }
    }
}
