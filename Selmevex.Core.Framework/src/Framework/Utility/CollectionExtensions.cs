using System.Collections.Generic;

namespace Selmevex.Core.Framework.Utility
{
    /// <summary>Adding several items to a collection (observable and binding lists among them).</summary>
    public static class CollectionExtensions
    {
        public static void AddRange<T>(this ICollection<T> collection, IEnumerable<T> items)
        {
            if (items == null)
            {
                return;
            }

            foreach (T item in items)
            {
                collection.Add(item);
            }
        }
    }
}
