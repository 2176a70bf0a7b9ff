/*
 * Hands back the shared StandardDynamicObjectTypes.AllTypes list on each read, so every standard
 * type appears, in its fixed order.
 */
using System.Collections.Generic;

namespace Selmevex.Core.Framework.DynamicObjectModel
{
    /// <summary>Offers every standard object type.</summary>
    public class UnfilteredObjectTypeProvider : IDynamicObjectTypeProvider
    {
        public IEnumerable<IDynamicObjectType> AllTypes
        {
            get { return StandardDynamicObjectTypes.AllTypes; }
        }
    }
}
