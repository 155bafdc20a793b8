/*
 * Gives tests a network speaker to find: InteropFake is a RealProxy that poses as an interop
 * interface, looked up by name in the discoverer's assembly, and records each method called while
 * a supplied function answers it. FakeNetworkSpeaker takes a free loopback port and serves node
 * GET and SET requests there from a background thread, replying in an XML envelope. It also
 * exposes a UPnPDevice proxy whose getters return the device name, a presentation URL on that
 * port, and a model and serial number. Tests fill Nodes and UpdateProgress before the code under
 * test reads them, and Dispose ends the serving thread.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using System.Text;
using System.Threading;
using DeviceLibrary.Win.DeviceInterfaceDiscoverer;

namespace BluetoothUtility.Tests.DeviceLibraryWin
{
    /// <summary>
    /// An object of one of the UPnP interop interfaces, answering each call with the given
    /// function. The interop interfaces carry [TypeIdentifier], which no other assembly may
    /// implement, so the fakes are proxies; the calls made on them are kept.
    /// </summary>
    internal class InteropFake : RealProxy
    {
        /// <summary>
        /// Receives the whole call message, so an answer can switch on the method name or the
        /// arguments; its result becomes the call's return value.
        /// </summary>
        private readonly Func<IMethodCallMessage, object> _answer;

        /// <summary>
        /// Method names in call order; the queue is concurrent because calls may come from any
        /// thread.
        /// </summary>
        public readonly ConcurrentQueue<string> Calls = new ConcurrentQueue<string>();

        /// <summary>
        /// Resolving the type by name from the discoverer's assembly gives the proxy the very
        /// interface type the discoverer casts to.
        /// </summary>
        public InteropFake(string interfaceName, Func<IMethodCallMessage, object> answer)
            : base(typeof(UPnPDeviceInterfaceDiscoverer).Assembly.GetType("Interop.UPNPlib." + interfaceName))
        {
            _answer = answer;
        }

        /// <summary>
        /// Casting this proxy to the interop interface sends every member call, property getters
        /// included as get_ methods, through Invoke.
        /// </summary>
        public object Object => GetTransparentProxy();

        public override IMessage Invoke(IMessage msg)
        {
            var call = (IMethodCallMessage) msg;
            Calls.Enqueue(call.MethodName);
            // No out arguments are returned, so only the return value of an interop method is
            // answered.
            return new ReturnMessage(_answer(call), null, 0, call.LogicalCallContext, call);
        }

        /// <summary>
        /// Calls a member of an interop interface that target implements.
        /// </summary>
        public static void Call(object target, string interfaceName, string method, params object[] args)
        {
            // Reflection reaches interop interfaces the test cannot name at compile time;
            // exceptions thrown by the target arrive wrapped in TargetInvocationException.
            typeof(UPnPDeviceInterfaceDiscoverer).Assembly.GetType("Interop.UPNPlib." + interfaceName).GetMethod(method).Invoke(target, args);
        }
    }

    /// <summary>
    /// A network speaker: the UPnP device the finder reports, and the HTTP node API it serves on
    /// 127.0.0.1 (GET, SET; an update's progress is read from a queue, then stays at 100).
    /// </summary>
    internal class FakeNetworkSpeaker : IDisposable
    {
        /// <summary>
        /// Reported with a "uuid:" prefix as the device's unique name, so tests can match the found
        /// device against it.
        /// </summary>
        public const string Uuid = "3dcc7100-f76c-11dd-87af-00226104a2b6";

        private readonly HttpListener _listener = new HttpListener();

        /// <summary>
        /// Keyed by the node name in the request path; SET writes here and GET reads, and a missing
        /// key answers FS_NODE_DOES_NOT_EXIST.
        /// </summary>
        public readonly ConcurrentDictionary<string, string> Nodes = new ConcurrentDictionary<string, string>();
        /// <summary>
        /// Each read of the update progress node takes one value; once the queue is empty, every
        /// read answers "100".
        /// </summary>
        public readonly ConcurrentQueue<string> UpdateProgress = new ConcurrentQueue<string>();
        public readonly InteropFake Device;

        public FakeNetworkSpeaker()
        {
            // Binding to port 0 lets the OS choose a free port, which is read and then released so
            // HttpListener can take it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var url = string.Format("http://127.0.0.1:{0}/", ((IPEndPoint) probe.LocalEndpoint).Port);
            probe.Stop();
            _listener.Prefixes.Add(url);
            _listener.Start();
            // A background thread does not keep the test process alive.
            new Thread(Serve) { IsBackground = true }.Start();

            var properties = new ConcurrentDictionary<string, string>
            {
                ["get_UniqueDeviceName"] = "uuid:" + Uuid,
                ["get_PresentationURL"] = url + "web/index.html",
                ["get_ModelNumber"] = "ZD2B",
                ["get_SerialNumber"] = "ZD2B-0042"
            };
            // A getter missing from the table throws KeyNotFoundException out of the proxy call.
            Device = new InteropFake("UPnPDevice", call => properties[call.MethodName]);
        }

        private void Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    // Blocks until a request arrives; closing the listener makes it throw, which
                    // ends the thread.
                    context = _listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }

                // A path like "/a/SET/node" splits into "", "a", "SET", "node": index 2 is the
                // verb, index 3 the node.
                var parts = context.Request.Url.AbsolutePath.Split('/');
                var node = parts[3];
                string value;
                // Any verb other than SET is read as a GET.
                if (parts[2] == "SET")
                {
                    // A SET without a value parameter stores null, so it answers as a missing
                    // node.
                    Nodes[node] = value = context.Request.QueryString["value"];
                }
                else if (node == "netRemote.sys.isu.softwareUpdateProgress")
                {
                    value = UpdateProgress.TryDequeue(out value) ? value : "100";
                }
                else
                {
                    Nodes.TryGetValue(node, out value);
                }

                // Escaping keeps characters such as < and & in a value from breaking the XML.
                var body = value == null
                    ? "<fsapiResponse><status>FS_NODE_DOES_NOT_EXIST</status></fsapiResponse>"
                    : "<fsapiResponse><status>FS_OK</status><value><c8_array>" + SecurityElementEscape(value) + "</c8_array></value></fsapiResponse>";
                var bytes = Encoding.UTF8.GetBytes(body);
                context.Response.ContentType = "text/xml";
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }

        private static string SecurityElementEscape(string value) => System.Security.SecurityElement.Escape(value);

        public void Dispose()
        {
            _listener.Close();
        }
    }
}
