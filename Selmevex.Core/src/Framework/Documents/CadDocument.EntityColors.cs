using System.Collections.Generic;
using Selmevex.Core.Framework.Utility.CustomEventArgs;

namespace Selmevex.Core.Framework.Documents
{
    public partial class CadDocument
    {
        /// <summary>
        /// Tells the observers in one notification that the colours of the given entities
        /// changed, after the caller set their override colours.
        /// </summary>
        public void SetColorForMultipleEntities(List<int> entityIds)
        {
            DocModifyNotification(this, new DocUpdateArgs(null, entityIds, DocUpdateType.ColorChanged));
        }
    }
}
