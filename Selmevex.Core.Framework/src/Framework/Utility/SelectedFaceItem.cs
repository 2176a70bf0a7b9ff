
/*
 * Selection entry for a face: the face id becomes the base entity id with type Face, the part
 * occurrence is reported as parent, and HasFaceInfo is true.
 */
namespace Selmevex.Core.Framework.Utility
{
    /// <summary>A selected face of a part occurrence.</summary>
    public class SelectedFaceItem : SelectedItem
    {
        private readonly int partOccurrenceId;

        public SelectedFaceItem(int partOccurrenceId, int facePid)
            : base(EntityType.Face, facePid)
        {
            this.partOccurrenceId = partOccurrenceId;
        }

        /// <summary>
        /// The face id is kept as EntityId.
        /// </summary>
        public int FacePid
        {
            get { return EntityId; }
        }

        public override int ParentOccurrenceId
        {
            get { return partOccurrenceId; }
        }

        public override bool HasFaceInfo
        {
            get { return true; }
        }
    }
}
