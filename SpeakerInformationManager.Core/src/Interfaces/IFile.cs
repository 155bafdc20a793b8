/*
 * Abstraction over file operations: existence checks, copy with optional overwrite, move, delete,
 * replace with a backup, and size lookup. Create and OpenRead return streams, and CopyTo moves
 * data from one stream to another.
 */
using System.IO;

namespace SpeakerInformationManager.Core.Interfaces
{
    public interface IFile
    {
        bool Exists(string path);

        void Copy(string sourceFileName, string destFileName);

        void Copy(string sourceFileName, string destFileName, bool overwrite);

        void Move(string sourceFileName, string destFileName);

        void Delete(string path);

        Stream Create(string path);

        Stream OpenRead(string path);

        void CopyTo(Stream sourceStream, Stream destStream);

        long GetSize(string path);

        void Replace(string sourceFileName, string destinationFileName, string destinationBackupFileName, bool ignoreMetadataErrors);
    }
}
