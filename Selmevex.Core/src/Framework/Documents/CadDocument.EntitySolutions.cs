namespace Selmevex.Core.Framework.Documents
{
    public partial class CadDocument
    {
        /// <summary>Turns entity ids written as text into selectable items of this document.</summary>
        public EntitySolutions Solutions => new EntitySolutions(EntityById);
    }
}
