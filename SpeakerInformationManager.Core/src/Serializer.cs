using System.Runtime.Serialization;
using System.Xml;
using SpeakerInformationManager.Core.Interfaces;

namespace SpeakerInformationManager.Core
{
    /// <summary>
    /// File must be assigned before either method is called; it has no default value.
    /// </summary>
    public static class Serializer
    {
        /// <summary>
        /// Used for file IO
        /// </summary>
        public static IFile File { get; set; }

        /// <summary>
        /// Serialize the data
        /// </summary>
        /// <typeparam name="T">Class to be serialized</typeparam>
        /// <param name="fileName">File to serialize to</param>
        /// <param name="value">class to be serialized</param>
        public static void Serialize<T>(string fileName , T value)
        {
            // Create is expected to supply a writable stream; the stream is disposed after the
            // writer so buffered XML is flushed first.
            using (var stream = File.Create(fileName))
            {
                using (var writer = XmlWriter.Create(stream))
                {
                    // The serializer is built for the declared T, so a value of a derived type
                    // must be a known type of T.
                    var serializer = new DataContractSerializer(typeof(T));

                    serializer.WriteObject(writer , value);
                }
            }
        }

        /// <summary>
        /// Deserialize and return the object from file
        /// </summary>
        /// <typeparam name="T">Type to indicate class to deserialize to</typeparam>
        /// <param name="fileName">File to be serialized from</param>
        /// <returns>Object returned</returns>
        public static T Deserialize<T>(string fileName)
        {
            // File no exist
            if (!File.Exists(fileName))
            {
                // A missing file yields default(T): null for reference types, zero values for
                // structs, so callers cannot tell it from stored defaults.
                return default(T);
            }

            T value;

            using (var stream = File.OpenRead(fileName))
            {
                using (var reader = XmlReader.Create(stream))
                {
                    var serializer = new DataContractSerializer(typeof(T));

                    // Malformed XML or a type mismatch throws here; no exception is caught in this
                    // method.
                    value = (T)(serializer.ReadObject(reader));
                }
            }

            return value;
        }
    }
}
