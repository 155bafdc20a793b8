// In-process starter of the DDS server stand-in (stubs/DdsServer) for tests:
//
//   using (var standIn = DdsStandIn.Start())     // free port on 127.0.0.1, fresh temporary data folder
//   {
//       standIn.BaseUrl      // "http://127.0.0.1:PORT": the value of the DDSBase setting
//       standIn.DataFolder   // a copy of stubs/DdsServer/data, free to change (products/, firmware/,
//                            // images/, installers/<app_string_id>/, version.txt; see Server.cs)
//       standIn.Server       // the running server: Port, Requests ("METHOD /path?query" answered),
//                            // Profiles (profiling uploads received), Stop()
//   }                        // Dispose stops the server and deletes the data folder
using System;
using System.IO;

namespace BluetoothUtility.Tests.Support
{
    public sealed class DdsStandIn : IDisposable
    {
        private DdsStandIn(string dataFolder)
        {
            DataFolder = dataFolder;
            Server = DdsServer.Server.Start(0, dataFolder);
        }

        public DdsServer.Server Server { get; private set; }

        public string DataFolder { get; private set; }

        public string BaseUrl
        {
            get { return "http://127.0.0.1:" + Server.Port; }
        }

        public static DdsStandIn Start()
        {
            var source = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DdsServer", "data");
            var dataFolder = Path.Combine(Path.GetTempPath(), "dds-" + Guid.NewGuid().ToString("N"));
            foreach (var file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
            {
                var copy = dataFolder + file.Substring(source.Length);
                Directory.CreateDirectory(Path.GetDirectoryName(copy));
                File.Copy(file, copy);
            }
            return new DdsStandIn(dataFolder);
        }

        public void Dispose()
        {
            Server.Stop();
            try
            {
                Directory.Delete(DataFolder, true);
            }
            catch (IOException)
            {
                // a file still open by a late request: the temporary folder is left behind
            }
        }
    }
}
