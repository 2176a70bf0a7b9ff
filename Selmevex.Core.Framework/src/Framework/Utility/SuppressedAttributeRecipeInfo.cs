using Selmevex.Core.Framework.DynamicObjectModel;

namespace Selmevex.Core.Framework.Utility
{
    /// <summary>
    /// An imported attribute that an import step leaves out, by object type and attribute name.
    /// </summary>
    public class SuppressedAttributeRecipeInfo
    {
        public SuppressedAttributeRecipeInfo(DynamicObjectTypeId objectTypeID, string attributeName)
        {
            ObjectTypeID = objectTypeID;
            AttributeName = attributeName;
        }

        public DynamicObjectTypeId ObjectTypeID { get; }

        public string AttributeName { get; }
    }
}
