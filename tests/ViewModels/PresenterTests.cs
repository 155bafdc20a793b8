/*
 * Checks how the presenter responds to discovery events. A speaker found in normal mode is asked
 * into service mode and becomes current only when found again in service mode. A PX whose chip
 * reports no version is prompted once and made current once the chip reports one, and a 6.1
 * firmware is refused. A lost speaker shows the disconnect box unless it was ejected, and the
 * support and register links pick up the catalogue's series. Each test feeds Found and Lost to the
 * rig's Discoverer and inspects CurrentDevice, the presenter's CurrentViewModel and the recorded
 * boxes.
 */
using System.Globalization;
using System.Linq;
using BluetoothUtility.Core;
using BluetoothUtility.ResourceLibrary.Resources;
using BluetoothUtility.Tests.SpeakerInformation;
using DeviceLibrary.Core.DeviceInterfaces;
using Xunit;

namespace BluetoothUtility.Tests.ViewModels
{
    [Collection(ViewModelRig.Collection)]
    public class PresenterTests
    {
        /// <summary>
        /// Expected text of the disconnect box, reused by the loss test.
        /// </summary>
        private static readonly string Disconnected = RecordingBoxService.Text(MainResource.MSG_04_T, MainResource.MSG_04_B, MainResource.BTN_04);

        [Fact]
        public void ASpeakerInNormalFirmwareIsPutInServiceModeAndBackInServiceModeBecomesCurrentWithTheDashboardAndIsProfiled()
        {
            using (var rig = new ViewModelRig())
            {
                var speaker = new FakeSpeaker(ViewModelRig.UsbPath, 11, "1.2.0") { CurrentMode = OperatingModes.Normal };
                rig.Discoverer.Found(ViewModelRig.UsbPath, speaker);

                // The first find in normal mode only requests service mode; nothing becomes
                // current yet.
                Assert.Equal(1, speaker.ServiceModeRequests);
                Assert.Null(rig.CurrentDevice);
                Assert.Null(rig.Presenter.CurrentViewModel);

                speaker.CurrentMode = OperatingModes.Service;
                // The same speaker is found again, now in service mode.
                rig.Discoverer.Found(ViewModelRig.UsbPath, speaker);

                Assert.Same(rig.DeviceManager.Devices.Single(), rig.CurrentDevice);
                Assert.IsType<DashboardViewModel>(rig.Presenter.CurrentViewModel);
                // Profiling is keyed by the speaker's MAC address.
                Assert.True(rig.Sim.Manager.ProfiledSpeakers.ContainsKey(speaker.MacAddress));
                Assert.Empty(rig.Boxes.Shown);
            }
        }

        [Fact]
        public void APxUpdatedWhileItsChipIsPolledIsPromptedOnceAndMadeCurrentWhenTheChipIsLive()
        {
            using (var rig = new ViewModelRig("PX", FirmwareTests.Px))
            {
                var speaker = new FakeSpeaker(ViewModelRig.UsbPath, 33, "1001002003004005");
                var cypress = new FakeCypress { CypressFirmwareVersion = "" };
                rig.Discoverer.Found(ViewModelRig.UsbPath, speaker, cypress);
                // The device is reported twice while the chip version is empty, yet the test
                // expects only one prompt.
                rig.Discoverer.Found(ViewModelRig.UsbPath, speaker, cypress);
                Assert.Equal(new[] { RecordingBoxService.Text(MainResource.MSG_20_T, MainResource.MSG_20_B, MainResource.BTN_03) }, rig.Boxes.Shown);

                // Giving the chip a version lets polling make the device current, which is why the
                // test waits rather than asserting at once.
                cypress.CypressFirmwareVersion = "1";
                SpeakerInfoRig.WaitFor(() => rig.Presenter.CurrentViewModel != null, "the dashboard");
                Assert.Same(rig.DeviceManager.Devices.Single(), rig.CurrentDevice);
            }
        }

        [Fact]
        public void ASpeakerOnFirmware61IsRefusedWithTheManualUpdatePrompt()
        {
            using (var rig = new ViewModelRig())
            {
                var speaker = new FakeSpeaker(ViewModelRig.UsbPath, 11, "6.1.2") { CurrentMode = OperatingModes.Normal };
                rig.Discoverer.Found(ViewModelRig.UsbPath, speaker);

                Assert.Equal(new[] { RecordingBoxService.Text(MainResource.MSG_03_T, MainResource.MSG_03_B, MainResource.BTN_04) }, rig.Boxes.Shown);
                // The refusal comes before any service-mode request.
                Assert.Equal(0, speaker.ServiceModeRequests);
                Assert.Null(rig.CurrentDevice);
            }
        }

        [Fact]
        public void ALostSpeakerShowsTheDisconnectBoxUnlessEjectedAndThePresenterReturnsToNoSpeaker()
        {
            using (var rig = new ViewModelRig())
            {
                var speaker = rig.Connect();
                rig.Discoverer.Lost(ViewModelRig.UsbPath, speaker);

                Assert.Equal(new[] { Disconnected }, rig.Boxes.Shown);
                Assert.Null(rig.CurrentDevice);
                Assert.Null(rig.Presenter.CurrentViewModel);
                Assert.False(rig.RegisterButtonModel.Visible);
                // With no speaker connected, the support link falls back to the plain LNC_001_01
                // address.
                Assert.Equal("http://" + MainResource.LNC_001_01, rig.SupportButtonModel.ExecuteUrl);

                speaker = rig.Connect();
                // After an eject, the loss adds no second disconnect box.
                rig.SideBar.EjectCommand.Execute(null);
                Assert.True(speaker.Ejected);
                rig.Discoverer.Lost(ViewModelRig.UsbPath, speaker);

                Assert.Equal(new[] { Disconnected }, rig.Boxes.Shown);
                Assert.Null(rig.Presenter.CurrentViewModel);
            }
        }

        [Fact]
        public void TheCurrentSpeakerFoundAgainWithItsMacInOtherCaseIsTakenAsTheSameSpeaker()
        {
            using (var rig = new ViewModelRig())
            {
                rig.Connect();
                // Found under another path with a MAC in a different case, this speaker gets
                // exactly one service-mode request.
                var again = new FakeSpeaker("bt1", 11, "1.2.0") { MacAddress = "00:11:22:AA:BB:CC" };
                rig.Discoverer.Found("bt1", again);

                Assert.Equal(1, again.ServiceModeRequests);
            }
        }

        [Fact]
        public void SupportAndRegisterLinksReachTheBrowserWithTheCataloguesSeries()
        {
            using (var rig = new ViewModelRig())
            {
                // The first support click happens before any speaker is connected, so it uses the
                // plain link.
                rig.SupportButtonModel.ExecuteUrlCommand.Execute(null);
                rig.Connect();
                rig.SupportButtonModel.ExecuteUrlCommand.Execute(null);
                rig.RegisterButtonModel.ExecuteUrlCommand.Execute(null);

                // The placeholder takes "support" or "register", and the path carries the current
                // culture.
                var url = "http://{0}.support-portal.example/" + CultureInfo.CurrentCulture + "?model=T";
                Assert.Equal(new[] { "http://" + MainResource.LNC_001_01, string.Format(url, "support"), string.Format(url, "register") }, rig.Browsed);
                // The register button becomes visible once a speaker is connected.
                Assert.True(rig.RegisterButtonModel.Visible);
            }
        }
    }
}
