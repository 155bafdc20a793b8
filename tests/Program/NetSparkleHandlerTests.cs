/*
 * Runs the manual update check three times against a local DDS server started by DdsStandIn and
 * records the message each run shows: an offer of a newer installer, a note that the running
 * version is newest once only a same-version installer is left, and an error text when the server
 * cannot be reached. The message box service is replaced with a recorder so nothing blocks.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using BluetoothUtility.Core.Interfaces;
using BluetoothUtility.ResourceLibrary.Resources;
using BluetoothUtility.Tests.Support;
using BluetoothUtility.Win.Source;
using DdsBase.Portable;
using Ninject;
using Ninject.Modules;
using Xunit;

namespace BluetoothUtility.Tests.Program
{
    /// <summary>
    /// Tests that share the static DdsProvider are placed in one collection, so xUnit does not run
    /// them in parallel.
    /// </summary>
    [Collection("DdsProvider")]
    public class NetSparkleHandlerTests
    {
        /// <summary>
        /// Records the bodies of the blocking boxes and declines each.
        /// </summary>
        private sealed class RecordingBoxes : NinjectModule, IMessageBoxService
        {
            /// <summary>
            /// Each body shown, in order; the final assertion expects exactly three, one per check.
            /// </summary>
            public readonly List<string> Shown = new List<string>();

            public override void Load()
            {
                // Binds the recorder itself, so the handler shows its messages to this instance.
                Bind<IMessageBoxService>().ToMethod(context => this);
            }

            public MessageBoxResult Display(string title, string content, string confirmButtonString, string declineButtonString = "")
            {
                Shown.Add(content);
                // Declining means an offered installer is never taken up.
                return MessageBoxResult.Decline;
            }

            public MessageBoxResult Display(string title, string content, string confirmButtonString, Action confirmButtonAction) { throw new NotSupportedException(); }

            public MessageBoxResult Display(string title, string content, string confirmButtonString, string declineButtonString, Action confirmButtonAction, Action declineButtonAction) { throw new NotSupportedException(); }

            public void DisplayAsync(string title, string content, string confirmButtonString, string declineButtonString = "") { throw new NotSupportedException(); }

            public void DisplayAsync(string title, string content, string confirmButtonString, Action confirmButtonAction) { throw new NotSupportedException(); }

            public void DisplayAsync(string title, string content, Uri imageLocation) { throw new NotSupportedException(); }

            public void DisplayAsync(string title, string content, Uri imageLocation, string confirmButtonString, Action confirmButtonAction) { throw new NotSupportedException(); }

            public void DisplayAsync(string title, string content, string confirmButtonString, string declineButtonString, Action confirmButtonAction, Action declineButtonAction) { throw new NotSupportedException(); }

            public void CloseMessageBoxes() { throw new NotSupportedException(); }
        }

        private static void PointDdsAt(string baseUrl)
        {
            // DdsProvider is static, so this points every later DDS call at the given base URL.
            DdsProvider.Initialize(new Dictionary<string, string> { { "DDSBase", baseUrl } }, "Bluetooth Utility", new Version(1, 0, 0, 0), Environment.OSVersion.Version);
        }

        [Fact]
        public void TheManualCheckOffersANewerInstallerReportsNoneWhenTheRunningVersionIsNewestAndAnUnreachableServer()
        {
            using (var standIn = DdsStandIn.Start())
            {
                PointDdsAt(standIn.BaseUrl);
                try
                {
                    var boxes = new RecordingBoxes();
                    var kernel = new StandardKernel(new NinjectBindings(), boxes);
                    var updateService = kernel.Get<IManualUpdateService>();
                    // The manual update service and the handler must be the same instance.
                    Assert.Same(kernel.Get<NetSparkleHandler>(), updateService);

                    // the stand-in's appcast offers 3.2.0
                    updateService.PerformManualUpdateCheck();
                    Assert.Equal(MainResource.MAC_19, boxes.Shown.Last());

                    var installers = Path.Combine(standIn.DataFolder, "installers", "win_bluetooth_utility_v1");
                    foreach (var installer in Directory.GetFiles(installers))
                    {
                        File.Delete(installer);
                    }
                    // The running assembly's file version names the only installer left, so the
                    // server has nothing newer to offer.
                    var running = FileVersionInfo.GetVersionInfo(typeof(NetSparkleHandler).Assembly.Location).FileVersion;
                    File.WriteAllText(Path.Combine(installers, "BluetoothUtilitySetup_" + running + ".exe"), "installer");
                    updateService.PerformManualUpdateCheck();
                    Assert.Equal(MainResource.MSG_13_B, boxes.Shown.Last());

                    // Port 1 on the loopback address gives the check a server that cannot be
                    // reached.
                    PointDdsAt("http://127.0.0.1:1");
                    updateService.PerformManualUpdateCheck();
                    Assert.Equal(new[] { MainResource.MAC_19, MainResource.MSG_13_B, MainResource.MSG_06_B }, boxes.Shown);
                }
                finally
                {
                    // Uninitialize in finally so the static provider is not left pointing at the
                    // local server.
                    DdsProvider.Uninitialize();
                }
            }
        }
    }
}
