namespace Selmevex.Core.Framework.Utility
{
    /// <summary>An imported attribute in the suppression list, and whether it is suppressed.</summary>
    public class AttributeSuppressionItem
    {
        public AttributeSuppressionItem(string attributeName, bool isSuppressed)
        {
            AttributeName = attributeName;
            IsSuppressed = isSuppressed;
        }

        public string AttributeName { get; private set; }

        public bool IsSuppressed { get; set; }

        public override string ToString()
        {
            return AttributeName;
        }
    }
}
