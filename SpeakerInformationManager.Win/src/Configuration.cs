/*
 * Presents a NameValueCollection as the core configuration, reading a value by key and testing
 * whether a key is present.
 */
using System.Collections.Specialized;
using System.Linq;

namespace SpeakerInformationManager.Win {
    public sealed class Configuration : Core.Interfaces.IConfiguration {
        /// <summary>
        /// Static, so each new instance replaces the storage that every instance reads.
        /// </summary>
        private static NameValueCollection _storage;

        public Configuration( NameValueCollection storage ) {
            _storage = storage;
        }

        public T GetKey<T>(string key) {
            return (T)(object)_storage[key];
        }

        public string GetKey(string key) {
            return GetKey<string>(key);
        }

        public bool HasKey(string key) {
            return _storage.AllKeys.Contains( key );
        }
    }
}
