using Examples.Bootstrapper;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

// Burn's managed host creates this type once it has loaded the assembly named in BootstrapperCore.config.
[assembly: BootstrapperApplication(typeof(WixBa))]
