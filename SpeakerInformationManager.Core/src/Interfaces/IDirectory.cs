/*
 * Abstraction over directory operations: parent lookup, creation, listing, existence checks and
 * deletion, optionally recursive, so callers can substitute the file system.
 */
namespace SpeakerInformationManager.Core.Interfaces
{
    public interface IDirectory
    {
        string GetParent(string path);

        string CreateDirectory(string path);

        string[] GetDirectories(string path);

        bool Exists(string path);

        void Delete(string path);

        void Delete(string path, bool recursive);
    }
}
