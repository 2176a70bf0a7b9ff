/*
 * Groups one GD&T annotation with an integer id and an entity type as a plain public record.
 */
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Utility;

namespace Selmevex.Core.Component.Cad.Implementation.Formats
{
    public class GdtAssociationId
    {
        public ICadGdtAnnotation gdtAnnotation;
        public int id;
        public EntityType entityType;
    }
}
