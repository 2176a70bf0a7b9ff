namespace Selmevex.Core.Framework.Utility
{
    /// <summary>A custom editor control of an attribute value (opened from the attribute inspector).</summary>
    public interface ISelmevexCustomAttributeEditor
    {
        object AttributeValue { get; set; }

        bool IsReadOnly { get; set; }
    }
}
