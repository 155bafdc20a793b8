// Stand-in for the DDS firmware catalogue server (the real one cannot be had). It serves on 127.0.0.1
// and computes every answer from the request and its data folder:
//   POST /sparkle/getFirmwareXML.php?model=t7,p5  the catalogue: <version> (version.txt) first, then
//        products/<MODEL>.xml for each model named, with the image-zip URL added and each firmware_dl's
//        `file` turned into its download URL, its MD5 `checksum` and its release-notes URL
//   GET  /sparkle/getFirmwareXML.php?<PC>=[...]   a profiling upload: recorded (Profiles) and logged
//   GET  /images/<MODEL>.zip                       the images <prefix><MODEL>_<COLOR>.png of every colour
//        in mac_ranges, each images/<that name> if present, else images/blank.png
//   GET  /firmware/<file>, /sparkle/getReleaseNotes.php?file=<file>   files of firmware/
//   POST /sparkle/getAppcast.php?app_string_id=<id>  a Sparkle appcast of the newest installer in
//        installers/<id>/ (version from the name: <name>_<version>.<ext>), served under /installers/
// URLs are built on the request's Host. A TcpListener HTTP/1.1 server, because mono's HttpListener
// answers the body-less POSTs the program sends with 411.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml.Linq;

namespace DdsServer
{
    /// <summary>
    /// The running stand-in: <see cref="Start"/> it on a port (0 takes a free one), <see cref="Stop"/> it.
    /// </summary>
    public sealed class Server : IDisposable
    {
        private static readonly string[] ImagePrefixes = { "", "speaker-type-bg-", "speaker-type-led-", "what-speaker-", "sidebar-" };
        private static readonly XNamespace Sparkle = "http://www.andymatuschak.org/xml-namespaces/sparkle";

        private readonly TcpListener _listener;
        private readonly List<string> _profiles = new List<string>();
        private readonly List<string> _requests = new List<string>();

        private Server(TcpListener listener, string dataFolder)
        {
            _listener = listener;
            DataFolder = dataFolder;
        }

        public int Port
        {
            get { return ((IPEndPoint)_listener.LocalEndpoint).Port; }
        }

        public string DataFolder { get; private set; }

        /// <summary>
        /// The profiling uploads received so far, each as "PC=[{...}]" (unescaped).
        /// </summary>
        public string[] Profiles
        {
            get { lock (_profiles) { return _profiles.ToArray(); } }
        }

        /// <summary>
        /// The requests answered so far, each as "METHOD /path?query".
        /// </summary>
        public string[] Requests
        {
            get { lock (_requests) { return _requests.ToArray(); } }
        }

        public static Server Start(int port, string dataFolder)
        {
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            var server = new Server(listener, Path.GetFullPath(dataFolder));
            new Thread(server.Accept) { IsBackground = true, Name = "DdsServer" }.Start();
            return server;
        }

        public void Stop()
        {
            _listener.Stop();
        }

        public void Dispose()
        {
            Stop();
        }

        private void Accept()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = _listener.AcceptTcpClient();
                }
                catch (Exception)
                {
                    return; // stopped
                }
                ThreadPool.QueueUserWorkItem(state => Serve(client));
            }
        }

        private void Serve(TcpClient client)
        {
            using (client)
            using (var stream = client.GetStream())
            {
                try
                {
                    stream.ReadTimeout = 10000;
                    var lines = ReadHead(stream).Split(new[] { "\r\n" }, StringSplitOptions.None);
                    var request = lines[0].Split(' ');
                    var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    foreach (var line in lines.Skip(1).Where(line => line.Contains(":")))
                    {
                        headers[line.Substring(0, line.IndexOf(':')).Trim()] = line.Substring(line.IndexOf(':') + 1).Trim();
                    }
                    string value;
                    if (headers.TryGetValue("Content-Length", out value))
                    {
                        var body = new byte[int.Parse(value)];
                        for (int read = 0, got = 1; read < body.Length && got > 0; read += got)
                        {
                            got = stream.Read(body, read, body.Length - read);
                        }
                    }
                    var url = new Uri("http://" + (headers.TryGetValue("Host", out value) ? value : "127.0.0.1:" + Port) + request[1]);
                    string type;
                    var answer = Answer(url, out type);
                    Console.WriteLine("{0} {1} -> {2}", request[0], url.PathAndQuery, answer == null ? 404 : 200);
                    lock (_requests)
                    {
                        _requests.Add(request[0] + " " + url.PathAndQuery);
                    }
                    Write(stream, answer == null ? 404 : 200, type, answer ?? Encoding.UTF8.GetBytes("not found"));
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine(e);
                    try { Write(stream, 500, "text/plain", Encoding.UTF8.GetBytes(e.Message)); } catch (IOException) { }
                }
            }
        }

        /// <summary>
        /// The body for the request, or null for 404.
        /// </summary>
        private byte[] Answer(Uri url, out string type)
        {
            var baseUrl = url.GetLeftPart(UriPartial.Authority);
            var query = url.Query.TrimStart('?').Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(pair => pair.Split(new[] { '=' }, 2))
                .ToDictionary(pair => Uri.UnescapeDataString(pair[0]), pair => pair.Length > 1 ? Uri.UnescapeDataString(pair[1]) : "");
            var path = Uri.UnescapeDataString(url.AbsolutePath);
            var name = Path.GetFileName(path);
            string value;
            type = "text/xml";
            var folder = path.Substring(0, path.LastIndexOf('/') + 1).ToLowerInvariant();
            switch (folder == "/sparkle/" ? folder + name.ToLowerInvariant() : folder)
            {
                case "/sparkle/getfirmwarexml.php":
                    if (query.TryGetValue("model", out value))
                    {
                        return Xml(Catalogue(baseUrl, value));
                    }
                    type = "text/plain";
                    lock (_profiles)
                    {
                        _profiles.AddRange(query.Select(pair => pair.Key + "=" + pair.Value));
                    }
                    Console.WriteLine("profiled: {0}", string.Join(" ", query.Select(pair => pair.Key + "=" + pair.Value)));
                    return Encoding.UTF8.GetBytes("OK");
                case "/sparkle/getappcast.php":
                    return query.TryGetValue("app_string_id", out value) ? Xml(Appcast(baseUrl, Path.GetFileName(value))) : null;
                case "/sparkle/getreleasenotes.php":
                    type = "text/plain";
                    return query.TryGetValue("file", out value) ? ReadData("firmware", Path.GetFileName(value)) : null;
                case "/images/":
                    type = "application/zip";
                    return ImageZip(Path.GetFileNameWithoutExtension(name).ToUpperInvariant());
                case "/firmware/":
                    type = "application/octet-stream";
                    return ReadData("firmware", name);
                default:
                    type = "application/octet-stream";
                    var installer = path.Split('/');
                    return installer.Length == 4 && installer[1] == "installers" ? ReadData("installers", installer[2], name) : null;
            }
        }

        private XElement Catalogue(string baseUrl, string models)
        {
            var catalogue = new XElement("firmware", new XElement("version", File.ReadAllText(Path.Combine(DataFolder, "version.txt")).Trim()));
            foreach (var model in models.Split(',').Select(model => model.Trim().ToUpperInvariant()).Distinct())
            {
                var product = Product(model);
                if (product == null)
                {
                    continue;
                }
                product.Add(new XElement("images", new XElement("image", new XAttribute("platform", "desktop"), baseUrl + "/images/" + model + ".zip")));
                foreach (var download in product.Elements("firmware_dl"))
                {
                    var file = (string)download.Attribute("file");
                    var notes = (string)download.Attribute("release_notes");
                    download.SetAttributeValue("file", null);
                    download.SetAttributeValue("checksum", Md5(ReadData("firmware", file)));
                    if (notes != null)
                    {
                        download.SetAttributeValue("release_notes", baseUrl + "/sparkle/getReleaseNotes.php?file=" + Uri.EscapeDataString(notes));
                    }
                    download.Value = baseUrl + "/firmware/" + Uri.EscapeDataString(file);
                }
                catalogue.Add(product);
            }
            return catalogue;
        }

        private byte[] ImageZip(string model)
        {
            var product = Product(model);
            if (product == null)
            {
                return null;
            }
            using (var memory = new MemoryStream())
            {
                using (var zip = new ZipArchive(memory, ZipArchiveMode.Create, true))
                {
                    foreach (var colour in product.Element("mac_ranges").Elements().Select(range => ((string)range.Attribute("color")).ToUpperInvariant()))
                    {
                        foreach (var prefix in ImagePrefixes)
                        {
                            var image = prefix + model + "_" + colour + ".png";
                            var bytes = ReadData("images", image) ?? ReadData("images", "blank.png");
                            using (var entry = zip.CreateEntry(image).Open())
                            {
                                entry.Write(bytes, 0, bytes.Length);
                            }
                        }
                    }
                }
                return memory.ToArray();
            }
        }

        private XElement Appcast(string baseUrl, string appId)
        {
            var folder = Path.Combine(DataFolder, "installers", appId);
            var channel = new XElement("channel", new XElement("title", appId));
            var newest = (Directory.Exists(folder) ? Directory.GetFiles(folder) : new string[0])
                .Select(file => new { File = file, Version = InstallerVersion(file) })
                .Where(installer => installer.Version != null)
                .OrderByDescending(installer => installer.Version)
                .FirstOrDefault();
            if (newest != null)
            {
                channel.Add(new XElement("item",
                    new XElement("title", "Version " + newest.Version),
                    new XElement("pubDate", File.GetLastWriteTimeUtc(newest.File).ToString("r")),
                    new XElement("enclosure",
                        new XAttribute("url", baseUrl + "/installers/" + Uri.EscapeDataString(appId) + "/" + Uri.EscapeDataString(Path.GetFileName(newest.File))),
                        new XAttribute(Sparkle + "version", newest.Version),
                        new XAttribute("length", new FileInfo(newest.File).Length),
                        new XAttribute("type", "application/octet-stream"))));
            }
            return new XElement("rss", new XAttribute("version", "2.0"), new XAttribute(XNamespace.Xmlns + "sparkle", Sparkle), channel);
        }

        private static Version InstallerVersion(string file)
        {
            var name = Path.GetFileNameWithoutExtension(file);
            Version version;
            return Version.TryParse(name.Substring(name.LastIndexOf('_') + 1), out version) ? version : null;
        }

        private XElement Product(string model)
        {
            var file = Path.Combine(DataFolder, "products", Path.GetFileName(model) + ".xml");
            return File.Exists(file) ? XElement.Load(file) : null;
        }

        /// <summary>
        /// A file of the data folder (the last part a bare file name), or null when it is missing.
        /// </summary>
        private byte[] ReadData(params string[] parts)
        {
            var file = Path.Combine(DataFolder, Path.Combine(parts.Take(parts.Length - 1).ToArray()), Path.GetFileName(parts.Last()));
            return File.Exists(file) ? File.ReadAllBytes(file) : null;
        }

        private static string Md5(byte[] bytes)
        {
            using (var md5 = System.Security.Cryptography.MD5.Create())
            {
                return string.Concat(md5.ComputeHash(bytes).Select(b => b.ToString("x2")));
            }
        }

        private static byte[] Xml(XElement element)
        {
            return Encoding.UTF8.GetBytes(new XDeclaration("1.0", "utf-8", null) + "\n" + element);
        }

        private static string ReadHead(Stream stream)
        {
            var head = new StringBuilder();
            while (head.Length < 4 || head[head.Length - 1] != '\n' || head[head.Length - 3] != '\n')
            {
                var next = stream.ReadByte();
                if (next < 0 || head.Length > 65536)
                {
                    throw new IOException("incomplete request");
                }
                head.Append((char)next);
            }
            return head.ToString();
        }

        private static void Write(Stream stream, int status, string type, byte[] body)
        {
            var head = Encoding.ASCII.GetBytes(string.Format("HTTP/1.1 {0} {1}\r\nContent-Type: {2}\r\nContent-Length: {3}\r\nConnection: close\r\n\r\n",
                status, status == 200 ? "OK" : status == 404 ? "Not Found" : "Internal Server Error", type, body.Length));
            stream.Write(head, 0, head.Length);
            stream.Write(body, 0, body.Length);
        }
    }
}
