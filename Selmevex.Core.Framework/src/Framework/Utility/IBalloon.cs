using System;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Utility.Math;

namespace Selmevex.Core.Framework.Utility
{
    /// <summary>
    /// A numbered balloon of a 2D drawing, placed on a plane.
    /// </summary>
    public interface IBalloon
    {
        Guid Id { get; }

        string Text { get; }

        double TextHeightInMeters { get; }

        ICadDagComponent OwnerComponent { get; }

        Vector3d Position { get; }

        Vector3d PlaneNormal { get; }

        Vector3d UpVector { get; }
    }
}
