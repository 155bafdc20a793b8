// Replacement for MsgPack.Cli (not served by any registry): only the members the device library calls,
// MessagePackSerializer.Get<T>().Unpack(Stream), handing the decoding on to the MessagePack package.
using System.IO;

namespace MsgPack.Serialization
{
    /// <summary>
    /// Gives the serializer of a type.
    /// </summary>
    public static class MessagePackSerializer
    {
        public static MessagePackSerializer<T> Get<T>()
        {
            return new MessagePackSerializer<T>();
        }
    }

    /// <summary>
    /// Reads one MessagePack value of type T.
    /// </summary>
    public class MessagePackSerializer<T>
    {
        /// <summary>
        /// Decodes the value at the stream's position.
        /// </summary>
        public T Unpack(Stream stream)
        {
            return global::MessagePack.MessagePackSerializer.Deserialize<T>(stream);
        }
    }
}
