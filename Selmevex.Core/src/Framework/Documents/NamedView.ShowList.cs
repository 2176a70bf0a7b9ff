using System.Collections.Generic;
using Selmevex.Core.Framework.Utility;

namespace Selmevex.Core.Framework.Documents
{
    public partial class NamedView
    {
        /// <summary>
        /// Adds every fingerprint of the view's show list to the given set; entries already in the
        /// set are kept.
        /// </summary>
        public void CollectAllShowEntities(Dictionary<ICoreFingerprint, bool> showEntities)
        {
            foreach (var fp in entitiesToShow.Keys)
            {
                showEntities[fp] = true;
            }
        }
    }
}
