/*
 * Checks the URLs and web requests the DDS base builds after DdsProvider is initialised with a
 * configuration, a product name, a program version and an OS version. Each test initialises the
 * shared provider again through Initialize before it asks for its IDdsBase.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using DdsBase.Portable;
using Xunit;

namespace BluetoothUtility.Tests.DdsBase
{
    /// <summary>
    /// DdsProvider is process-wide: these tests initialise it themselves and run in one collection
    /// with every other test that does.
    /// </summary>
    [Collection("DdsProvider")]
    public class DdsProviderTests
    {
        private static IDdsBase Initialize(Dictionary<string, string> configuration)
        {
            DdsProvider.Initialize(configuration, "Bluetooth Utility", new Version(2, 1, 3, 45), new Version(10, 0));
            return ((IDdsProvider) new DdsProvider()).GetDdsBase();
        }

        [Fact]
        public void GetSupportUrlAppendsTheDataThatHasKeyAndValue()
        {
            var dds = Initialize(null);

            // The empty value is expected to be dropped, which leaves only series=T7 in the query,
            // with the current culture's name as the path.
            var url = dds.GetSupportUrl("support", new Dictionary<string, string> { { "series", "T7" }, { "empty", "" } });

            Assert.Equal(string.Format("http://support.support-portal.example/{0}?series=T7", CultureInfo.CurrentCulture), url);
        }

        [Theory]
        [InlineData(null, null, "http://dds.example/sparkle/getAppcast.php?app=1")]
        [InlineData("DDSBase", "http://127.0.0.1:8080", "http://127.0.0.1:8080/sparkle/getAppcast.php?app=1")]
        [InlineData("DDSBase", "http://http://127.0.0.1:8080", "http://127.0.0.1:8080/sparkle/getAppcast.php?app=1")]
        [InlineData("Override", "http://127.0.0.1:8081/appcast.xml", "http://127.0.0.1:8081/appcast.xml")]
        public void CreateRequestPointsAtTheConfiguredServer(string key, string value, string expected)
        {
            var configuration = new Dictionary<string, string>();
            if (key != null)
            {
                configuration[key] = value;
            }
            var dds = Initialize(configuration);

            var request = dds.CreateRequest(new Uri("http://dds.example/sparkle/getAppcast.php?app=1"), "Override", "key-1");

            Assert.Equal(expected, request.RequestUri.ToString());
            Assert.Equal("POST", request.Method);
            Assert.Equal("key-1", request.Headers["X-DDS-Key"]);
            Assert.Equal("Bluetooth%20Utility/2.1.3/45 Windows/10.0", request.UserAgent);
        }
    }
}
