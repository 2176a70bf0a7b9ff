using System;
using System.Collections.Generic;
using System.Globalization;
using Selmevex.Core.Framework.Utility;

namespace Selmevex.Core.Framework.Documents
{
    /// <summary>
    /// Resolves an entity id written as text to the document's entity, as an item to select.
    /// </summary>
    public class EntitySolutions
    {
        private readonly Func<int, ICadEntity> entityById;

        public EntitySolutions(Func<int, ICadEntity> entityById)
        {
            this.entityById = entityById;
        }

        /// <summary>
        /// The entity with the id, as one selectable item; none when the text is no id or no
        /// entity has it.
        /// </summary>
        public IList<ISelectedItem> EvaluateSolutions(string idText)
        {
            var items = new List<ISelectedItem>();
            int id;
            if (int.TryParse(idText, NumberStyles.Integer, CultureInfo.InvariantCulture, out id))
            {
                var entity = entityById(id);
                if (entity != null)
                {
                    items.Add(new SelectedItem(entity.TypeOfEntity, entity.Id));
                }
            }
            return items;
        }
    }
}
