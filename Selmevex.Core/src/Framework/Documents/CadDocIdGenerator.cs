using System;
using System.Globalization;

namespace Selmevex.Core.Framework.Documents
{

    #region CadIdGenerator

    /// <summary>
    /// Generates new unique Cad document IDs.
    /// </summary>
    [Serializable()]
    public class CadDocIdGenerator
    {
        /// <summary>
        /// Gets the highest Id number of all the existing instance's Ids, 
        /// or 99 if there are no instances.
        /// </summary>
        public int HighestKnownIdSnapshot { get; private set; } = StartingId;

        /// <summary>
        /// Sets the highest allocated Id value.
        /// This method is used to initialize the highest possible allocated Id value
        /// when we read in a CadMat from a file.
        /// </summary>
        /// <param name="id">The value to set as the highest allocated Id.</param>
        public void SetHighestAllocatedId(int id)
        {
            // Unlocked pre-check so a value that is already too low fails fast without taking the
            // lock; the locked check below is the one that decides.
            if (id < HighestKnownIdSnapshot)
            {
                throw new Core.Framework.Utility.CoreException(string.Format(
                    CultureInfo.CurrentCulture,
                    "ID is less than than the highest allocated ID value! ID = {0}, Highest allocated ID = {1}",
                    id, HighestKnownIdSnapshot));
            }

            // Equal values are accepted, so loading the same highest ID twice is harmless; the
            // snapshot only ever moves up.
            lock (sync)
            {
                if (id < HighestKnownIdSnapshot) // Highest may have gone up since we locked.
                {
                    throw new Core.Framework.Utility.CoreException(string.Format(
                        CultureInfo.CurrentCulture,
                        "ID is less than than the highest allocated ID value! ID = {0}, Highest allocated ID = {1}",
                        id, HighestKnownIdSnapshot));
                }

                HighestKnownIdSnapshot = id;
            }
        }

        /// <summary>
        /// Makes sure that the given Id is in the valid range according to the highest allocated Id.
        /// </summary>
        /// <param name="id">The value the check against the highest possible allocated Id.</param>
        public void VerifyIdIsInValidRange(int id)
        {
            // Read under the lock so the comparison sees the value last written by
            // SetHighestAllocatedId or Increment on another thread.
            lock (sync)
            {
                if (id > HighestKnownIdSnapshot)
                {
                    throw new Core.Framework.Utility.CoreException(string.Format(
                        CultureInfo.CurrentCulture,
                        "ID is greater than the highest allocated ID value! ID = {0}, Highest allocated ID = {1}",
                        id, HighestKnownIdSnapshot));
                }
            }
        }

        /// <summary>
        /// Fresh generators start here, so the first MakeNewId returns 100.
        /// </summary>
        private const int StartingId = 99;

        private readonly object sync = new object();

        private int Increment()
        {
            int newId;
            // Increment and read happen in one lock so two callers never receive the same ID; past
            // int.MaxValue the value wraps to negative, since the code is not checked.
            lock (sync)
            {
                ++HighestKnownIdSnapshot;
                newId = HighestKnownIdSnapshot;
            }
            return newId;
        }

        /// <summary>
        /// Causes a new Id to be generated, that is one higher than any previously
        /// generated, and returns it.
        /// </summary>
        /// <returns>The newly-generated Id, one higher than any previously returned.</returns>
        public int MakeNewId()
        {
            return Increment();
        }
    }
    #endregion
}
