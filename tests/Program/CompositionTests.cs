/*
 * Builds the program's kernel inside a SpeakerInfoRig and checks what it resolves: a single
 * presenter view model, no device while none is found, an eject handler that follows the device
 * manager, and a speaker info service backed by the rig's catalogue. A fake discoverer added to
 * the manager announces devices synchronously when the test asks it to.
 */
using System;
using System.Collections.Generic;
using BluetoothUtility.Core;
using BluetoothUtility.Core.Interfaces;
using BluetoothUtility.Tests.SpeakerInformation;
using BluetoothUtility.Win.Source;
using DeviceLibrary.Core;
using DeviceLibrary.Core.CustomEventArgs;
using DeviceLibrary.Core.DeviceInterfaces;
using Ninject;
using SpeakerInformationManager.Core;
using Xunit;

namespace BluetoothUtility.Tests.Program
{
    /// <summary>
    /// The kernel the program builds from NinjectBindings, after SpeakerInfo.Setup as App does.
    /// </summary>
    [Collection(SpeakerInfoRig.Collection)]
    public class CompositionTests
    {
        private sealed class FakeDiscoverer : IDeviceInterfaceDiscoverer
        {
            public event EventHandler<InterfaceFoundEventArgs> DidDiscoverDeviceInterface;
            /// <summary>
            /// The accessors ignore every subscription, so this fake never reports a lost
            /// interface.
            /// </summary>
            public event EventHandler<InterfaceLostEventArgs> DidLoseDeviceInterface { add { } remove { } }

            public void StartInterfaceDiscovery() { }

            public void StopInterfaceDiscovery() { }

            public void ForceRescan() { }

            public void Find(IDeviceInterface deviceInterface)
            {
                // Raises the found event at once on the caller's thread, with the fixed path usb-1
                // as identifier.
                DidDiscoverDeviceInterface(this, new InterfaceFoundEventArgs(deviceInterface, new DeviceIdentifier(new Dictionary<string, string> { { "path", "usb-1" } })));
            }
        }

        private sealed class FakeEjectInterface : DeviceInterface, IEjectDeviceInterface
        {
            public event EventHandler<DeviceEjectEventArgs> DeviceEjected;

            public override string DeviceIdentifier { get { return "usb-1"; } }

            public override void Init() { }

            public void Cleanup() { }

            public void Eject(bool returnExpected = true)
            {
                // The event args are null.
                DeviceEjected?.Invoke(this, null);
            }
        }

        [Fact]
        public void ThePresenterAndTheEjectHandlerGetTheOneDeviceManagerAndNoSpeakerResolvesToNull()
        {
            using (new SpeakerInfoRig())
            {
                var kernel = new StandardKernel(new NinjectBindings());
                var presenter = kernel.Get<ILocator>().GetViewModel<PresenterViewModel>();
                try
                {
                    // The locator and the kernel must return the same instance.
                    Assert.Same(presenter, kernel.Get<PresenterViewModel>());
                    Assert.Null(kernel.TryGet<IDevice>());

                    var eject = kernel.Get<IEjectHandler>();
                    Assert.False(eject.CanEject);

                    var discoverer = new FakeDiscoverer();
                    // The eject handler sees this same manager, since CanEject turns true once
                    // this discoverer finds an eject interface.
                    kernel.Get<IDeviceLibraryService>().DeviceManager.AddDeviceInterfaceDiscoverer(discoverer);
                    discoverer.Find(new FakeEjectInterface());

                    Assert.True(eject.CanEject);
                    Assert.Null(presenter.CurrentViewModel); // no package for a speaker without USB or info interface
                }
                finally
                {
                    // Runs in finally so the locator is cleaned up even when an assertion fails.
                    ViewModelLocator.Cleanup();
                }
            }
        }

        [Fact]
        public void TheSpeakerInfoServiceFindsPackagesByMacAndByVidPidFromTheManager()
        {
            using (var rig = new SpeakerInfoRig())
            {
                var service = new StandardKernel(new NinjectBindings()).Get<ISpeakerInfoService>();
                rig.Init((SpeakerInfoManager)service.SpeakerInfoManager);
                // Polls until the rig has loaded its XML and the MAC lookup succeeds; the label
                // names what is awaited.
                SpeakerInfoRig.WaitFor(() => rig.XmlCompletes > 0 && service.GetPackage("00:11:22:80:00:01", "1.2.0") != null, "the catalogue");

                Assert.Equal("WHITE", service.GetPackage("00:11:22:80:00:01", "1.2.0").MetadataForKey(SpeakerInfoPackage.Color));
                // An empty MAC finds no package.
                Assert.Null(service.GetPackage("", "1.2.0"));
                Assert.Equal("T7", service.GetPackage(6581, 12).MetadataForKey(SpeakerInfoPackage.ProductCode));
                // A product id with no match gives null.
                Assert.Null(service.GetPackage(6581, 6000));
            }
        }
    }
}
