/*
 * Unit checks of the package's version rules without a server: CompareFirmwareVersion on 16-digit
 * versions, and BestMatchFirmware on a package built from a metadata dictionary.
 */
using System.Collections.Generic;
using SpeakerInformationManager.Core;
using Xunit;

namespace BluetoothUtility.Tests.SpeakerInformation
{
    public class VersionRulesTests
    {
        [Fact]
        public void SixteenDigitVersionsAreDecidedByTheFirstFieldThatDiffers()
        {
            // The first differing field decides even when later fields favour the other side. 1
            // means the second argument is newer, and -1 the reverse.
            Assert.Equal(1, SpeakerInfoPackage.CompareFirmwareVersion("1001002003004005", "2001002003004001"));
            Assert.Equal(-1, SpeakerInfoPackage.CompareFirmwareVersion("2001002003004001", "1001002003004005"));
            Assert.Equal(0, SpeakerInfoPackage.CompareFirmwareVersion("1001002003004005", "1001002003004005"));
        }

        [Fact]
        public void BestMatchFirmwareOffersNoReleaseOlderThanTheHost()
        {
            var package = new SpeakerInfoPackage("0x000000-0xFFFFFF", new Dictionary<string, object>
            {
                { SpeakerInfoPackage.FwVersion, "1.2.0" },
                { SpeakerInfoPackage.FirmwareArray, new[]
                    {
                        new Dictionary<string, string> { { SpeakerInfoPackage.FwVersion, "1.0.0" } },
                        new Dictionary<string, string> { { SpeakerInfoPackage.FwVersion, "1.2.0" }, { SpeakerInfoPackage.FwMinVersion, "1.1.0" } },
                    }
                },
            });

            // For host 1.0.5, 1.0.0 is older and 1.2.0 needs at least 1.1.0, so there is no match.
            Assert.Null(package.BestMatchFirmware("1.0.5"));
            Assert.False(package.IsNewerFirmwareAvailable("1.0.5"));
            // At 1.1.0 the minimum is met, so 1.2.0 is offered.
            Assert.Equal("1.2.0", package.BestMatchFirmware("1.1.0")[SpeakerInfoPackage.FwVersion]);
        }
    }
}
