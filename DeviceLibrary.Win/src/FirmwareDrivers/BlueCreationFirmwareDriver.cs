/*
 * Runs the upgrade.cmd script from a firmware folder as a hidden child process on a background
 * task. It watches the script's output for percentage progress and a known device-lost message,
 * then reports the outcome through three events. ApplyFirmware checks the folder and script on the
 * caller's thread and fails at once if either is missing. Otherwise PerformFirmwareUpdate runs the
 * script and returns its exit code. During the run, the output handler raises progress and sets
 * _lostDevice, which picks the failure code afterwards. RetainDeviceAction,
 * ExpectLossOfDeviceAction and DeviceIdentifierModel must be set before ApplyFirmware, because the
 * delegates are invoked without a null check.
 */
using System.Diagnostics;
using Logger.Core;
using System;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using DeviceLibrary.Core;
using DeviceLibrary.Core.CustomEventArgs;

namespace DeviceLibrary.Win.FirmwareDrivers
{
    class BlueCreationFirmwareDriver : IFirmwareDriver
    {
        private static readonly ILog Logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public event EventHandler<FirmwareUpdateSucceededEventArgs> FirmwareUpdateSucceeded;
        public event EventHandler<FirmwareProgressEventArgs> FirmwareProgressChanged;
        public event EventHandler<FirmwareUpdateFailureEventArgs> FirmwareUpdateFailure;

        /// <summary>
        /// Reset at the start of each ApplyFirmware call. Set on the output reader thread when the
        /// GetStatus failure line appears, and read after the process exits to report DeviceLost
        /// instead of FirmwareError.
        /// </summary>
        private bool _lostDevice;

        private readonly string _deviceIdentifier;

        /// <summary>
        /// Invoked once with DeviceIdentifierModel in the finally block, after the retain flag is
        /// cleared, so it runs even when waiting on the process threw.
        /// </summary>
        public Action<IDeviceIdentifier> ExpectLossOfDeviceAction { private get; set; }

        /// <summary>
        /// Called with true just before waiting on the script and with false once it ends.
        /// </summary>
        public Action<IDeviceIdentifier, bool> RetainDeviceAction { private get; set; }

        public BlueCreationFirmwareDriver(string deviceIdentifier)
        {
            _deviceIdentifier = deviceIdentifier;
        }

        public DeviceIdentifier DeviceIdentifierModel { get; set; }

        void IFirmwareDriver.ApplyFirmware(string path)
        {
            _lostDevice = false;

            // A null, empty or missing folder raises CouldNotFindFile synchronously on the
            // caller's thread, and no background task is started.
            if (string.IsNullOrEmpty(path) || !Directory.Exists(path))
            {
                Logger.ErrorFormat("Directory {0} does not exist", path);
                RaiseFirmwareUpdateFailed(FirmwareUpdateFailureEventArgs.ErrorCodes.CouldNotFindFile);
                return;
            }

            // The separator is a forward slash. For example, "C:\fw" gives "C:\fw/upgrade.cmd", a
            // mixed form that Windows file APIs accept.
            var firmwareFile = string.Format("{0}/upgrade.cmd", path);

            if (!File.Exists(firmwareFile))
            {
                Logger.ErrorFormat("File {0} does not exist", firmwareFile);
                RaiseFirmwareUpdateFailed(FirmwareUpdateFailureEventArgs.ErrorCodes.CouldNotFindFile);
                return;
            }

            // Success and failure events are raised from a thread-pool thread, not the caller's
            // thread.
            Task.Run(() =>
            {
                var result = PerformFirmwareUpdate(path, firmwareFile);

                // Only exit code 0 counts as success. The -1 used for a null process or a caught
                // exception lands in the failure branch.
                if (result == 0)
                {
                    RaiseFirmwareUpdateSucceeded();
                }
                else
                {
                    RaiseFirmwareUpdateFailed(_lostDevice
                        ? FirmwareUpdateFailureEventArgs.ErrorCodes.DeviceLost
                        : FirmwareUpdateFailureEventArgs.ErrorCodes.FirmwareError);
                }
            });
        }

        private int PerformFirmwareUpdate(string firmwarePath, string firmwareFile)
        {
            // UseShellExecute must be false for stream redirection to work. CreateNoWindow keeps
            // the script's console hidden.
            var processInfo = new ProcessStartInfo
            {
                CreateNoWindow = true,
                FileName = firmwareFile,
                RedirectStandardError = true,
                RedirectStandardOutput = true,
                UseShellExecute = false,
                WorkingDirectory = firmwarePath
            };

            int resultCode;

            Logger.Info("Starting the upgrade process");

            using (var processCmd = Process.Start(processInfo))
            {
                // Process.Start can return null without throwing; that case is reported as -1.
                if (processCmd == null)
                {
                    Logger.Error("processCmd is null");
                    resultCode = -1;
                }
                else
                {
                    processCmd.EnableRaisingEvents = true;
                    processCmd.OutputDataReceived += OutputDataReceived;
                    processCmd.ErrorDataReceived += OnErrorDataReceived;

                    // Handlers are attached before asynchronous reading begins, so no early output
                    // line is missed.
                    processCmd.BeginOutputReadLine();
                    processCmd.BeginErrorReadLine();

                    try
                    {
                        Logger.Info("Awaiting end of the process...");
                        // Sits inside the try, so an exception from the delegate is logged as a -1
                        // result and the finally block still releases the device.
                        RetainDeviceAction(DeviceIdentifierModel, true);
                        // The parameterless WaitForExit has no timeout. It also waits for the
                        // redirected streams to be drained, so _lostDevice is settled before the
                        // caller reads it.
                        processCmd.WaitForExit();

                        resultCode = processCmd.ExitCode;
                    }
                    catch (Exception exception)
                    {
                        Logger.ErrorFormat("Exception occured in firmware update {0}", exception);
                        resultCode = -1;
                    }
                    finally
                    {
                        processCmd.OutputDataReceived -= OutputDataReceived;
                        processCmd.ErrorDataReceived -= OnErrorDataReceived;
                        RetainDeviceAction(DeviceIdentifierModel, false);
                        ExpectLossOfDeviceAction(DeviceIdentifierModel);
                    }
                }
            }

            return resultCode;
        }

        /// <summary>
        /// Progress is the text before the first '%', parsed as an integer. "45%" raises 45, while
        /// "Progress 45%" fails to parse, leaves 0 and raises nothing. A reading of exactly 0 is
        /// never raised either.
        /// </summary>
        private void OutputDataReceived(object sender, DataReceivedEventArgs e)
        {
            var data = e.Data;

            if (string.IsNullOrEmpty(data))
            {
                return;
            }

            Logger.InfoFormat("Output: {0}", data);

            if(data.Contains("%"))
            {
                var percentText = data.Substring(0, data.IndexOf("%", StringComparison.Ordinal));
                int progress;

                int.TryParse(percentText, out progress);

                if (progress != 0)
                {
                    RaiseFirmwareProgressChanged(progress);
                }
            }
            else if(string.Equals(data, "Error running upgrade command: Failed to get feature information (GetStatus)", StringComparison.OrdinalIgnoreCase))
            {
                Logger.Info("OutputDataReceived - Believe device lost");
                _lostDevice = true;
            }

            
        }

        /// <summary>
        /// Standard error lines are only logged and never affect the result or the failure code.
        /// </summary>
        private void OnErrorDataReceived(object sender, DataReceivedEventArgs e)
        {
            var data = e.Data;

            if (string.IsNullOrEmpty(data))
            {
                return;
            }

            Logger.InfoFormat("Error: {0}", data);
        }

        private void RaiseFirmwareUpdateSucceeded()
        {
            // The null check skips raising when no handler is attached. Handlers may run on the
            // process reader thread or the background task.
            if (FirmwareUpdateSucceeded != null)
            {
                FirmwareUpdateSucceeded(this, new FirmwareUpdateSucceededEventArgs());
            }
        }

        private void RaiseFirmwareProgressChanged(int progress)
        {
            if (FirmwareProgressChanged != null)
            {
                FirmwareProgressChanged(this, new FirmwareProgressEventArgs(progress));
            }
        }

        private void RaiseFirmwareUpdateFailed(FirmwareUpdateFailureEventArgs.ErrorCodes errorCode)
        {
            if (FirmwareUpdateFailure != null)
            {
                FirmwareUpdateFailure(this, new FirmwareUpdateFailureEventArgs(errorCode));
            }
        }
    }
}
