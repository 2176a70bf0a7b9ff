using System.Collections.Generic;
using Selmevex.Core.Framework.Documents;

namespace Selmevex.Core.Framework.Utility
{
    /// <summary>
    /// An animation frame resolved against the current product.
    /// </summary>
    public interface IEvaluatedAnimationFrame
    {
        INamedView OriginalView { get; }

        IDictionary<ICadEntity, ICadEntity> HiddenEntities { get; }

        IDictionary<ICadEntity, ICadEntity> EffectiveHiddenEntities { get; }

        IEvaluatedAnimationFrame DeepCopy();
    }
}
