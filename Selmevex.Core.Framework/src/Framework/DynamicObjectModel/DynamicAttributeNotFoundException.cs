using System;
using System.Runtime.Serialization;

namespace Selmevex.Core.Framework.DynamicObjectModel
{
    /// <summary>
    /// Thrown when an attribute is used on an object whose type does not have it.
    /// </summary>
    [Serializable]
    public class DynamicAttributeNotFoundException : Exception
    {
        public DynamicAttributeNotFoundException(DynamicAttributeId sourceId)
            : base(string.Format("Attribute '{0}' was not found.", sourceId.Name))
        {
            SourceId = sourceId;
        }

        protected DynamicAttributeNotFoundException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
            SourceId = new DynamicAttributeId(info.GetString(nameof(SourceId)));
        }

        /// <summary>
        /// The id of the attribute that was not found.
        /// </summary>
        public DynamicAttributeId SourceId { get; }

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            info.AddValue(nameof(SourceId), SourceId.ToString());
        }
    }
}
