namespace Selmevex.Core.Framework.Utility
{
    /// <summary>
    /// One place that uses an entity: a view, an animation frame or a planning step, with the
    /// name shown to the user.
    /// </summary>
    public class EntityUsage
    {
        public EntityUsage(EntityUsageType usageType, string usageDescription)
        {
            UsageType = usageType;
            UsageDescription = usageDescription;
        }

        public EntityUsageType UsageType { get; }

        public string UsageDescription { get; }
    }
}
