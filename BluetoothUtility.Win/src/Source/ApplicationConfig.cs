using BluetoothUtility.Core.Interfaces;
using Ninject.Activation;
using System;
using System.Configuration;

namespace BluetoothUtility.Win.Source
{
    /// <summary>
    /// Default configuration of our application, in the app.config file.
    /// </summary>
    internal class ApplicationConfig : IApplicationConfig
    {
        public int? FakeBatteryThreshold { get; internal set; }
    }

    /// <summary>
    /// Initializes default settings via app.config.
    /// </summary>
    internal class ApplicationConfigProvider : Provider<IApplicationConfig>
    {
        /// <summary>
        /// Built from app.config each time the provider is asked for an instance.
        /// </summary>
        protected override IApplicationConfig CreateInstance(IContext context)
        {
            int? fakeBatteryThreshold = null;

            // Support for the app.config MinDeviceBatteryLevelForFirmware int, which allows us to 
            // spoof the device battery level (good for testing).
            var minDeviceBatteryLevelForFirmware = ConfigurationManager.AppSettings["MinDeviceBatteryLevelForFirmware"];

            int intParsed;

            // A missing or non-numeric value leaves the threshold null, meaning no spoofed battery
            // level.
            if (!string.IsNullOrEmpty(minDeviceBatteryLevelForFirmware) && Int32.TryParse(minDeviceBatteryLevelForFirmware, out intParsed))
            {
                fakeBatteryThreshold = intParsed;
            }

            return new ApplicationConfig { FakeBatteryThreshold = fakeBatteryThreshold };
        }
    }
}
