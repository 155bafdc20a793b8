/*
 * Drives the UPnP discoverer end to end against a fake speaker: the fake finder captures the
 * discoverer's async-find callback, and the test then calls that callback itself to announce the
 * speaker's arrival, departure and return. Events raised by the discoverer and the firmware driver
 * are collected in blocking collections and waited on with ten-second timeouts. Along the way the
 * test reads the speaker's information, renames it, forces a rescan and runs a firmware update to
 * completion.
 */
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using DeviceLibrary.Core;
using DeviceLibrary.Core.CustomEventArgs;
using DeviceLibrary.Core.DeviceInterfaces;
using DeviceLibrary.Win.DeviceInterfaceDiscoverer;
using DeviceLibrary.Win.Tools;
using Ninject;
using Ninject.Parameters;
using Xunit;

namespace BluetoothUtility.Tests.DeviceLibraryWin
{
    /// <summary>
    /// The UPnP discoverer as the DeviceLibrary.Win binder builds it, with a fake finder reporting a speaker
    /// served over HTTP on 127.0.0.1.
    /// </summary>
    public class UPnPTests
    {
        [Fact]
        public void SpeakerIsFoundReadRenamedRescannedAndUpdated()
        {
            using (var speaker = new FakeNetworkSpeaker())
            {
                speaker.Nodes["netRemote.sys.info.friendlyName"] = "Living Room";
                speaker.Nodes["netRemote.sys.info.version"] = "V2.10.52";
                speaker.Nodes["netRemote.sys.net.wlan.macAddress"] = "00:22:61:04:A2:B6";
                speaker.Nodes["netRemote.sys.net.wlan.connectedSSID"] = "486F6D654E6574";
                speaker.Nodes["netRemote.sys.net.ipConfig.address"] = "3232235796";
                speaker.Nodes["netRemote.sys.isu.state"] = "2";
                foreach (var progress in new[] { "30", "80", "20", "100" })
                {
                    speaker.UpdateProgress.Enqueue(progress);
                }

                object callback = null;
                var finder = new InteropFake("IUPnPDeviceFinder", call =>
                {
                    switch (call.MethodName)
                    {
                        case "CreateAsyncFind":
                            // The third argument of CreateAsyncFind is the callback object; 7 is
                            // the find handle that the later DeviceAdded and DeviceRemoved calls
                            // pass back.
                            callback = call.Args[2];
                            return 7;
                        case "FindByUDN":
                            return speaker.Device.Object;
                        default:
                            return null;
                    }
                });
                var discoverer = (IDeviceInterfaceDiscoverer) new StandardKernel(new NinjectBinder())
                    .Get<UPnPDeviceInterfaceDiscoverer>(new ConstructorArgument("deviceFinder", finder.Object));
                var found = new BlockingCollection<InterfaceFoundEventArgs>();
                discoverer.DidDiscoverDeviceInterface += (sender, args) => found.Add(args);
                discoverer.StartInterfaceDiscovery();
                InteropFake.Call(callback, "IUPnPDeviceFinderCallback", "DeviceAdded", 7, speaker.Device.Object);

                InterfaceFoundEventArgs first;
                Assert.True(found.TryTake(out first, 10000));
                var device = first.NewInterfaces.Single();
                var info = (IInfoDeviceInterface) device;
                // Several expected values, such as the SSID and the address, are converted forms
                // of the raw nodes set above, so this assertion also pins how the interface turns
                // node values into its properties.
                Assert.Equal(new[] { "Living Room", "V2.10.52", "00:22:61:04:A2:B6", "ZD2B-0042", "HomeNet", "192.168.1.20" },
                    new[] { info.DeviceName, info.FirmwareVersion, info.MacAddress, info.SerialNumber,
                        ((IWlanDeviceInterface) device).ConnectedSsid, ((INetworkDeviceInterface) device).IpAddress });
                Assert.True(first.DeviceIdentifier.IsEqual(FakeNetworkSpeaker.Uuid));

                bool? renamed = null;
                ((ISettingsDeviceInterface) device).UpdateName("Kitchen", ok => renamed = ok);
                // The completion callback must have run by the time UpdateName returns, or renamed
                // would still be null and this assertion would fail.
                Assert.True(renamed);
                Assert.Equal("Kitchen", speaker.Nodes["netRemote.sys.info.friendlyName"]);
                Assert.Equal("Kitchen", info.DeviceName);

                discoverer.ForceRescan();
                // One StartAsyncFind comes from StartInterfaceDiscovery and the second from
                // ForceRescan.
                Assert.Equal(2, finder.Calls.Count(call => call == "StartAsyncFind"));

                IDeviceIdentifier expectedLoss = null;
                ((DeviceInterface) device).ExpectLossOfInterfaces += (sender, args) => expectedLoss = args.DeviceIdentifier;
                var driver = ((IFirmwareDeviceInterface) device).GetFirmwareDriver();
                // Asking for the firmware driver announces the coming loss of the interfaces, with
                // the very identifier instance the discovery event carried.
                Assert.Same(first.DeviceIdentifier, expectedLoss);

                var reported = new BlockingCollection<int>();
                var succeeded = new ManualResetEventSlim();
                driver.FirmwareProgressChanged += (sender, args) => reported.Add(args.CurrentProgress);
                driver.FirmwareUpdateSucceeded += (sender, args) => succeeded.Set();
                driver.ApplyFirmware(string.Empty);
                // Each of the four steps waits up to ten seconds, and a timeout shows up as -1 in
                // the array; the expected steps differ from the raw values queued at the start, so
                // the driver does not just repeat the node values.
                var steps = Enumerable.Range(0, 4).Select(i => reported.TryTake(out var step, 10000) ? step : -1).ToArray();
                Assert.Equal(new[] { 15, 40, 60, 100 }, steps);
                // Applying firmware leaves 1 in the control node.
                Assert.Equal("1", speaker.Nodes["netRemote.sys.isu.control"]);

                // The speaker restarts with the new firmware: it leaves the network and comes back.
                InteropFake.Call(callback, "IUPnPDeviceFinderCallback", "DeviceRemoved", 7, FakeNetworkSpeaker.Uuid);
                InteropFake.Call(callback, "IUPnPDeviceFinderCallback", "DeviceAdded", 7, speaker.Device.Object);
                // Success is awaited only after the speaker has been removed and added again.
                Assert.True(succeeded.Wait(10000));
                discoverer.StopInterfaceDiscovery();
            }
        }
    }
}
