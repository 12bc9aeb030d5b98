/*
 * Returns the last count items of a sequence in one pass by keeping a bounded queue that drops its
 * oldest item when full; a zero or negative count gives an empty list.
 */
using System.Collections.Generic;

namespace EvviRa.MerchantTerminal.Persistence
{
    internal static class EnumerableCompatibilityExtensions
    {
        public static IEnumerable<T> TakeLastCompatible<T>(this IEnumerable<T> source, int count)
        {
            if (count <= 0) return new List<T>();
            Queue<T> tail = new Queue<T>(count);
            foreach (T item in source)
            {
                if (tail.Count == count) tail.Dequeue();
                tail.Enqueue(item);
            }

            return tail;
        }
    }
}
