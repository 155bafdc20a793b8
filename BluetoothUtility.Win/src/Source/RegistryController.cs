using BluetoothUtility.ResourceLibrary;
using Logger.Core;
using Microsoft.Win32;

namespace BluetoothUtility.Win.Source
{
    /// <summary>
    /// Keeps the autorun state in the current user's Run key (the value the installer removes on
    /// uninstall), the "autorun asked" flag under the program's own key of the current user, and
    /// reads the launcher location that the installer writes under the machine key.
    /// </summary>
    internal class RegistryController : IRegistryController
    {
        /// <summary>
        /// The name of the Run value that starts the launcher at log-in.
        /// </summary>
        internal const string AutoRunValueName = "Bluetooth Utility Launcher";

        private static readonly ILog Log = LogManager.GetLogger<RegistryController>();

        /// <summary>
        /// True while the Run value exists.
        /// </summary>
        public bool AutoRunEnabled
        {
            get
            {
                using (var key = Registry.CurrentUser.OpenSubKey(RegistryLocations.AutoRunRegistryLocation))
                {
                    return key?.GetValue(AutoRunValueName) != null;
                }
            }
        }

        /// <summary>
        /// True once the user has been asked about autorun (the checked flag is 1).
        /// </summary>
        public bool HasCheckedAutoRun()
        {
            using (var key = Registry.CurrentUser.OpenSubKey(RegistryLocations.DefaultRegistryLocation))
            {
                return key?.GetValue(RegistryLocations.CheckedAutoRunKey) as int? == 1;
            }
        }

        public void SetCheckedAutoRun(int state = 1)
        {
            using (var key = Registry.CurrentUser.CreateSubKey(RegistryLocations.DefaultRegistryLocation))
            {
                key.SetValue(RegistryLocations.CheckedAutoRunKey, state, RegistryValueKind.DWord);
            }
        }

        /// <summary>
        /// On: the Run value names the launcher (nothing changes when no launcher is installed).
        /// Off: the Run value is removed.
        /// </summary>
        public void SetAutoRunTo(bool state)
        {
            using (var key = Registry.CurrentUser.CreateSubKey(RegistryLocations.AutoRunRegistryLocation))
            {
                if (!state)
                {
                    key.DeleteValue(AutoRunValueName, false);
                    return;
                }

                var launcher = GetLauncherLocation();

                if (string.IsNullOrEmpty(launcher))
                {
                    Log.Warn("No launcher location in the registry, autorun stays off");
                    return;
                }

                key.SetValue(AutoRunValueName, "\"" + launcher + "\"");
            }
        }

        /// <summary>
        /// The launcher path the installer wrote, from the native or the 32-bit view of the machine key;
        /// null when neither holds it.
        /// </summary>
        public string GetLauncherLocation()
        {
            foreach (var location in new[] { RegistryLocations.DefaultRegistryLocation, RegistryLocations.DefaultRegistryLocation32 })
            {
                using (var key = Registry.LocalMachine.OpenSubKey(location))
                {
                    var launcher = key?.GetValue(RegistryLocations.LaunchApplicationKey) as string;

                    if (!string.IsNullOrEmpty(launcher))
                    {
                        return launcher;
                    }
                }
            }

            return null;
        }
    }
}
