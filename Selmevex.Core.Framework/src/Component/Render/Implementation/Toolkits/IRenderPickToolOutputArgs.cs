using Selmevex.Core.Framework;

namespace Selmevex.Core.Component.Render.Implementation.Toolkits
{
    /// <summary>One object hit by a pick: the object and the occurrence that owns it.</summary>
    public interface IRenderPickToolOutputArgs
    {
        int ObjectId { get; }

        int OwnerId { get; }

        int FacePid { get; }

        PickType Type { get; }
    }
}
