/*
 * Holds a note attached to a CAD model target, identified by an integer Id drawn from a
 * process-wide counter. Each constructor call takes the next Id from the shared counter under a
 * lock. ChangeId assigns an explicit Id and pushes the counter up to it, so later automatic Ids
 * land above it. ResetIdCounter returns the counter to its start. Equality and hashing combine the
 * Id with the note, the target centroid and both fingerprints. DeepCopy clones the note and keeps
 * the other references and the Id.
 */
using System;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Utility;
using Selmevex.Core.Framework.Utility.Math;

namespace Selmevex.Core.Framework.Documents
{
    [Serializable]
    public class CadAnnotation : ICadAnnotation
    {
        /// <summary>
        /// Ids start just above this value: the first annotation built after start-up or a reset
        /// gets 2000000001.
        /// </summary>
        private const int StartingId = 2000000000;

        /// <summary>
        /// Static, so every instance in the process shares it; it holds the last Id handed out or
        /// adopted, and every write to it happens under sync.
        /// </summary>
        private static int highestAllocatedId = StartingId;
        private static readonly object sync = new object();
        private ITextNote textNote;
        private Vector3d targetOccurrenceCentroid = new Vector3d();
        private ICoreFingerprint targetOccurrenceFingerprint;
        private ICoreFingerprint targetFaceFingerprint;

        public CadAnnotation(ITextNote textObject)
        {
            // The Id is fixed here from the shared counter; only ChangeId replaces it later.
            Id = Increment();
            textNote = textObject;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as CadAnnotation);
        }

        public bool Equals(CadAnnotation other)
        {
            if (other == null)
            {
                return false;
            }

            if (ReferenceEquals(this, other))
            {
                return true;
            }

            // Fingerprints are compared with static object.Equals, which treats two null
            // references as equal.
            return Id == other.Id &&
                   textNote.Equals(other.textNote) &&
                   targetOccurrenceCentroid.Equals(other.targetOccurrenceCentroid) &&
                   Equals(targetOccurrenceFingerprint, other.targetOccurrenceFingerprint) &&
                   Equals(targetFaceFingerprint, other.targetFaceFingerprint);
        }

        public override int GetHashCode()
        {
            // Unchecked lets the multiply-and-xor steps wrap on overflow instead of throwing in a
            // checked build; null fields contribute 0.
            unchecked
            {
                var hashCode = textNote != null ? textNote.GetHashCode() : 0;
                hashCode = (hashCode * 397) ^ (targetOccurrenceCentroid != null ? targetOccurrenceCentroid.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (targetOccurrenceFingerprint != null ? targetOccurrenceFingerprint.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (targetFaceFingerprint != null ? targetFaceFingerprint.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ Id;
                return hashCode;
            }
        }

        /// <summary>
        /// The increment and the read happen inside one lock, so two threads creating annotations
        /// at once get different Ids, e.g. 2000000001 and 2000000002.
        /// </summary>
        static int Increment()
        {
            int autoid;
            lock (sync)
            {
                highestAllocatedId += 1;
                autoid = highestAllocatedId;
            }
            return autoid;
        }

        public int Id { get; private set; }

        /// <summary>
        /// Example: with the counter at 2000000010, ChangeId(2000000050) raises it to 2000000050,
        /// so the next new annotation gets 2000000051; ChangeId(7) leaves the counter alone, and
        /// the old Id is not released.
        /// </summary>
        public void ChangeId(int newId)
        {
            Id = newId;
            IncreaseHighestAllocatedIdIfNeeded(newId);
        }

        static void IncreaseHighestAllocatedIdIfNeeded(int id)
        {
            // Returns without taking the lock when no raise is needed; the test is repeated under
            // the lock because another thread may have raised the counter in between.
            if (id <= highestAllocatedId)
            {
                return;
            }
            lock (sync)
            {
                if (id > highestAllocatedId)
                {
                    highestAllocatedId = id;
                }
            }
        }

        /// <summary>
        /// Natural language version of the note
        /// </summary>
        public ITextNote TextNote
        {
            get { return textNote; }
            set { textNote = value; }
        }

        public Vector3d TargetOccurrenceCentroid
        {
            get { return targetOccurrenceCentroid; }
            set { targetOccurrenceCentroid = value; }
        }

        /// <summary>
        /// Fingerprint used to associated the annotation with a targeted item on the CAD model (like geometry or occurrence).
        /// </summary>
        public ICoreFingerprint TargetOccurrenceFingerprint
        {
            get { return targetOccurrenceFingerprint; }
            set { targetOccurrenceFingerprint = value; }
        }

        /// <summary>
        /// Fingerprint used to associated the annotation with the targeted item on the CAD model.
        /// </summary>
        public ICoreFingerprint TargetFaceFingerprint
        {
            get { return targetFaceFingerprint; }
            set { targetFaceFingerprint = value; }
        }

        public ICadAnnotation DeepCopy()
        {
            // MemberwiseClone copies every field, including Id and targetFaceFingerprint, so the
            // copy shares the Id and the fingerprint objects; only the note is replaced by its own
            // deep copy.
            var result = (CadAnnotation)MemberwiseClone();
            result.textNote = textNote.DeepCopy();
            result.targetOccurrenceCentroid = targetOccurrenceCentroid;
            result.targetOccurrenceFingerprint = targetOccurrenceFingerprint;
            return result;
        }

        /// <summary>
        /// Later annotations restart at 2000000001 while existing ones keep their Ids, so Ids can
        /// repeat after a reset.
        /// </summary>
        public static void ResetIdCounter()
        {
            lock (sync)
            {
                highestAllocatedId = StartingId;
            }
        }
    }
}
