/*
 * Wires the Windows implementations into the core library. Setup builds one configuration, file
 * system, directory and file object and keeps them in static properties here. It then assigns the
 * same instances to static members of the core types, so Setup must run before any core code reads
 * those members. Calling it again replaces every instance, and because Configuration keeps its
 * storage in a static field, older configuration objects then read the new collection too.
 */
using System.Collections.Specialized;

namespace SpeakerInformationManager.Win {
    public static class SpeakerInfo {
        public static Core.Interfaces.IConfiguration       Configuration     { get; set; }
        public static Core.Interfaces.IFileSystem          FileSystem        { get; set; }
        public static Core.Interfaces.IDirectory           Directory         { get; set; }
        public static Core.Interfaces.IFile                File              { get; set; }
        public static bool                                 AllowManagerUpdates { get; set; }

        public static void Setup(Core.Models.VersionInformationModel versionInformation, string appDataFolder, string tmpFolder, NameValueCollection propertySet, bool allowManagerUpdates = true) {
            Configuration       = new Configuration( propertySet );
            FileSystem          = new IoFileSystem( appDataFolder, tmpFolder );
            Directory           = new IoDirectory();
            File                = new IoFile();
            AllowManagerUpdates = allowManagerUpdates;

            // The single IoFile is shared by the serializer, profiler, package and manager.
            Core.Serializer.File                    = File;
            Core.Profiling.Profiler.File            = File;
            Core.Concretes.DdsBase.Configuration                       = Configuration;
            Core.SpeakerInfoPackage.Configuration                      = Configuration;
            Core.SpeakerInfoPackage.FileSystem                         = FileSystem;
            Core.SpeakerInfoPackage.Directory                          = Directory;
            Core.SpeakerInfoPackage.File                               = File;
            Core.SpeakerInfoManager.VersionInformation                 = versionInformation;
            Core.SpeakerInfoManager.Configuration                      = Configuration;
            Core.SpeakerInfoManager.FileSystem                         = FileSystem;
            Core.SpeakerInfoManager.Directory                          = Directory;
            Core.SpeakerInfoManager.File                               = File;
            // Passes the value current at Setup time; changing AllowManagerUpdates here later does
            // not reach SpeakerInfoManager through this code.
            Core.SpeakerInfoManager.AllowManagerUpdates                = AllowManagerUpdates;
        }
    }
}
