/*
 * Base for serial devices. The port opens lazily on the first write, and each DataReceived event
 * hands whatever bytes are waiting to BytesReceivedCallback. Dispose unhooks the handler, then
 * closes and disposes the port once.
 */
using System;
using System.IO;
using System.IO.Ports;
using System.Reflection;
using global::Logger.Core;

namespace DeviceLibrary.Win.Serial
{
    internal class SerialDevice : IDisposable
    {
        private static readonly ILog Logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private readonly SerialPort _serialPort;
        private bool _disposed;

        /// <summary>
        /// Subclasses must assign this before the port opens, because the handler invokes it with
        /// no null check.
        /// </summary>
        protected Action<byte[]> BytesReceivedCallback;

        public SerialDevice(string comPort)
        {
            _serialPort = new SerialPort(comPort);
            _serialPort.DataReceived += SerialPort_DataReceived;
        }

        private void SerialPort_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            // Takes only the bytes buffered at this moment, so one call may carry part of a
            // message or several messages.
            var bytesReceived = new byte[_serialPort.BytesToRead];
            _serialPort.Read(bytesReceived, 0, bytesReceived.Length);
            BytesReceivedCallback.Invoke(bytesReceived);
        }

        protected bool Open(byte[] openingBytes)
        {
            return Write(openingBytes);
        }

        /// <summary>
        /// Only IOException becomes false; other exceptions from opening or writing reach the
        /// caller.
        /// </summary>
        protected bool Write(byte[] data)
        {
            try
            {
                if (!_serialPort.IsOpen)
                {
                    _serialPort.Open();
                }

                _serialPort.Write(data, 0, data.Length);
                return true;
            }
            catch (IOException exception)
            {
                Logger.Error(exception);
                return false;
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }

        protected void Dispose(bool disposing)
        {
            if(_disposed) { return; }

            _serialPort.DataReceived -= SerialPort_DataReceived;
            try
            {
                if (_serialPort.IsOpen)
                {
                    _serialPort.Close();
                }
            }
            catch (IOException exception)
            {
                Logger.Error(exception);
            }
            finally
            {
                _serialPort.Dispose();
                // Set in finally, so a later call returns early even when Close threw.
                _disposed = true;
            }
            
        }
    }
}
