using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;

namespace BluetoothUtility.Win.Source
{
    /// <summary>
    /// Conversions of configuration collections.
    /// </summary>
    internal static class NameValueCollectionExtensions
    {
        /// <summary>
        /// One entry per key, holding the key's value (several values of one key joined by commas).
        /// </summary>
        public static IDictionary<string, string> ToDictionary(this NameValueCollection collection)
        {
            return collection.AllKeys.ToDictionary(key => key, key => collection[key]);
        }
    }
}
