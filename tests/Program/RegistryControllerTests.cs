/*
 * Checks the registry controller's auto-run bookkeeping: the checked flag, and turning the Run
 * entry on and off, which works only once a launcher path is recorded under the 32-bit location.
 * Each test starts and ends with the keys removed, since the constructor calls Dispose as well.
 */
using System;
using BluetoothUtility.ResourceLibrary;
using BluetoothUtility.Win.Source;
using Microsoft.Win32;
using Ninject;
using Xunit;

namespace BluetoothUtility.Tests.Program
{
    /// <summary>
    /// The registry of mono (files of its own) stands in for the Windows registry.
    /// </summary>
    public class RegistryControllerTests : IDisposable
    {
        private const string LauncherValue = "Bluetooth Utility Launcher"; // the Run value the installer removes
        private const string Launcher = @"C:\Program Files\Bluetooth Utility\Launcher.exe";

        /// <summary>
        /// Resolved from the program's bindings, so this is the controller the program itself uses.
        /// </summary>
        private readonly IRegistryController _registry = new StandardKernel(new NinjectBindings()).Get<IRegistryController>();

        public RegistryControllerTests()
        {
            Dispose();
        }

        [Fact]
        public void RecordsTheCheckedStateAndRunsTheInstalledLauncherAtLogIn()
        {
            Assert.False(_registry.HasCheckedAutoRun());
            _registry.SetCheckedAutoRun();
            Assert.True(_registry.HasCheckedAutoRun());
            // Passing 0 clears the flag.
            _registry.SetCheckedAutoRun(0);
            Assert.False(_registry.HasCheckedAutoRun());

            // nothing to run while no launcher is installed
            _registry.SetAutoRunTo(true);
            Assert.False(_registry.AutoRunEnabled);

            using (var key = Registry.LocalMachine.CreateSubKey(RegistryLocations.DefaultRegistryLocation32))
            {
                key.SetValue(RegistryLocations.LaunchApplicationKey, Launcher);
            }
            Assert.Equal(Launcher, _registry.GetLauncherLocation());

            _registry.SetAutoRunTo(true);
            Assert.True(_registry.AutoRunEnabled);
            using (var run = Registry.CurrentUser.OpenSubKey(RegistryLocations.AutoRunRegistryLocation))
            {
                // The Run value holds the launcher path in quotes.
                Assert.Equal("\"" + Launcher + "\"", run.GetValue(LauncherValue));
            }

            _registry.SetAutoRunTo(false);
            Assert.False(_registry.AutoRunEnabled);
        }

        public void Dispose()
        {
            // The false argument keeps a missing key from throwing, so cleanup also works on a
            // fresh registry.
            Registry.CurrentUser.DeleteSubKeyTree(RegistryLocations.DefaultRegistryLocation, false);
            Registry.LocalMachine.DeleteSubKeyTree(RegistryLocations.DefaultRegistryLocation32, false);
            // CreateSubKey rather than OpenSubKey, so the Run key exists before its value is
            // removed.
            using (var run = Registry.CurrentUser.CreateSubKey(RegistryLocations.AutoRunRegistryLocation))
            {
                run.DeleteValue(LauncherValue, false);
            }
        }
    }
}
