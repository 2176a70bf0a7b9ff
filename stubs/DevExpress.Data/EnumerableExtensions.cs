// Stand-in for the vendor data library's collection extensions (DevExpress.Data.Extensions);
// only the members the workstation calls.
using System;
using System.Collections.Generic;

namespace DevExpress.Data.Extensions
{
    /// <summary>
    /// Collection helpers.
    /// </summary>
    public static class EnumerableExtensions
    {
        /// <summary>
        /// Position of the first item that matches, or -1.
        /// </summary>
        public static int FindIndex<T>(this IEnumerable<T> source, Func<T, bool> predicate)
        {
            int index = 0;
            foreach (T item in source)
            {
                if (predicate(item))
                {
                    return index;
                }
                index++;
            }
            return -1;
        }
    }
}
