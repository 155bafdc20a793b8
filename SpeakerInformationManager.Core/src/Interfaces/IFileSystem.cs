/*
 * Holds settable paths for the application data and temporary directories.
 */
namespace SpeakerInformationManager.Core.Interfaces
{
    public interface IFileSystem
    {
        string AppDataDirectory { get; set; }

        string TempDirectory { get; set; }
    }
}
