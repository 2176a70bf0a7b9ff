using System;

namespace Selmevex.Core.Framework.Utility
{
    /// <summary>
    /// A query attached to a view: the entities it finds are shown with the given opacity.
    /// </summary>
    [Serializable]
    public class ViewQueryInfo
    {
        public ViewQueryInfo(int queryActionId, int opacityPercent)
        {
            QueryActionId = queryActionId;
            OpacityPercent = opacityPercent;
        }

        /// <summary>
        /// The action id of the query, or -1 once the query was deleted.
        /// </summary>
        public int QueryActionId { get; set; }

        public int OpacityPercent { get; }
    }
}
