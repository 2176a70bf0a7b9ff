using Selmevex.Core.Framework.Documents;

namespace Selmevex.Core.Framework.Utility.CustomEventArgs
{
    /// <summary>
    /// Tells a <see cref="CadDocUpdateType"/> change to the observers as the matching
    /// <see cref="DocUpdateType"/>.
    /// </summary>
    public static class CadDocUpdateTypeExtensions
    {
        /// <summary>
        /// A new tessellation changes the shape drawn, so it is told as a spatial edit.
        /// </summary>
        public static void NotifyObservers(this ICadEntity entity, int? ownerId, CadDocUpdateType updateType)
        {
            switch (updateType)
            {
                case CadDocUpdateType.kUpdateTessellation:
                    entity.NotifyObservers(ownerId, DocUpdateType.SpatialEdit);
                    break;
            }
        }
    }
}
