namespace Selmevex.Core.Framework.Utility
{
    /// <summary>
    /// Stands in a query for the value of an attribute that was deleted from an object, so a
    /// deleted attribute can be told apart from an empty one.
    /// </summary>
    public sealed class DeletedAttributeValue
    {
        public override string ToString()
        {
            return string.Empty;
        }
    }
}
