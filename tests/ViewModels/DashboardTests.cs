/*
 * Drives the dashboard view models through ViewModelRig with a FakeSpeaker connected. It checks
 * the sidebar's type, eject and battery, that eject stays tied to the current speaker, tab
 * switching that a busy settings panel can veto, and the settings panels' name, MAC, serial and
 * paired-list handling. Changes reach the view models through the speaker's property-changed
 * events or a fresh report from FakeDiscoverer.Found.
 */
using System.Linq;
using BluetoothUtility.Core.DeviceSettings;
using BluetoothUtility.ResourceLibrary.Resources;
using Xunit;

namespace BluetoothUtility.Tests.ViewModels
{
    [Collection(ViewModelRig.Collection)]
    public class DashboardTests
    {
        [Fact]
        public void SideBarShowsTheTypeAndTheBatteryFollowingTheSpeaker()
        {
            using (var rig = new ViewModelRig())
            {
                var speaker = rig.Connect();
                var sideBar = rig.SideBar;

                Assert.Equal("T7", sideBar.DeviceType);
                Assert.Equal(string.Format(MainResource.MAC_04, "T7"), sideBar.EjectString);
                Assert.True(sideBar.SupportsEject);
                // FakeSpeaker starts at "50", shown with a percent sign.
                Assert.Equal("50%", sideBar.BatteryCharge);
                Assert.True(sideBar.DisplayBattery);

                speaker.BatteryLevel = "0";
                // A level of "0" is still shown, but the battery display is switched off.
                Assert.Equal("0%", sideBar.BatteryCharge);
                Assert.False(sideBar.DisplayBattery);
            }
        }

        [Fact]
        public void EjectStaysWithTheCurrentSpeakerWhenAnotherSpeakerIsUpdated()
        {
            using (var rig = new ViewModelRig())
            {
                var speaker = rig.Connect();
                var other = new FakeSpeaker("usb2", 11, "1.2.0") { MacAddress = "00:11:22:dd:ee:ff" };
                rig.Discoverer.Found("usb2", other);
                // The second speaker is reported twice, as an update, on its own path, and must
                // not take over the eject target.
                rig.Discoverer.Found("usb2", other);

                rig.SideBar.EjectCommand.Execute(null);
                Assert.True(speaker.Ejected);
                Assert.False(other.Ejected);
            }
        }

        [Fact]
        public void TabsSwitchUnlessASettingsPanelVetoesAndTheFirmwareTabCountsTheUpdates()
        {
            using (var rig = new ViewModelRig())
            {
                var speaker = rig.Connect("1.1.0");
                var tabs = rig.Tabs;
                var settingsTab = tabs.Tabs.First();
                var firmwareTab = tabs.Tabs.Last();

                Assert.Same(settingsTab.ViewToLoad, tabs.CurrentTabControl);
                Assert.True(firmwareTab.ShowEllipse);
                // For a speaker on 1.1.0, the firmware tab's badge shows one pending update.
                Assert.Equal(1, firmwareTab.EllipseNumber);

                firmwareTab.ExecuteCommand.Execute(null);
                Assert.Same(firmwareTab.ViewToLoad, tabs.CurrentTabControl);
                settingsTab.ExecuteCommand.Execute(null);
                Assert.Same(settingsTab.ViewToLoad, tabs.CurrentTabControl);

                // Clearing the paired list blocks interaction until the speaker reports back, and
                // while blocked the firmware tab click is ignored.
                rig.Setting<PairedDevicesViewModel>().ClearButtonCommand.Execute(null);
                Assert.True(speaker.Cleared);
                Assert.False(rig.Settings.CanInteract);
                firmwareTab.ExecuteCommand.Execute(null);
                Assert.Same(settingsTab.ViewToLoad, tabs.CurrentTabControl);
            }
        }

        [Fact]
        public void SettingsShowNameMacSerialAndPairedCountAndClearThePairedList()
        {
            using (var rig = new ViewModelRig())
            {
                var speaker = rig.Connect();

                Assert.Equal("Kitchen", rig.Setting<DisplayedNameViewModel>().DeviceName);
                // FakeSpeaker's lowercase MAC is shown in upper case.
                Assert.Equal("00:11:22:AA:BB:CC", rig.Setting<MacAddressViewModel>().MacAddress);
                var serial = rig.Setting<SerialNumberViewModel>();
                Assert.Equal("SN1234", serial.SerialNumber);
                Assert.True(serial.DisplayView);
                var paired = rig.Setting<PairedDevicesViewModel>();
                // The list holds three entries but the count is 2, so the all-F entry is not
                // counted.
                Assert.Equal(string.Format(MainResource.DEV_001_07, 2), paired.PairedDeviceAmount);

                paired.ClearButtonCommand.Execute(null);
                Assert.False(paired.ClearButtonEnabled);
                speaker.PairedDeviceList = new[] { "FF:FF:FF:FF:FF:FF" };
                // Rediscovering the speaker with only the all-F entry ends the clear: the
                // confirmation box is shown, the count drops to 0 and interaction returns.
                rig.Discoverer.Found(ViewModelRig.UsbPath, speaker);

                Assert.Equal(new[] { RecordingBoxService.Text(MainResource.MSG_02_T, string.Format(MainResource.MSG_02_B, "T7"), MainResource.BTN_03) },
                    rig.Boxes.Shown);
                Assert.Equal(string.Format(MainResource.DEV_001_07, 0), paired.PairedDeviceAmount);
                Assert.True(paired.ClearButtonEnabled);
                Assert.True(rig.Settings.CanInteract);

                // another product id than the T7's hides the serial number
                speaker.ProductId = 40;
                // The serial row follows the product id on each rediscovery.
                rig.Discoverer.Found(ViewModelRig.UsbPath, speaker);
                Assert.False(serial.DisplayView);
            }
        }
    }
}
