using System;

namespace Selmevex.Core.Framework.Utility
{
    /// <summary>
    /// Texts for entity kinds as the TypeOfEntity attribute shows them.
    /// </summary>
    public static class EntityTypeHelpers
    {
        /// <summary>
        /// The TypeOfEntity text of an occurrence of an entity of the given kind: an occurrence
        /// reports the kind of entity it places, for example "Part" for a part occurrence.
        /// </summary>
        public static string GetOccurrenceText(EntityType referencedEntityType)
        {
            switch (referencedEntityType)
            {
                case EntityType.Part:
                    return "Part";
                case EntityType.Assembly:
                    return "Assembly";
                default:
                    return referencedEntityType.ToString();
            }
        }
    }
}
