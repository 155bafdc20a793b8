/*
 * Drives the device manager from DeviceManagerFactory through a fake discoverer that raises
 * interface-found and interface-lost events when told to. The manager's found, updated and lost
 * events are recorded as strings, so each test can assert their exact order. The cases cover
 * merging interfaces whose identifiers share a key, expected losses that keep a device, the loss
 * of an interface not derived from DeviceInterface, and choosing the interface with the higher
 * registered priority. xUnit builds a new instance of the class for each test, so every test
 * starts with an empty manager and an empty event log.
 */
using System;
using System.Collections.Generic;
using DeviceLibrary.Core;
using DeviceLibrary.Core.CustomEventArgs;
using DeviceLibrary.Core.DeviceInterfaces;
using Xunit;

namespace BluetoothUtility.Tests.DeviceLibraryCore
{
    /// <summary>
    /// The DeviceManager the program takes from DeviceManagerFactory, fed by a fake discoverer.
    /// </summary>
    public class DeviceManagerTests
    {
        /// <summary>
        /// Does no discovery of its own. Find and Lose invoke its events directly on the calling
        /// thread, standing in for a real discoverer's notifications.
        /// </summary>
        private sealed class FakeDiscoverer : IDeviceInterfaceDiscoverer
        {
            public event EventHandler<InterfaceFoundEventArgs> DidDiscoverDeviceInterface;
            public event EventHandler<InterfaceLostEventArgs> DidLoseDeviceInterface;

            public void StartInterfaceDiscovery() { }

            public void StopInterfaceDiscovery() { }

            public void ForceRescan() { }

            public void Find(IDeviceInterface deviceInterface, IDeviceIdentifier identifier)
            {
                DidDiscoverDeviceInterface(this, new InterfaceFoundEventArgs(deviceInterface, identifier));
            }

            public void Lose(IDeviceInterface deviceInterface, IDeviceIdentifier identifier)
            {
                DidLoseDeviceInterface(this, new InterfaceLostEventArgs(deviceInterface, identifier));
            }
        }

        /// <summary>
        /// Has a fixed identifier and a priority that is registered when it is built. The serial
        /// number lets a test tell two instances apart, and ExpectLoss sends the base class's
        /// expected-loss notice for its identifier.
        /// </summary>
        private sealed class FakeInfoInterface : DeviceInterface, IInfoDeviceInterface
        {
            private readonly IDeviceIdentifier _identifier;

            public FakeInfoInterface(IDeviceIdentifier identifier, int priority, string serialNumber = "")
            {
                _identifier = identifier;
                SerialNumber = serialNumber;
                RegisterPriorityForInterface(this, priority);
            }

            public override string DeviceIdentifier { get { return _identifier.ToString(); } }

            public string MacAddress { get { return "00:11:22:33:44:55"; } }

            public string SerialNumber { get; private set; }

            public string FirmwareVersion { get { return "1.0"; } }

            public string DeviceName { get { return "Speaker"; } }

            public string BatteryLevel { get { return "50"; } }

            public override void Init() { }

            public void Cleanup() { }

            public void ExpectLoss()
            {
                RaiseExpectLossOfInterfaces(_identifier);
            }
        }

        /// <summary>
        /// An interface that does not derive from DeviceInterface.
        /// </summary>
        private sealed class PlainEjectInterface : IEjectDeviceInterface
        {
            public event EventHandler<DeviceEjectEventArgs> DeviceEjected { add { } remove { } }
            public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged { add { } remove { } }

            public void Eject(bool returnExpected = true) { }

            public void Cleanup() { }
        }

        /// <summary>
        /// Builds an identifier from alternating keys and values, so ("path", "usb#1") gives one
        /// entry; it expects an even number of arguments.
        /// </summary>
        private static IDeviceIdentifier Identifier(params string[] pairs)
        {
            var data = new Dictionary<string, string>();
            for (var i = 0; i < pairs.Length; i += 2)
            {
                data[pairs[i]] = pairs[i + 1];
            }
            return new DeviceIdentifier(data);
        }

        private readonly FakeDiscoverer _discoverer = new FakeDiscoverer();
        private readonly IDeviceManager _manager = ((IDeviceManagerFactory) new DeviceManagerFactory()).GetDeviceManager();
        private readonly List<string> _events = new List<string>();

        public DeviceManagerTests()
        {
            _manager.AddDeviceInterfaceDiscoverer(_discoverer);
            _manager.DidDiscoverDevice += (s, e) => _events.Add("found");
            _manager.DidUpdateDevice += (s, e) => _events.Add("updated");
            _manager.DidLoseDevice += (s, e) => _events.Add("lost");
        }

        [Fact]
        public void AnInterfaceSharingAnIdentifierKeyMergesIntoTheFoundDevice()
        {
            _discoverer.Find(new FakeInfoInterface(Identifier("path", "usb#1"), DeviceInterface.LowPriority), Identifier("path", "usb#1"));
            // The second identifier adds a serial key but keeps path=usb#1, and the test expects
            // that to update the device already found rather than add another.
            _discoverer.Find(new FakeInfoInterface(Identifier("path", "usb#1", "serial", "S1"), DeviceInterface.LowPriority), Identifier("path", "usb#1", "serial", "S1"));

            Assert.Equal(new[] { "found", "updated" }, _events);
            Assert.Single(_manager.Devices);
        }

        /// <summary>
        /// With one notice or two the trace is the same. The first Lose after the notices gives
        /// updated instead of lost, the returning interface gives another updated, and its plain
        /// Lose then gives lost, so pending notices cover only one loss.
        /// </summary>
        [Theory]
        [InlineData(1)]
        [InlineData(2)]
        public void AnExpectedLossUpdatesTheDeviceAndAPlainLossLosesIt(int notices)
        {
            var identifier = Identifier("path", "usb#1");
            var resetting = new FakeInfoInterface(identifier, DeviceInterface.LowPriority);
            _discoverer.Find(resetting, identifier);
            for (var i = 0; i < notices; i++)
            {
                resetting.ExpectLoss();
            }
            _discoverer.Lose(resetting, identifier);
            Assert.Equal(new[] { "found", "updated" }, _events);

            var comingBack = new FakeInfoInterface(identifier, DeviceInterface.LowPriority);
            _discoverer.Find(comingBack, identifier);
            _discoverer.Lose(comingBack, identifier);

            Assert.Equal(new[] { "found", "updated", "updated", "lost" }, _events);
            Assert.Empty(_manager.Devices);
        }

        [Fact]
        public void LosingAnInterfaceNotDerivedFromDeviceInterfaceLosesTheDevice()
        {
            var identifier = Identifier("path", "usb#1");
            var plain = new PlainEjectInterface();
            // This interface registers no priority and sends no expected-loss notice, and its loss
            // must still remove the device.
            _discoverer.Find(plain, identifier);
            _discoverer.Lose(plain, identifier);

            Assert.Equal(new[] { "found", "lost" }, _events);
            Assert.Empty(_manager.Devices);
        }

        [Fact]
        public void BestInterfaceForProtocolPicksTheHigherPriorityInterface()
        {
            var identifier = Identifier("path", "usb#1");
            _discoverer.Find(new FakeInfoInterface(identifier, DeviceInterface.LowPriority, "low"), identifier);
            // Both interfaces share one identifier and therefore one device. The serial number
            // shows which one BestInterfaceForProtocol returned.
            _discoverer.Find(new FakeInfoInterface(identifier, DeviceInterface.HighPriority, "high"), identifier);

            var best = _manager.Devices[0].BestInterfaceForProtocol<IInfoDeviceInterface>();

            Assert.Equal("high", best.SerialNumber);
        }
    }
}
