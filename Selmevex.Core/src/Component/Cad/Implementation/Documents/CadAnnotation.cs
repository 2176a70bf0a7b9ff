/*
 * Represents a text note attached to a CAD occurrence, with a numeric id drawn from a counter
 * shared by all instances. The constructor takes the next id under a lock. ChangeId sets an id
 * explicitly and pushes the counter up, so annotations built later get higher ids. ResetIdCounter
 * returns the counter to its start. Equality and hashing combine the id, the note, the centroid
 * and both fingerprints.
 */
using System;
using Selmevex.Core.Component.Cad.Interfaces.Documents;
using Selmevex.Core.Framework.Interfaces.Utility;
using Selmevex.Core.Framework.Interfaces.Utility.Math;
using JetBrains.Annotations;

namespace Selmevex.Core.Component.Cad.Implementation.Documents
{
    [Serializable]
    public class CadAnnotation : ICadAnnotation
    {
        private ITextNote textNote;
        /// <summary>
        /// Highest id handed out so far, shared by every instance; it starts at StartingId, so the
        /// first constructed annotation gets 2000000001.
        /// </summary>
        private static int highestAllocatedId = StartingId;
        private const int StartingId = 2000000000;
        private Point3d targetOccurrenceCentroid = new Point3d();
        private ICoreFingerprint targetOccurrenceFingerprint;
        private ICoreFingerprint targetFaceFingerprint;
        private int id;
        /// <summary>
        /// Lock object guarding highestAllocatedId in Increment, in the slow path of
        /// IncreaseHighestAllocatedIdIfNeeded and in ResetIdCounter.
        /// </summary>
        private static readonly object sync = new object();

        public CadAnnotation(ITextNote textObject)
        {
            // Each new instance takes a fresh id, so two separately constructed annotations with
            // identical content are not equal.
            id = Increment();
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

            // Two distinct instances are equal only when id, note, centroid and both fingerprints
            // all match; the static Equals accepts a null fingerprint on either side.
            return id == other.id && textNote.Equals(other.textNote)
                   && targetOccurrenceCentroid.Equals(other.targetOccurrenceCentroid)
                   && Equals(targetOccurrenceFingerprint, other.targetOccurrenceFingerprint)
                   && Equals(targetFaceFingerprint, other.targetFaceFingerprint);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                var hashCode = (textNote != null ? textNote.GetHashCode() : 0);
                hashCode = (hashCode*397) ^ (targetOccurrenceCentroid != null ? targetOccurrenceCentroid.GetHashCode() : 0);
                hashCode = (hashCode*397) ^ (targetOccurrenceFingerprint != null ? targetOccurrenceFingerprint.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (targetFaceFingerprint != null ? targetFaceFingerprint.GetHashCode() : 0);
                // The id is mixed in last, alongside the same fields Equals compares, so equal
                // annotations hash alike.
                hashCode = (hashCode * 397) ^ id;
                return hashCode;
            }
        }

        private static int Increment()
        {
            lock (sync)
            {
                // The increment and the read happen inside the same lock, so two threads never
                // receive the same id.
                highestAllocatedId++;
                return highestAllocatedId;
            }
        }

        public int Id
        {
            get { return id; }
        }

        public void ChangeId(int newId)
        {
            id = newId;
            // Raising the counter keeps later constructor-assigned ids above any id set here; for
            // example, ChangeId(2000000050) makes the next new annotation get 2000000051. Setting
            // a lower id leaves the counter unchanged.
            IncreaseHighestAllocatedIdIfNeeded(newId);
        }

        private static void IncreaseHighestAllocatedIdIfNeeded(int id)
        {
            // The unlocked check skips the lock in the common case; the value is tested again
            // inside the lock because another thread may have raised it in between.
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

        [NotNull]
        public ITextNote TextNote
        {
            get { return textNote; }
            set { textNote = value; }
        }

        public Point3d TargetOccurrenceCentroid
        {
            get
            {
                return targetOccurrenceCentroid;
            }
            set
            {
                targetOccurrenceCentroid = value;
            }
        }

        [NotNull]
        public ICoreFingerprint TargetOccurrenceFingerprint
        {
            get
            {
                return targetOccurrenceFingerprint;
            }
            set
            {
                targetOccurrenceFingerprint = value;
            }
        }

        [CanBeNull]
        public ICoreFingerprint TargetFaceFingerprint
        {
            get
            {
                return targetFaceFingerprint;
            }
            set
            {
                targetFaceFingerprint = value;
            }
        }

        public ICadAnnotation DeepCopy()
        {
            // MemberwiseClone carries over the id, so the copy keeps the source's id while its
            // note comes from textNote.DeepCopy.
            var shallow = (CadAnnotation)MemberwiseClone();
            shallow.textNote = textNote.DeepCopy();
            shallow.targetOccurrenceCentroid = targetOccurrenceCentroid;
            shallow.targetOccurrenceFingerprint = targetOccurrenceFingerprint;
            return shallow;
        }

        /// <summary>
        /// Resets the id counter. This cannot be an instance method because it's static state.
        /// Thus it's callable against the class.
        /// </summary>
        public static void ResetIdCounter()
        {
            lock (sync)
            {
                // After a reset, new annotations are numbered again from 2000000001 onward,
                // whatever ids existing annotations already hold.
                highestAllocatedId = StartingId;
            }
        }
    }
}
