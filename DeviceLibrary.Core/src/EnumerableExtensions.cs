/*
 * Runs an action on each element in order for any IEnumerable; a List<T> uses its own ForEach
 * instead, since instance methods take precedence over extensions.
 */
using System.Collections.Generic;

namespace DeviceLibrary.Core
{
    internal static class EnumerableExtensions
    {
        internal static void ForEach<T>(this IEnumerable<T> value, System.Action<T> action)
        {
            foreach (var item in value)
            {
                action(item);
            }
        }
    }
}
