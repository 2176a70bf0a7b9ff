using System.Collections.Generic;

namespace Selmevex.Core.Framework.DynamicObjectModel
{
    /// <summary>The object types a panel offers (all of them, or a filtered set).</summary>
    public interface IDynamicObjectTypeProvider
    {
        IEnumerable<IDynamicObjectType> AllTypes { get; }
    }
}
