/*
 * Runs the upgrade.cmd script from a firmware folder on a thread-pool thread, passing "TRUE" or
 * "FALSE" to say whether the BCD version needs updating. It reads the script's output for step
 * counts, percentages, an EEPROM version, device family markers and device-lost messages.
 * ApplyFirmware checks the folder and script and resets the step counters. PerformFirmwareUpdate
 * holds the device with RetainDeviceAction, runs the script, then sleeps so the device can return.
 * Fields filled by the output handler choose the settle time, the failure code and the EEPROM
 * version in the success event. _isRpcDevice and _eepromVersion are not reset between runs on the
 * same instance.
 */
using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Reflection;
using System.Threading;
using DeviceLibrary.Core;
using DeviceLibrary.Core.CustomEventArgs;
using Logger.Core;

namespace DeviceLibrary.Win.FirmwareDrivers
{
    class HidFirmwareDriver : IFirmwareDriver
    {
        private static readonly ILog Logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public event EventHandler<FirmwareUpdateSucceededEventArgs> FirmwareUpdateSucceeded;
        public event EventHandler<FirmwareProgressEventArgs> FirmwareProgressChanged;
        public event EventHandler<FirmwareUpdateFailureEventArgs> FirmwareUpdateFailure;

        /// <summary>
        /// Reset per run. Set by either device-lost output line and read after exit to choose
        /// DeviceLost over FirmwareError.
        /// </summary>
        private bool _lostDevice;

        /// <summary>
        /// Taken from a "TOTAL STEPS=" line. While it is 0, percentages are raised unscaled.
        /// </summary>
        private int _totalSteps;
        /// <summary>
        /// Taken from a "STEP=" line and treated as 1-based when progress is scaled.
        /// </summary>
        private int _currentStep;
        /// <summary>
        /// Parsed from the "EEPROM version:" line and sent with the success event. It stays 0 if
        /// that line never appears and the field was not set by an earlier run.
        /// </summary>
        private int _eepromVersion;

        private readonly string _deviceIdentifier;

        /// <summary>
        /// Set when an output line names PX5, PX7, PI3 or PI4, and selects the 70-second settle
        /// wait instead of 15 seconds.
        /// </summary>
        private bool _isRpcDevice;

        public HidFirmwareDriver(string deviceIdentifier)
        {
            _deviceIdentifier = deviceIdentifier;
        }

        public DeviceIdentifier DeviceIdentifierModel { get; set; }

        public Action<IDeviceIdentifier> ExpectLossOfDeviceAction { private get; set; }

        /// <summary>
        /// Called with true before the script starts and with false after the settle wait, and must
        /// be set before ApplyFirmware.
        /// </summary>
        public Action<IDeviceIdentifier, bool> RetainDeviceAction { private get; set; }

        /// <summary>
        /// Read by MustUpdateBcd to build the script's single argument.
        /// </summary>
        public short BcdVersion { private get; set; }

        void IFirmwareDriver.ApplyFirmware(string path)
        {
            _lostDevice = false;

            // A null, empty or missing folder raises CouldNotFindFile synchronously on the
            // caller's thread, and no work is queued.
            if (string.IsNullOrEmpty(path) || !Directory.Exists(path))
            {
                Logger.ErrorFormat("Directory {0} does not exist", path);
                RaiseFirmwareUpdateFailed(FirmwareUpdateFailureEventArgs.ErrorCodes.CouldNotFindFile);
                return;
            }

            var firmwareFile = string.Format("{0}/upgrade.cmd", path);

            if (!File.Exists(firmwareFile))
            {
                Logger.ErrorFormat("File {0} does not exist", firmwareFile);
                RaiseFirmwareUpdateFailed(FirmwareUpdateFailureEventArgs.ErrorCodes.CouldNotFindFile);
                return;
            }

            // Cleared before the work item is queued, so step data from a previous run cannot
            // scale this run's progress.
            _totalSteps = 0;
            _currentStep = 0;

            // Success and failure events are raised on this thread-pool thread.
            ThreadPool.QueueUserWorkItem(state =>
            {
                var result = PerformFirmwareUpdate(path, firmwareFile);

                if (result == 0)
                {
                    RaiseFirmwareUpdateSucceeded();
                }
                else
                {
                    // The failure code depends on _lostDevice, which only the output handler sets,
                    // from either device-lost message.
                    RaiseFirmwareUpdateFailed(_lostDevice 
                        ? FirmwareUpdateFailureEventArgs.ErrorCodes.DeviceLost
                        : FirmwareUpdateFailureEventArgs.ErrorCodes.FirmwareError);
                }
            });
        }

        private int PerformFirmwareUpdate(string firmwarePath, string firmwareFile)
        {
            // For example, a BcdVersion of 0x0100 passes "TRUE", while 0x0101 or 0 passes "FALSE".
            var mustUpdateBcd = MustUpdateBcd(BcdVersion) ? "TRUE" : "FALSE";

            Logger.InfoFormat("Must update bcd? - [{0}]", mustUpdateBcd);

            var processInfo = new ProcessStartInfo
            {
                CreateNoWindow = true,
                FileName = firmwareFile,
                RedirectStandardError = true,
                RedirectStandardOutput = true,
                UseShellExecute = false,
                WorkingDirectory = firmwarePath,
                Arguments = mustUpdateBcd
            };

            int resultCode;

            Logger.Info("Starting the upgrade process");

            // Called outside the try, so the retain covers both the script run and the settle
            // sleep.
            RetainDeviceAction(DeviceIdentifierModel, true);

            using (var processCmd = Process.Start(processInfo))
            {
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

                    processCmd.BeginOutputReadLine();
                    processCmd.BeginErrorReadLine();

                    try
                    {
                        Logger.Info("Awaiting end of the process...");
                        // The parameterless WaitForExit also waits for the redirected output to be
                        // drained, so _isRpcDevice and _lostDevice are final before they are read.
                        processCmd.WaitForExit();

                        resultCode = processCmd.ExitCode;

                        // The sleep blocks the pool thread, and success is reported only after it
                        // ends. The exit code was already captured before it.
                        if (_isRpcDevice)
                        {
                            Logger.Debug("Sleeping for 70 seconds to allow the device to come back completely");
                            Thread.Sleep(70000);
                        }
                        else
                        {
                            Logger.Debug("Sleeping for 15 seconds to allow the device to come back completely");
                            Thread.Sleep(15000);
                        }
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
                    }
                }
            }

            // Releases the device after the using block, once the settle wait has finished.
            RetainDeviceAction(DeviceIdentifierModel, false);

            return resultCode;
        }

        /// <summary>
        /// The checks are tried in order and only the first match applies, so a line containing '%'
        /// is always handled as progress. Lines that match nothing are just logged.
        /// </summary>
        private void OutputDataReceived(object sender, DataReceivedEventArgs e)
        {
            var data = e.Data;

            if (string.IsNullOrEmpty(data))
            {
                return;
            }

            Logger.InfoFormat("Output: {0}", data);

            if (data.Contains("%"))
            {
                var percentText = data.Substring(0, data.IndexOf("%", StringComparison.Ordinal));
                int progress;

                int.TryParse(percentText, out progress);

                if (progress != 0)
                {
                    if (_totalSteps > 0)
                    {
                        // With 4 total steps each step spans 25. "STEP=3" followed by "40%" gives
                        // stepZero 2, base 50 plus 0.4 × 25 = 10, raising 60. Integer division
                        // with 3 steps gives 33, so the last step at 100% reaches 99.
                        var increments = 100 / _totalSteps;
                        // If a percentage arrives before any STEP= line, the current step is 0 and
                        // it is counted as the first step.
                        var stepZero = Math.Max(_currentStep - 1, 0);

                        var baseProgress = stepZero * increments;

                        var percent = (float)progress / 100;
                        var baseStep = percent * increments;

                        progress = (int)(baseProgress + baseStep);
                    }

                    RaiseFirmwareProgressChanged(progress);
                }
            }
            else if (data.Contains("TOTAL STEPS="))
            {
                // Takes the text after the first '=', so "TOTAL STEPS=4" gives 4. Text that does
                // not parse changes nothing.
                var totalSteps = data.Substring(data.IndexOf("=", StringComparison.Ordinal) + 1);
                int steps;

                if (int.TryParse(totalSteps, out steps))
                {
                    _totalSteps = steps;
                    return;
                }
            }
            else if (data.Contains("STEP="))
            {
                // "STEP=2" sets the current step to 2. A line that fails to parse is ignored apart
                // from logging.
                var currentSteps = data.Substring(data.IndexOf("=", StringComparison.Ordinal) + 1);
                int steps;

                if (int.TryParse(currentSteps, out steps))
                {
                    _currentStep = steps;
                    return;
                }
            }
            else if (data.Contains("EEPROM version:"))
            {
                // Takes the text after the last colon, up to the last ')' if there is one after
                // it; non-numeric text is stored as version 0.
                var versionStart = data.LastIndexOf(':') + 1;
                // For example, "EEPROM version: 12)" gives " 12", trimmed to 12. Without a later
                // ')' the text runs to the end of the line.
                var versionEnd = data.LastIndexOf(')') < versionStart ? data.Length : data.LastIndexOf(')');

                var versionLength = versionEnd - versionStart;
                var versionText = data.Substring(versionStart, versionLength).Trim();

                int version;

                if (!int.TryParse(versionText, out version))
                {
                    version = 0;
                }

                _eepromVersion = version;

                Logger.Debug(string.Format("Found eeprom version of {0}", _eepromVersion));
                return;
            }
            else if(data.Contains("PX5") || data.Contains("PX7") || data.Contains("PI3") || data.Contains("PI4"))
            {
                _isRpcDevice = true;
                return;
            }
            else if (string.Equals(data, "Error running upgrade command: Failed to get feature information (GetStatus)",
                StringComparison.OrdinalIgnoreCase))
            {
                Logger.Info("OutputDataReceived - Believe device lost");
                _lostDevice = true;
                return;
            }
            else if (data.Contains("Failed to connect to device"))
            {
                Logger.Info("OutputDataReceived - Believe device lost");
                _lostDevice = true;
                return;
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

        /// <summary>
        /// The comparison is signed, so a short with its high bit set, such as 0x8000, is negative
        /// and returns true.
        /// </summary>
        private bool MustUpdateBcd(short bcdVersion)
        {
            if (bcdVersion == 0)
            {
                return false;
            }

            return bcdVersion < 0x0101;
        }

        private void RaiseFirmwareUpdateSucceeded()
        {
            if (FirmwareUpdateSucceeded != null)
            {
                // Carries _eepromVersion, which may be 0 or a value left from an earlier run when
                // no version line was seen.
                FirmwareUpdateSucceeded(this, new FirmwareUpdateSucceededEventArgs { EepromVersion = _eepromVersion });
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
