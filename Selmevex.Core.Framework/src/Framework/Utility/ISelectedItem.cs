namespace Selmevex.Core.Framework.Utility
{
    /// <summary>
    /// One entry of the current selection: an entity, optionally a face of it, reached through a
    /// parent occurrence.
    /// </summary>
    public interface ISelectedItem
    {
        int EntityId { get; }

        EntityType TypeOfEntity { get; }

        int ParentOccurrenceId { get; }

        bool HasFaceInfo { get; }
    }
}
