using Selmevex.Core.Framework.Utility;

namespace Selmevex.Core.Framework.DynamicObjectModel
{
    /// <summary>An attribute a data connector supports and the object types it applies to.</summary>
    public interface IDynamicAttributeInfo
    {
        IDynamicAttributeType AttributeType { get; }

        CoreDynamicObjectTypeCollection ApplicableObjectTypes { get; }
    }
}
