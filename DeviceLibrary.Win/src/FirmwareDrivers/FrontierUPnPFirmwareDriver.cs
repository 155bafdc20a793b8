/*
 * Runs a device-side software update over UPnP rather than from local files. It asks the device
 * for its update state, starts the update when one is available, and polls the reported progress.
 * Readings from two device phases are folded into a single 0 to 100 scale. Success means the same
 * device reappears on UPnP discovery. ApplyFirmware branches on the state in a task continuation.
 * BeginFirmwareProcess then blocks that thread, sharing _deviceFound with InterfaceDiscovered,
 * which runs on the discoverer's thread through a static event. FirmwareCompletionHandler turns
 * the final flags into a success or failure event.
 */
using System;
using System.Reflection;
using DeviceLibrary.Core;
using DeviceLibrary.Core.CustomEventArgs;
using DeviceLibrary.Win.DeviceInterfaceDiscoverer;
using DeviceLibrary.Win.UPnP;
using Logger.Core;
using System.Threading;
using System.Threading.Tasks;

namespace DeviceLibrary.Win.FirmwareDrivers
{
    class FrontierUPnPFirmwareDriver : IFirmwareDriver
    {
        private static readonly ILog Logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public event EventHandler<FirmwareUpdateSucceededEventArgs> FirmwareUpdateSucceeded;
        public event EventHandler<FirmwareProgressEventArgs> FirmwareProgressChanged;
        public event EventHandler<FirmwareUpdateFailureEventArgs> FirmwareUpdateFailure;

        /// <summary>
        /// Cast to FrontierUPnPInteraction in ApplyFirmware, so any other implementation throws
        /// InvalidCastException on the caller's thread.
        /// </summary>
        private readonly IUPnPInteraction _upnpInteraction;
        private readonly string _deviceIdentifier;
        /// <summary>
        /// Written by InterfaceDiscovered on the discovery thread and read by the polling loop;
        /// volatile keeps the loop seeing the latest value.
        /// </summary>
        private volatile bool _deviceFound;
        /// <summary>
        /// Becomes true on the first nonzero progress reading. On failure, it chooses FirmwareError
        /// over CouldNotFindFile.
        /// </summary>
        private bool _progressDetected;

        public FrontierUPnPFirmwareDriver(string deviceIdentifier, IUPnPInteraction upnpInteraction)
        {
            _deviceIdentifier = deviceIdentifier;
            _upnpInteraction = upnpInteraction;
        }

        void IFirmwareDriver.ApplyFirmware(string path)
        {
            var frontierInteraction = (FrontierUPnPInteraction)_upnpInteraction;

            // The continuation runs whether GetIsuState returned or threw, so the exception is
            // checked before Result is read.
            Task.Run(() =>
            {
                return frontierInteraction.GetIsuState();
            }).ContinueWith(isuState =>
            {
                // When the antecedent faulted, this holds the AggregateException; reading Result
                // in that case would throw again.
                var exception = isuState.Exception;

                if (exception == null)
                {
                    var state = isuState.Result;
                    Logger.InfoFormat("Isu state received - {0}", state);
                    switch (state)
                    {
                        // Re-queries by starting a whole new ApplyFirmware task chain, repeating
                        // until the device reports another state.
                        case FrontierUPnPInteraction.IsuReturnStates.CheckInProgess:
                            ((IFirmwareDriver)this).ApplyFirmware(path);
                            break;
                        // Idle, no update and a failed check are all reported to callers as
                        // CouldNotFindFile.
                        case FrontierUPnPInteraction.IsuReturnStates.Idle:
                        case FrontierUPnPInteraction.IsuReturnStates.UpdateNotAvailable:
                        case FrontierUPnPInteraction.IsuReturnStates.CheckFailed:
                            RaiseFirmwareUpdateFailed(FirmwareUpdateFailureEventArgs.ErrorCodes.CouldNotFindFile);
                            break;
                        case FrontierUPnPInteraction.IsuReturnStates.UpdateAvailable:
                            BeginFirmwareProcess(frontierInteraction);
                            break;
                        // Any other state raises no event at all.
                        default:
                            break;
                    }
                }
                else
                {
                    Logger.ErrorFormat("Exception occurred during getting isu state - {0}", exception);
                    RaiseFirmwareUpdateFailed(FirmwareUpdateFailureEventArgs.ErrorCodes.CouldNotFindFile);
                }
            });
        }

        /// <summary>
        /// Blocks its thread until the device reappears on discovery, polling fails or about five
        /// minutes pass after the last progress step; this is the only place a result is raised.
        /// </summary>
        private void BeginFirmwareProcess(FrontierUPnPInteraction interaction)
        {
            // Runs on the continuation thread, so the events raised below come from that thread.
            interaction.StartIsuUpdate();

            var oldProgress = 0;
            var errorProduced = false;
            var rediscoveryWaits = 0;

            // Cleared before subscribing, so a result from an earlier run cannot end this one.
            _deviceFound = false;
            _progressDetected = false;

            // Static event, so discoveries from any discoverer instance reach this driver until it
            // unsubscribes below.
            UPnPDeviceInterfaceDiscoverer.GlobalDidDiscoverDevice += InterfaceDiscovered;

            // After progress reaches 100 the outer loop waits in 500 ms steps until discovery sets
            // _deviceFound, and gives up after 600 steps.
            while (!_deviceFound && !errorProduced)
            {
                if (oldProgress == 100)
                {
                    // 600 waits of 500 ms each give 300 seconds.
                    errorProduced = ++rediscoveryWaits >= 600;
                    Thread.Sleep(500);
                    continue;
                }

                // Counters reset on every pass of the outer loop, including after a first phase
                // ends at 100.
                var progress = 0;
                var previousReading = 0;
                var attemptTimes = 0;
                var sameProgressCount = 0;

                while (progress != 100)
                {
                    if (_deviceFound)
                    {
                        break;
                    }

                    // A non-numeric reading sets progress to 0 and retries at once, without
                    // sleeping. attemptTimes is reset only when a changed mapped value is raised,
                    // so the three failures need not be consecutive.
                    if (!int.TryParse(interaction.GetIsuProgress(), out progress))
                    {
                        attemptTimes++;
                        Logger.ErrorFormat("Error calling GetNode occurred - Attempts now at [{0}]", attemptTimes);

                        if (attemptTimes == 3)
                        {
                            errorProduced = true;
                            break;
                        }

                        continue;
                    }

                    // Leading zero readings count too, because previousReading starts at 0. 100
                    // identical readings, each followed by a 500 ms sleep, give up after about 50
                    // seconds.
                    if (previousReading == progress)
                    {
                        sameProgressCount++;

                        if (sameProgressCount >= 100)
                        {
                            Logger.ErrorFormat("Seen [{0}] same progress values, producing error", sameProgressCount);
                            errorProduced = true;

                            break;
                        }

                        Thread.Sleep(500);
                    }

                    // oldProgress equals exactly 50 only straight after a phase change, or when a
                    // second-phase reading of 1 maps to 50. In that state a reading of 100 ends
                    // the pass without raising anything.
                    if (oldProgress == 50 && progress == 100)
                    {
                        break;
                    }

                    // A drop in the raw reading during the first half marks the start of the
                    // device's second phase.
                    if (previousReading > progress && oldProgress < 50)
                    {
                        oldProgress = 50;
                    }

                    previousReading = progress;

                    // Zero readings skip mapping and leave sameProgressCount unchanged.
                    if (progress == 0)
                    {
                        continue;
                    }

                    sameProgressCount = 0;

                    if (!_progressDetected)
                    {
                        _progressDetected = true;
                    }

                    var incrOldProgress = oldProgress;

                    // First-phase readings map to half their value, and second-phase readings to
                    // 50 plus half. For example, 60 gives 30; after a drop, 10 gives 55 and 100
                    // gives 100, which ends both loops through the 100 check.
                    oldProgress = oldProgress < 50 ? progress/2 : 50 + (progress/2);

                    // Readings that map to the same value raise nothing. For example, 60 and 61
                    // both give 30.
                    if (incrOldProgress == oldProgress)
                    {
                        continue;
                    }

                    attemptTimes = 0;

                    RaiseFirmwareProgressChanged(oldProgress);
                }


            }

            // Unsubscribing here stops later discoveries from reaching this driver.
            UPnPDeviceInterfaceDiscoverer.GlobalDidDiscoverDevice -= InterfaceDiscovered;

            FirmwareCompletionHandler(_deviceFound);
        }

        /// <summary>
        /// Runs on the discoverer's thread and compares each discovered identifier with the one
        /// given at construction; only a match sets the flag.
        /// </summary>
        private void InterfaceDiscovered(object sender, InterfaceFoundEventArgs e)
        {
            if (e.DeviceIdentifier.IsEqual(_deviceIdentifier))
            {
                Logger.InfoFormat("Identical device found");
                _deviceFound = true;
            }
        }

        private void FirmwareCompletionHandler(bool state)
        {
            Logger.InfoFormat("Firmware completion handler fired - state [{0}]", state);

            // True only when the device was rediscovered. Errors and timeouts take the failure
            // branch.
            if (state)
            {
                RaiseFirmwareUpdateSucceeded();
            }
            else
            {
                // Failing before any progress is seen is reported as CouldNotFindFile rather than
                // FirmwareError.
                RaiseFirmwareUpdateFailed(_progressDetected ? FirmwareUpdateFailureEventArgs.ErrorCodes.FirmwareError : FirmwareUpdateFailureEventArgs.ErrorCodes.CouldNotFindFile);
            }
        }

        private void RaiseFirmwareUpdateSucceeded()
        {
            if (FirmwareUpdateSucceeded != null)
            {
                FirmwareUpdateSucceeded(this, new FirmwareUpdateSucceededEventArgs());
            }
        }

        private void RaiseFirmwareProgressChanged(int progress)
        {
            // Progress values range from 1 to 100 after mapping, and are raised only when they
            // change.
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
