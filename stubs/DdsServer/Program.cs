// Command line of the DDS server stand-in (see Server.cs): DdsServer.exe <port> <data folder>.
using System;
using System.Threading;

namespace DdsServer
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            int port;
            if (args.Length != 2 || !int.TryParse(args[0], out port))
            {
                Console.Error.WriteLine("usage: DdsServer.exe <port> <data folder>");
                return 1;
            }
            using (var server = Server.Start(port, args[1]))
            {
                Console.WriteLine("DDS stand-in on http://127.0.0.1:{0} serving {1}; point the program at it with DDSBase=http://127.0.0.1:{0}. Ctrl+C stops it.", server.Port, server.DataFolder);
                Thread.Sleep(Timeout.Infinite);
            }
            return 0;
        }
    }
}
