using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Reflection;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using DeviceLibrary.Win.Serial;

namespace BluetoothUtility.Tests.DeviceLibraryWin
{
    /// <summary>
    /// The speaker's end of a serial line. Mono cannot open a pseudo-terminal as a serial port (it
    /// sets the modem lines with an ioctl a pty refuses) and never raises DataReceived, so the line
    /// goes into the port that SerialDevice holds: the port's stream (mono's ISerialStream) is this
    /// proxy, which keeps each frame written, and replies go to the callback the port's
    /// DataReceived handler calls.
    /// </summary>
    internal class SerialLine : RealProxy
    {
        private const BindingFlags Instance = BindingFlags.NonPublic | BindingFlags.Instance;
        private readonly SerialDevice _device;

        public readonly List<byte[]> Frames = new List<byte[]>();

        public SerialLine(SerialDevice device) : base(typeof(SerialPort).Assembly.GetType("System.IO.Ports.ISerialStream"))
        {
            _device = device;
            var port = typeof(SerialDevice).GetField("_serialPort", Instance).GetValue(device);
            typeof(SerialPort).GetField("stream", Instance).SetValue(port, GetTransparentProxy());
            typeof(SerialPort).GetField("is_open", Instance).SetValue(port, true);
        }

        public void Reply(params byte[] data)
        {
            ((Action<byte[]>) typeof(SerialDevice).GetField("BytesReceivedCallback", Instance).GetValue(_device))(data);
        }

        public override IMessage Invoke(IMessage msg)
        {
            var call = (IMethodCallMessage) msg;
            if (call.MethodName == "Write")
            {
                var frame = new byte[(int) call.Args[2]];
                Array.Copy((byte[]) call.Args[0], (int) call.Args[1], frame, 0, frame.Length);
                Frames.Add(frame);
            }

            var returnType = ((MethodInfo) call.MethodBase).ReturnType;
            var result = returnType.IsValueType && returnType != typeof(void) ? Activator.CreateInstance(returnType) : null;
            return new ReturnMessage(result, null, 0, call.LogicalCallContext, call);
        }
    }
}
