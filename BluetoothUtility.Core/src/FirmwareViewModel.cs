namespace BluetoothUtility.Core
{
    using System;
    using System.Diagnostics;
    using System.Net.Http;
    using System.Threading;
    using System.Threading.Tasks;
    using DeviceLibrary.Core;
    using DeviceLibrary.Core.CustomEventArgs;
    using DeviceLibrary.Core.DeviceInterfaces;
    using DdsBase.Portable;
    using GalaSoft.MvvmLight;
    using GalaSoft.MvvmLight.Command;
    using GalaSoft.MvvmLight.Messaging;
    using Interfaces;
    using Logger.Core;
    using ResourceLibrary;
    using ResourceLibrary.Resources;
    using Source;
    using SpeakerInformationManager.Core;
    using SpeakerInformationManager.Core.Interfaces;

    /// <summary>
    /// Implements ITabView so the tab host can ask whether leaving this tab is allowed, and
    /// IPresentation with an UpdateView that does nothing.
    /// </summary>
    public class FirmwareViewModel : ViewModelBase, ITabView, IPresentation
    {
        private static readonly ILog Log = LogManager.GetLogger<FirmwareViewModel>();
        /// <summary>
        /// Thirty seconds, used only when FirmwareDownloadFailure is raised with a sender that is
        /// not a speaker info package.
        /// </summary>
        private const int TimeoutDelay = 30000;
        /// <summary>
        /// Five minutes, started when a download completes; DeviceFoundInDfu closes it once a
        /// firmware interface appears, otherwise DfuTimerOnTimerFinished shows the error box.
        /// </summary>
        private const int DriverTimeoutDelay = 300000;
        /// <summary>
        /// T7Pid and T7DfuPid only choose which warning text the constructor shows.
        /// </summary>
        private const byte T7Pid = 11;
        private const byte T7DfuPid = 12;
        /// <summary>
        /// The three Px product ids are matched by IsDevicePx; PxPid alone is also checked after a
        /// successful flash, and PxPid and PxDfuPid decide the power-on wait in
        /// DeviceFoundAfterUpdate.
        /// </summary>
        private const byte PxPid = 33;
        private const byte PxDfuPid = 34;
        private const byte PxFtmPid = 35;
        /// <summary>
        /// Poll interval in milliseconds for every wait loop that checks the Cypress version or the
        /// sleep state.
        /// </summary>
        private const int CypressVersionCheckDelay = 1000;
        /// <summary>
        /// Error codes matched in FirmwareDownloadFailure to choose the dialog;
        /// ErrorCodeDownloadUnsuccessful is also raised by FirmwareUpdateSucceeded when the Px
        /// version check does not match.
        /// </summary>
        private const int ErrorCodeNotConnected = 201;
        private const int ErrorCodeDownloadUnsuccessful = 301;

        /// <summary>
        /// Not readonly because DeviceFoundInDfu replaces it with the device instance that comes
        /// back in firmware mode.
        /// </summary>
        private IDevice _device;
        private readonly IMessageBoxService _boxService;
        private readonly IPowerService _powerService;
        private readonly ISpeakerInfoService _simService;
        private readonly IManualUpdateService _updateService;
        private readonly IHttpClient _httpClient;
        private readonly IEjectHandler _ejectHandler;
        private readonly IApplicationConfig _appConfig;
        private readonly IDeviceLibraryService _libraryService;

        /// <summary>
        /// Set only in DeviceFoundInDfu; its events drive the 20–100 part of the progress bar.
        /// </summary>
        private IFirmwareDriver _driver;
        /// <summary>
        /// Created fresh on each download completion, or on a failure whose sender is not a
        /// package; DeviceFoundInDfu, DfuTimerOnTimerFinished and Cleanup close it.
        /// </summary>
        private ITimer _dfuTimer;

        /// <summary>
        /// Returned by ITabView.SwitchTabAllowed; AllowNavigationEvents clears it for the length of
        /// a download and flash, and the screen builders set it again.
        /// </summary>
        private bool _switchTabAllowed;
        private bool _startedLongTimer;
        private bool _firmwareProgressScreen;
        private bool _firmwareUpToDate;
        private string _titleText;
        private string _leftText;
        private string _rightText;
        private string _termsConditionsText;
        private RelayCommand _displayWhatsNewCommand;
        private RelayCommand _updateCommand;
        private string _updatingDeviceText;

        /// <summary>
        /// Progress is one 0–100 value: the download fills 0–20 and the firmware driver fills
        /// 20–100.
        /// </summary>
        private double _firmwareCurrentProgress;
        private string _firmwareStatusText;
        private string _firmwareProgressText;

        /// <summary>
        /// Written in FirmwareDownloadCompleted before DeviceFoundInDfu can run, which passes it to
        /// ApplyFirmware.
        /// </summary>
        private string _fileLocation;
        /// <summary>
        /// True only after ForceUpdate(false); then a completed download skips EnterFirmwareMode
        /// and calls DeviceFoundInDfu directly with the current device.
        /// </summary>
        private bool _forcedUpdateDevice;
        /// <summary>
        /// Chooses which status-text table UpdateProgressText uses, so it is set before any
        /// progress value is written.
        /// </summary>
        private bool _firmwarePxUpdate;

        /// <summary>
        /// One source is shared by whichever wait loop is running; cancelling it ends the loop, and
        /// Cleanup cancels it so a pending delay throws and the loop returns.
        /// </summary>
        private CancellationTokenSource _tokenSource;

        /// <summary>
        /// Read once here and reused in FirmwareUpdateSucceeded to compare the flashed version with
        /// the package's firmware metadata.
        /// </summary>
        private ISpeakerInfoPackage _package;

        public FirmwareViewModel(IDevice device, IMessageBoxService boxService,
            IPowerService powerService, ISpeakerInfoService simService,
            IManualUpdateService updateService, IHttpClient httpClient, IDdsProvider ddsProvider,
            IEjectHandler ejectHandler, IApplicationConfig appConfig,
            IDeviceLibraryService libraryService)
        {
            Log.Debug("Instantiating");
            _device = device;
            _boxService = boxService;
            _powerService = powerService;
            _simService = simService;
            _updateService = updateService;
            _httpClient = httpClient;
            _ejectHandler = ejectHandler;
            _appConfig = appConfig;
            _libraryService = libraryService;

            // All setup below depends on a package for this device; with none, every text stays
            // null and no commands are created, so the view has nothing to bind to.
            _package = _device.GetPackage(simService);

            if (_package != null)
            {
                // Either interface may be absent; the info interface is present only when the
                // device has answered, which decides between the normal screens and a forced
                // update.
                var infoInterface = _device.BestInterfaceForProtocol<IInfoDeviceInterface>();
                var usbInterface = _device.BestInterfaceForProtocol<IUsbDeviceInterface>();

                // Checked first, so a chip stuck in bootloader mode forces an update even when the
                // info interface could report a version. The 600 ms delay is not awaited, so the
                // constructor returns before ForceUpdate runs; passing true leaves
                // _forcedUpdateDevice false.
                if (CypressNeedsUpdating(_device))
                {
                    Task.Delay(600).ContinueWith(task => ForceUpdate(true));

                }
                else if (infoInterface != null)
                {
                    // device has responded - can check version
                    if (usbInterface != null)
                    {
                        // With no USB interface FirmwareWarning stays null; any product id other
                        // than the two T7 ids gets the second text.
                        if (usbInterface.ProductId == T7Pid || usbInterface.ProductId == T7DfuPid)
                        {
                            FirmwareWarning = MainResource.FMW_003_09;
                        }
                        else
                        {
                            FirmwareWarning = MainResource.FMW_003_10;
                        }
                    }

                    // The screen builders also set _switchTabAllowed and FirmwareProgressScreen;
                    // the lines after this reset the progress bar so a fresh screen starts at 0%.
                    if (_package.IsNewerFirmwareAvailable(infoInterface.FirmwareVersion))
                    {
                        // update required
                        DisplayUpdateRequiredScreen(ParseDisplayFirmwareVersion(infoInterface.FirmwareVersion), _package.GetLatestFirmwareVersion(infoInterface.FirmwareVersion));
                    }
                    else
                    {
                        // The version is shortened for display here, and
                        // DisplayFirmwareUpToDateScreen prefixes it with "v".
                        DisplayFirmwareUpToDateScreen(ParseDisplayFirmwareVersion(infoInterface.FirmwareVersion));
                    }
                    _switchTabAllowed = true;
                    FirmwareProgressScreen = false;
                    FirmwareCurrentProgress = 0;
                }
                else
                {
                    // device hasn't responded - time to update
                    Task.Delay(600).ContinueWith(task => ForceUpdate(false));
                }

                // Set on every path, including the forced ones, so the progress screen has its
                // device line when ForceUpdate shows it.
                UpdatingDeviceText = String.Format(MainResource.FMW_003_01, _package.SpeakerType);
                // Series metadata may be missing; it becomes an empty string before URI escaping,
                // so the support link is built with an empty model value instead of failing.
                var series = _package.MetadataForKey("series");
                TermsConditionsText = string.Format(MainResource.FMW_002_06, ddsProvider.GetDdsBase().GetSupportUrl("terms", new System.Collections.Generic.Dictionary<string, string>() { {"model", Uri.EscapeUriString(series??"")}}));
            }
        }

        /// <summary>
        /// Returns true in two cases only: the Cypress version string contains "255" and the
        /// Cypress chip reports bootloader mode, or it does not contain "255" and the capsense chip
        /// reports bootloader mode. A "255" version with the Cypress chip out of bootloader returns
        /// false without asking the capsense chip. No Cypress interface also gives false.
        /// </summary>
        private bool CypressNeedsUpdating(IDevice device)
        {
            var cypressInterface = device.BestInterfaceForProtocol<ICypressDeviceInterface>();
            if (cypressInterface != null)
            {
                bool checkCapsense = false;

                if (cypressInterface.CypressFirmwareVersion.Contains("255"))
                {
                    if (cypressInterface.IsCypressInBootloader())
                    {
                        Log.Info("Cypress chip stuck in bootloader mode");
                        return true;
                    }
                }
                else
                {
                    checkCapsense = true;
                }

                if (checkCapsense && cypressInterface.IsCapsenseInBootloader())
                {
                    Log.Info("Capsense chip stuck in bootloader mode");
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Switches the view between the version summary and the progress display; set true when a
        /// download starts and false by the screen builders.
        /// </summary>
        public bool FirmwareProgressScreen
        {
            get { return _firmwareProgressScreen; }
            private set
            {
                _firmwareProgressScreen = value;
                RaisePropertyChanged("FirmwareProgressScreen");
            }
        }

        /// <summary>
        /// The only property with a public setter apart from TermsConditionsText; its backing field
        /// is declared further down.
        /// </summary>
        public string FirmwareWarning
        {
            get { return _firmwareWarning; }
            set
            {
                _firmwareWarning = value;
                RaisePropertyChanged("FirmwareWarning");
            }
        }

        public bool FirmwareUpToDate
        {
            get { return _firmwareUpToDate; }
            private set
            {
                _firmwareUpToDate = value;
                RaisePropertyChanged("FirmwareUpToDate");
            }
        }

        public string TitleText
        {
            get { return _titleText; }
            private set
            {
                _titleText = value;
                RaisePropertyChanged("TitleText");
            }
        }

        public string LeftText
        {
            get { return _leftText; }
            private set
            {
                _leftText = value;
                RaisePropertyChanged("LeftText");
            }
        }

        public string RightText
        {
            get { return _rightText; }
            private set
            {
                _rightText = value;
                RaisePropertyChanged("RightText");
            }
        }

        public string TermsConditionsText
        {
            get { return _termsConditionsText; }
            set
            {
                _termsConditionsText = value;
                RaisePropertyChanged("TermsConditionsText");
            }
        }

        public RelayCommand DisplayWhatsNewCommand
        {
            get { return _displayWhatsNewCommand; }
            private set
            {
                _displayWhatsNewCommand = value;
                RaisePropertyChanged("DisplayWhatsNewCommand");
            }
        }

        public RelayCommand UpdateCommand
        {
            get { return _updateCommand; }
            private set
            {
                _updateCommand = value;
                RaisePropertyChanged("UpdateCommand");
            }
        }

        public string UpdatingDeviceText
        {
            get { return _updatingDeviceText; }
            private set
            {
                _updatingDeviceText = value;
                RaisePropertyChanged("UpdatingDeviceText");
            }
        }

        private string _firmwareWarning;

        public string FirmwareStatusText
        {
            get { return _firmwareStatusText; }
            private set
            {
                _firmwareStatusText = value;
                RaisePropertyChanged("FirmwareStatusText");
            }
        }

        public string FirmwareProgressText
        {
            get { return _firmwareProgressText; }
            private set
            {
                _firmwareProgressText = value;
                RaisePropertyChanged("FirmwareProgressText");
            }
        }

        /// <summary>
        /// Negative values are clamped to 0, so -5 becomes 0. The progress and status texts are
        /// recomputed before the change is raised, so bindings never see a new value with old text.
        /// </summary>
        public double FirmwareCurrentProgress
        {
            get { return _firmwareCurrentProgress; }
            private set
            {
                _firmwareCurrentProgress = value < 0 ? 0 : value;
                UpdateProgressText(_firmwareCurrentProgress);
                RaisePropertyChanged("FirmwareCurrentProgress");
            }
        }

        /// <summary>
        /// Null or empty gives an empty string. A version with no dot whose length is not 5 becomes
        /// its first character, a dot and the next three characters, so "1234" gives "1.234" and
        /// "12345678" also gives "1.234". Anything with a dot, or exactly five characters long, is
        /// returned unchanged. Because "1.234" contains a dot, running it through again leaves it
        /// as is, which matters since DisplayUpdateRequiredScreen parses values the callers have
        /// already parsed.
        /// </summary>
        private string ParseDisplayFirmwareVersion(string fullFirmwareVersion)
        {
            if (!string.IsNullOrEmpty(fullFirmwareVersion))
            {
                if (!fullFirmwareVersion.Contains(".") && fullFirmwareVersion.Length != 5)
                {
                    return fullFirmwareVersion.Substring(0, 1) + "." + fullFirmwareVersion.Substring(1, 3);
                }
                else
                {
                    return fullFirmwareVersion;
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// Only the texts and flags change here; the commands keep whatever
        /// DisplayUpdateRequiredScreen last assigned.
        /// </summary>
        private void DisplayFirmwareUpToDateScreen(string currentFirmwareVersion)
        {
            _switchTabAllowed = true;
            FirmwareProgressScreen = false;

            FirmwareUpToDate = true;
            TitleText = MainResource.FMW_001_01;
            LeftText = MainResource.DEV_001_03;
            RightText = String.Format("v{0}", currentFirmwareVersion);
        }

        /// <summary>
        /// New RelayCommand instances are created on every call, so each return to this screen
        /// replaces the bound commands.
        /// </summary>
        private void DisplayUpdateRequiredScreen(string currentFirmwareVersion, string latestFirmwareVersion)
        {
            _switchTabAllowed = true;
            FirmwareProgressScreen = false;

            FirmwareUpToDate = false;
            TitleText = MainResource.FMW_002_01;
            LeftText = String.Format(MainResource.FMW_002_02, ParseDisplayFirmwareVersion(currentFirmwareVersion));
            RightText = String.Format(MainResource.FMW_002_03, ParseDisplayFirmwareVersion(latestFirmwareVersion));

            DisplayWhatsNewCommand = new RelayCommand(DisplayWhatsNew);
            UpdateCommand = new RelayCommand(Update);
        }

        /// <summary>
        /// async void, started from DisplayWhatsNewCommand. It re-reads the package for the current
        /// device and loops until the notes are shown or the user declines a retry.
        /// </summary>
        private async void DisplayWhatsNew()
        {
            Log.Debug("Clicked: Whats new");

            var infoInterface = _device.BestInterfaceForProtocol<IInfoDeviceInterface>();
            if (infoInterface != null)
            {
                var package = _device.GetPackage(_simService);

                // The query suffix is appended to whatever the metadata returns; with null
                // metadata, string concatenation leaves only the suffix.
                var releaseNotesUrl = package.FirmwareMetadataForKey("release_notes", infoInterface.FirmwareVersion) + "&plainText=true&";

                Log.DebugFormat("Release notes url - [{0}]", releaseNotesUrl);

                bool error;
                do
                {
                    error = false;
                    try
                    {
                        // The response is disposed at the end of each attempt, including failed
                        // ones, before the retry prompt appears.
                        using (var response = await _httpClient.GetAsync(releaseNotesUrl))
                        {
                            if (response.IsSuccessStatusCode)
                            {
                                Log.Info("Successfully got response for Whats New notes");
                                var content = await response.Content.ReadAsStringAsync();
                                // The body is shown as plain text because the URL asks for it;
                                // error stays false, so the loop ends after this box.
                                _boxService.Display(MainResource.FMW_002_05, content, MainResource.BTN_03, "");
                            }
                            else
                            {
                                Log.WarnFormat("Failed to get response for Whats New notes - [{0}]", response.ReasonPhrase);
                                error = true;
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        Log.ErrorFormat("Exception occurred trying to get Whats New notes - [{0}]", e);
                        error = true;
                    }

                    if (error)
                    {
                        // In a do-while, continue jumps to the condition, which is still true, so
                        // Confirm starts another request; any other answer breaks out.
                        if (_boxService.Display(MainResource.MSG_06_T, MainResource.MSG_06_B, MainResource.BTN_05, MainResource.BTN_04) == MessageBoxResult.Confirm)
                        {
                            Log.Info("Retrying get release notes");
                            continue;
                        }
                        break;
                    }
                } while (error);
            }
        }

        /// <summary>
        /// async void, started from UpdateCommand and again as the retry in
        /// FirmwareDownloadFailure. Each gate below either returns or falls through, and the
        /// download starts only when all pass and the user has not cancelled.
        /// </summary>
        private async void Update()
        {
            Log.Debug("Clicked: Update");

            var infoInterface = _device.BestInterfaceForProtocol<IInfoDeviceInterface>();
            if (infoInterface != null)
            {
                var package = _device.GetPackage(_simService);

                // When the firmware needs a newer application, the user is offered a manual update
                // check instead, and no download starts.
                if (!package.ApplicationHighEnoughForFirmware(infoInterface.FirmwareVersion))
                {
                    if (_boxService.Display(MainResource.MSG_17_T, MainResource.MSG_17_B, MainResource.BTN_09, MainResource.BTN_04) == MessageBoxResult.Confirm)
                    {
                        _updateService.PerformManualUpdateCheck();
                    }
                }
                else
                {
                    // The check is awaited only on battery power; it returns true when the user
                    // cancels, which aborts the update.
                    if (_powerService.OnBatteryPower && await OnBatteryPowerCheck())
                    {
                        return;
                    }

                    int batteryLevel;
                    // An unparsable battery level skips this check. With the default threshold, a
                    // level of 25 is refused and 26 goes on; FakeBatteryThreshold replaces the
                    // threshold when set.
                    if (int.TryParse(infoInterface.BatteryLevel, out batteryLevel))
                    {
                        var batteryThreshold = 26;

                        if (_appConfig.FakeBatteryThreshold != null)
                        {
                            batteryThreshold = (int) _appConfig.FakeBatteryThreshold;
                        }

                        if (batteryLevel < batteryThreshold)
                        {
                            _boxService.Display(MainResource.MSG_06_T, MainResource.MSG_14_B, MainResource.BTN_06, "");
                            return;
                        }
                    }

                    var usbInterface = _device.BestInterfaceForProtocol<IUsbDeviceInterface>();

                    // Set before any progress is written so UpdateProgressText picks the Px status
                    // table.
                    _firmwarePxUpdate = IsDevicePx(usbInterface);

                    var cancelUpdate = false;
                    if (_firmwarePxUpdate)
                    {
                        var cypressInterface = _device.BestInterfaceForProtocol<ICypressDeviceInterface>();

                        // Wait for cypress firmware version to go live
                        _tokenSource = new CancellationTokenSource();

                        bool displayedPowerButtonMessage = false;
                        bool bootloaderHit = false;

                        // Each pass reads the Cypress version. A readable version without "255"
                        // cancels the token and ends the loop. Otherwise a chip in bootloader mode
                        // sets bootloaderHit and cancels; if not, the power-button box is shown
                        // once. The one-second delay then throws if the token is cancelled: after
                        // a bootloader hit the loop ends and the update goes ahead, and after a
                        // user cancel Update returns.
                        do
                        {
                            string cypressFirmwareVersion = cypressInterface.CypressFirmwareVersion;
                            if (string.IsNullOrEmpty(cypressFirmwareVersion) || cypressFirmwareVersion.Contains("255"))
                            {
                                if (cypressInterface.IsCypressInBootloader())
                                {
                                    Log.Info("Cypress or capsense chip stuck in bootloader mode");
                                    bootloaderHit = true;
                                    _tokenSource.Cancel();
                                }
                                else if (!displayedPowerButtonMessage)
                                {
                                    // DisplayAsync is not awaited, so polling goes on while the
                                    // box is open; its cancel button sets cancelUpdate and cancels
                                    // the token.
                                    _boxService.DisplayAsync(MainResource.MSG_20_T, MainResource.MSG_21_B,
                                        new Uri("pack://application:,,,/Assets/icon-power-on-px.png"),
                                        MainResource.BTN_04, () =>
                                        {
                                            cancelUpdate = true;
                                            _tokenSource.Cancel();
                                        });
                                    displayedPowerButtonMessage = true;
                                }

                                // A bootloader hit goes on to the update; a user cancel or a lost
                                // device returns here.
                                try
                                {
                                    await Task.Delay(CypressVersionCheckDelay, _tokenSource.Token);
                                }
                                catch (TaskCanceledException)
                                {
                                    if (bootloaderHit)
                                    {
                                        // continue goes to the loop condition, which is now false,
                                        // so the loop ends and the update goes ahead.
                                        continue;
                                    }
                                    return;
                                }
                            }
                            else
                            {
                                _tokenSource.Cancel();
                            }
                        } while (!_tokenSource.IsCancellationRequested);

                        cypressInterface = null;
                    }
                    else if (DeviceHelpers.IsDeviceRpc(_device))
                    {
                        // For Rpc devices the wait is on the sleep state: while asleep the box is
                        // shown once and the state is polled each second; once awake the token is
                        // cancelled and the loop ends.
                        var sleepInterface = _device.BestInterfaceForProtocol<ISleepDeviceInterface>();

                        _tokenSource = new CancellationTokenSource();

                        bool displayedPowerButtonMessage = false;

                        do
                        {
                            if (sleepInterface.IsAsleep())
                            {
                                if (!displayedPowerButtonMessage)
                                {
                                    _boxService.DisplayAsync(MainResource.MSG_23_T, MainResource.MSG_23_B,
                                        MainResource.BTN_04, () =>
                                        {
                                            cancelUpdate = true;
                                            _tokenSource.Cancel();
                                        });
                                    displayedPowerButtonMessage = true;
                                }

                                try
                                {
                                    await Task.Delay(CypressVersionCheckDelay, _tokenSource.Token);
                                }
                                catch (TaskCanceledException)
                                {
                                    // Only the user's cancel button or Cleanup can cancel the
                                    // token while the device sleeps, so reaching here always means
                                    // abandon the update.
                                    return;
                                }
                            }
                            else
                            {
                                _tokenSource.Cancel();
                            }
                        } while (!_tokenSource.IsCancellationRequested);

                        sleepInterface = null;
                    }

                    // Covers a cancel that lands after the last delay, when the loop then ends
                    // through the awake or version-ready branch.
                    if (!cancelUpdate)
                    {
                        // Navigation, eject and shutdown are locked before the download. Handlers
                        // are attached before DownloadBestFirmware so the events it raises reach
                        // them; the completion and failure handlers detach them.
                        AllowNavigationEvents(false);
                        FirmwareProgressScreen = true;
                        FirmwareCurrentProgress = 0;
                        Messenger.Default.Send<object>(null, AnimationCues.BlinkFaceplateAnimation);

                        package.SpeakerInfoDownloadProgress += FirmwareDownloadProgressChanged;
                        package.SpeakerInfoDownloadComplete += FirmwareDownloadCompleted;
                        package.SpeakerInfoDownloadError += FirmwareDownloadFailure;

                        package.DownloadBestFirmware(infoInterface.FirmwareVersion);
                    }
                }
            }
        }

        /// <summary>
        /// The wait runs inside Task.Run and polls a shared flag every 500 ms. The power
        /// notification copies its state into the flag and, on false, closes the message box so the
        /// update goes on with a false result. The box's cancel button sets the result to true and
        /// stops the wait. Listening is stopped before returning in both cases.
        /// </summary>
        private async Task<bool> OnBatteryPowerCheck()
        {
            bool retvalue = false;
            await Task.Run(async () =>
            {
                bool wait = true;

                _powerService.ListenForPowerNotification(state =>
                {
                    wait = state;
                    if (!state)
                    {
                        _boxService.CloseMessageBoxes();
                    }
                });

                _boxService.DisplayAsync(MainResource.MSG_15_T, MainResource.MSG_15_B, MainResource.BTN_04, () =>
                {
                    retvalue = true;
                    wait = false;
                });

                while (wait)
                {
                    await Task.Delay(500);
                }

                _powerService.StopListeningForPowerNotification();
            });

            return retvalue;
        }

        /// <summary>
        /// Starts a download without the prompts and checks that Update runs. With no USB interface
        /// it returns without changing any screen.
        /// </summary>
        private void ForceUpdate(bool special)
        {
            var usbInterface = _device.BestInterfaceForProtocol<IUsbDeviceInterface>();

            if (usbInterface == null)
            {
                return;
            }

            var package = _device.GetPackage(_simService);

            TitleText = MainResource.FMW_002_01;
            UpdatingDeviceText = String.Format(MainResource.FMW_003_01, package.SpeakerType);

            AllowNavigationEvents(false);

            FirmwareProgressScreen = true;

            // special is true only for the stuck-chip case, so only the path where the device did
            // not respond marks a forced update, which later skips EnterFirmwareMode.
            if (!special)
            {
                _forcedUpdateDevice = true;
            }

            // reset progress
            FirmwareCurrentProgress = 0;

            // Set before the first progress event so the right status table is used.
            _firmwarePxUpdate = IsDevicePx(usbInterface);

            Messenger.Default.Send<object>(null, AnimationCues.BlinkFaceplateAnimation);

            package.SpeakerInfoDownloadProgress += FirmwareDownloadProgressChanged;
            package.SpeakerInfoDownloadComplete += FirmwareDownloadCompleted;
            package.SpeakerInfoDownloadError += FirmwareDownloadFailure;

            // The current version passed to DownloadBestFirmware is a fixed string, chosen by
            // whether the device is a Px product.
            if (IsDevicePx(usbInterface))
            {
                package.DownloadBestFirmware("0000000000000000");
            }
            else
            {
                package.DownloadBestFirmware("0.00.00");
            }
        }

        /// <summary>
        /// The progress text is the value with "%" appended, so 45 gives "45%". Every value written
        /// to FirmwareCurrentProgress here is a whole number already clamped to 0 or above.
        /// </summary>
        private void UpdateProgressText(double progress)
        {
            FirmwareProgressText = string.Format(MainResource.FMW_003_08, progress + "%");

            if (_firmwarePxUpdate)
            {
                // Px table: 0–19 downloading, 20–98 the next stage, exactly 99 the closing stage,
                // and 100 done; Math.Abs changes nothing since the value is never negative.
                if (progress >= 0 && progress < 20)
                {
                    FirmwareStatusText = MainResource.FMW_003_02;
                }
                else if (progress < 99)
                {
                    FirmwareStatusText = MainResource.FMW_003_04;
                }
                else if (Math.Abs(progress) == 99)
                {
                    FirmwareStatusText = MainResource.FMW_003_06;
                }
                else
                {
                    FirmwareStatusText = MainResource.FMW_003_07;
                }
            }
            else
            {
                // Non-Px table: 0–19, 20–59, 60–79, 80–99 and 100, each with its own status text.
                if (progress >= 0 && progress < 20)
                {
                    FirmwareStatusText = MainResource.FMW_003_02;
                }
                else if (progress < 60)
                {
                    FirmwareStatusText = MainResource.FMW_003_04;
                }
                else if (progress < 80)
                {
                    FirmwareStatusText = MainResource.FMW_003_05;
                }
                else if (progress <= 99)
                {
                    FirmwareStatusText = MainResource.FMW_003_06;
                }
                else
                {
                    FirmwareStatusText = MainResource.FMW_003_07;
                }
            }
        }

        // Interface methods
        bool ITabView.SwitchTabAllowed()
        {
            // False while a download or flash is running, as set by AllowNavigationEvents(false).
            return _switchTabAllowed;
        }

        /// <summary>
        /// Does nothing; all view state reaches the view through property change notifications.
        /// </summary>
        void IPresentation.UpdateView()
        {

        }

        /// <summary>
        /// Null gives false, so callers can pass an interface that may be missing.
        /// </summary>
        private static bool IsDevicePx(IUsbDeviceInterface usbDeviceInterface)
        {
            if (usbDeviceInterface == null)
            {
                return false;
            }
            return (usbDeviceInterface.ProductId == PxPid || usbDeviceInterface.ProductId == PxDfuPid || usbDeviceInterface.ProductId == PxFtmPid);
        }

        // Event handlers

        public override void Cleanup()
        {
            // Cancelling the token ends any wait loop through its delay. Shutdown and eject are
            // given back in case a flash was running, and both DeviceUpdated handlers are removed
            // before the base cleanup.
            Log.Debug("Cleanup called");
            _tokenSource?.Cancel();
            _powerService?.EnableShutdown();
            _httpClient?.Dispose();
            _dfuTimer?.Close();
            if (_ejectHandler != null)
            {
                _ejectHandler.EjectAllowed = true;
            }
            Messenger.Default.Unregister<IDevice>(this, MessengerTokens.DeviceUpdated, DeviceFoundInDfu);
            Messenger.Default.Unregister<IDevice>(this, MessengerTokens.DeviceUpdated, DeviceFoundAfterUpdate);
            base.Cleanup();
        }

        /// <summary>
        /// Maps bytes downloaded to 0–20: 512 of 1024 bytes gives 0.5 × 100 × 0.2 = 10. The cast
        /// truncates, so 99% of the file gives 19. Unchanged values are skipped to avoid redundant
        /// text updates.
        /// </summary>
        private void FirmwareDownloadProgressChanged(object sender, SpeakerInfoDownloadProgressEventArgs e)
        {
            var progress = (int) (e.Progress/(double) e.FileSize*100*0.2);

            if (progress != FirmwareCurrentProgress)
            {
                Log.DebugFormat("Download progress - [{0}]", progress);
                FirmwareCurrentProgress = progress;
            }
        }

        private void FirmwareDownloadFailure(object sender, SpeakerInfoDownloadErrorEventArgs e)
        {
            Log.DebugFormat("Download failure - {0}", e.ErrorCode);

            // A package sender means the download failed. Any other sender goes to the timer
            // branch, where the 30-second timer ends with the generic error box.
            var package = sender as ISpeakerInfoPackage;

            if (package == null)
            {
                // We were called from code - not package
                Log.InfoFormat("Starting timer to quit - [{0}] milliseconds", TimeoutDelay);
                _dfuTimer = new Source.Timer();
                _dfuTimer.Start(TimeoutDelay, DfuTimerOnTimerFinished);
            }
            else
            {
                package.SpeakerInfoDownloadProgress -= FirmwareDownloadProgressChanged;
                package.SpeakerInfoDownloadComplete -= FirmwareDownloadCompleted;
                package.SpeakerInfoDownloadError -= FirmwareDownloadFailure;

                MessageBoxResult result;
                // Not-connected and download-unsuccessful codes get their own dialogs, and every
                // other code gets a generic one; each offers retry or cancel.
                switch (e.ErrorCode)
                {
                    case ErrorCodeNotConnected:
                        result = _boxService.Display(MainResource.MSG_06_T, MainResource.MSG_06_B, MainResource.BTN_05, MainResource.BTN_04);
                        break;
                    case ErrorCodeDownloadUnsuccessful:
                        result = _boxService.Display(MainResource.MSG_07_T, MainResource.MSG_07_B, MainResource.BTN_05, MainResource.BTN_04);
                        break;
                    default:
                        result = _boxService.Display(MainResource.MSG_09_T, MainResource.MSG_09_B, MainResource.BTN_05, MainResource.BTN_04);
                        break;
                }

                // Navigation is given back before the answer is acted on; a retry through Update
                // locks it again only if all its checks pass.
                AllowNavigationEvents(true);

                // handle dialog box
                if (result == MessageBoxResult.Confirm)
                {
                    // retry
                    Update();
                }
                else
                {
                    // cancel - exit
                    var infoInterface = _device.BestInterfaceForProtocol<IInfoDeviceInterface>();

                    // Cancel rebuilds the update-required screen from the device's current
                    // version; with no info interface the progress screen stays up.
                    if (infoInterface != null)
                    {
                        var firmwareVersion = infoInterface.FirmwareVersion;
                        DisplayUpdateRequiredScreen(ParseDisplayFirmwareVersion(firmwareVersion), package.GetLatestFirmwareVersion(firmwareVersion));
                        Messenger.Default.Send<object>(null, AnimationCues.UnblinkFaceplateAnimation);
                    }
                }
            }
        }

        /// <summary>
        /// The five-minute timer starts before anything else, so it runs even when the sender is
        /// not a package.
        /// </summary>
        private void FirmwareDownloadCompleted(object sender, SpeakerInfoDownloadCompleteEventArgs e)
        {
            Log.DebugFormat("Download complete - {0}", e.FileLocation);

            Log.InfoFormat("Starting timer to check for DFU device - [{0}] milliseconds", DriverTimeoutDelay);
            _dfuTimer = new Source.Timer();
            _dfuTimer.Start(DriverTimeoutDelay, DfuTimerOnTimerFinished);

            var package = sender as ISpeakerInfoPackage;

            if (package != null && _device != null)
            {
                _fileLocation = e.FileLocation;

                package.SpeakerInfoDownloadProgress -= FirmwareDownloadProgressChanged;
                package.SpeakerInfoDownloadComplete -= FirmwareDownloadCompleted;
                package.SpeakerInfoDownloadError -= FirmwareDownloadFailure;

                // check if forced update (dialog box clicked by user or this is update page first state)
                if (!_forcedUpdateDevice && !DeviceHelpers.IsDeviceRpc(_device))
                {
                    Messenger.Default.Register<IDevice>(this, MessengerTokens.DeviceUpdated, DeviceFoundInDfu);

                    var firmwareInterface = _device.BestInterfaceForProtocol<IFirmwareModeDeviceInterface>();

                    firmwareInterface?.EnterFirmwareMode();
                }
                else
                {
                    // Rpc devices are asked to enter firmware mode and are then handled on the
                    // same device object, with no wait for a broadcast; a forced update goes
                    // straight to DeviceFoundInDfu.
                    if (DeviceHelpers.IsDeviceRpc(_device))
                    {
                        var firmwareInterface = _device.BestInterfaceForProtocol<IFirmwareModeDeviceInterface>();

                        firmwareInterface?.EnterFirmwareMode();
                    }

                    DeviceFoundInDfu(_device);
                }
            }
        }

        /// <summary>
        /// Maps driver progress 0–100 onto 20–100: 50 gives 40 + 20 = 60, and 33 gives 26.4,
        /// truncated to 26, plus 20, so 46.
        /// </summary>
        private void FirmwareUpdateProgressChanged(object sender, FirmwareProgressEventArgs e)
        {
            FirmwareCurrentProgress = (int) (e.CurrentProgress*.8) + 20;
        }

        /// <summary>
        /// The sender is cast directly, so this handler expects only the firmware driver to raise
        /// it. The driver handlers are detached first so a second failure cannot stack dialogs.
        /// </summary>
        private void FirmwareUpdateFailure(object sender, FirmwareUpdateFailureEventArgs e)
        {
            Log.DebugFormat("Update failure - {0}", e.ErrorCode);

            var fwDriver = (IFirmwareDriver) sender;
            fwDriver.FirmwareProgressChanged -= FirmwareUpdateProgressChanged;
            fwDriver.FirmwareUpdateFailure -= FirmwareUpdateFailure;
            fwDriver.FirmwareUpdateSucceeded -= FirmwareUpdateSucceeded;

                // Register for broadcast in case device hits Update again
                Messenger.Default.Register<IDevice>(this, MessengerTokens.DeviceUpdated, DeviceFoundInDfu);

            // Until the box is dismissed, a device that re-enters firmware mode is flashed again
            // through DeviceFoundInDfu; dismissing it removes that registration and reports the
            // failure.
            _boxService.DisplayAsync(MainResource.MSG_04_T, MainResource.MSG_08_B, MainResource.BTN_04,
                () =>
                {
                    Log.Debug("Firmware error message box click [Start]");
                    AllowNavigationEvents(true);
                    // Unregister
                    Messenger.Default.Unregister<IDevice>(this, MessengerTokens.DeviceUpdated, DeviceFoundInDfu);

                    Messenger.Default.Send<object>(null, MessengerTokens.FirmwareUpdateFailed);

                    Messenger.Default.Send<object>(null, AnimationCues.UnblinkFaceplateAnimation);

                    Log.Debug("Firmware error message box click [End]");
                });
        }

        /// <summary>
        /// Reads the device from the library service rather than _device, since the device may have
        /// re-enumerated during the flash.
        /// </summary>
        private void FirmwareUpdateSucceeded(object sender, FirmwareUpdateSucceededEventArgs e)
        {
            Log.Debug("Update succeeded");

            var currentDevice = _libraryService.CurrentDevice;

            var eepromInterface = currentDevice?.BestInterfaceForProtocol<IEepromDeviceInterface>();
            eepromInterface?.PushInEepromVersion(e.EepromVersion);

            // Check new firmware number of Px so we can confirm whether PxFtm worked or not
            var usbInterface = currentDevice?.BestInterfaceForProtocol<IUsbDeviceInterface>();

            // Only for PxPid: if the version the device reports differs from the package's
            // firmware metadata, the flash is treated as a download-unsuccessful failure and this
            // handler stops before detaching the driver handlers or unlocking shutdown.
            if (usbInterface?.ProductId == PxPid)
            {
                var infoInterface = currentDevice?.BestInterfaceForProtocol<IInfoDeviceInterface>();

                if (infoInterface != null)
                {
                    var firmwareVersion = infoInterface.FirmwareVersion;
                    if (_package.MetadataForKey("firmware") != firmwareVersion)
                    {
                        // Custom error
                        FirmwareDownloadFailure(_package, new SpeakerInfoDownloadErrorEventArgs(ErrorCodeDownloadUnsuccessful, ""));
                        return;
                    }
                }
            }

            var fwDriver = (IFirmwareDriver) sender;
            fwDriver.FirmwareProgressChanged -= FirmwareUpdateProgressChanged;
            fwDriver.FirmwareUpdateFailure -= FirmwareUpdateFailure;
            fwDriver.FirmwareUpdateSucceeded -= FirmwareUpdateSucceeded;

            // Shutdown, eject and the menu are given back here, but _switchTabAllowed stays false
            // until DeviceFoundAfterUpdate sets it.
            _powerService.EnableShutdown();

            _ejectHandler.EjectAllowed = true;
            Messenger.Default.Send(true, MessengerTokens.ChangeMenuState);

            // 100 selects the final status text in both tables.
            FirmwareCurrentProgress = 100;

            var updatedInfoInterface = currentDevice?.BestInterfaceForProtocol<IInfoDeviceInterface>();

            // A device already reporting its info interface is handled now; otherwise the next
            // DeviceUpdated broadcast does it.
            if (updatedInfoInterface != null)
            {
                DeviceFoundAfterUpdate(currentDevice);
            }
            else
            {
                Messenger.Default.Register<IDevice>(this, MessengerTokens.DeviceUpdated,
                    DeviceFoundAfterUpdate);
            }
        }

        /// <summary>
        /// Closes the timer first so it cannot fire again. The dismiss action gives navigation
        /// back, but DeviceFoundInDfu stays registered for any later broadcast.
        /// </summary>
        private void DfuTimerOnTimerFinished()
        {
            Log.InfoFormat("Timer time out after [{0}] milliseconds", _dfuTimer.Duration);
            _dfuTimer.Close();

            _boxService.DisplayAsync(MainResource.MSG_04_T, MainResource.MSG_08_B, MainResource.BTN_04,
                () =>
                {
                    AllowNavigationEvents(true);
                    Messenger.Default.Send<object>(null, AnimationCues.UnblinkFaceplateAnimation);
                });
        }

        /// <summary>
        /// Called directly after a forced or Rpc download, or by DeviceUpdated broadcasts. _device
        /// is replaced first so later calls use the re-enumerated device.
        /// </summary>
        private void DeviceFoundInDfu(IDevice newDevice)
        {
            Log.Info("Found a device - checking mode");
            _device = newDevice;

            var firmwareInterface = newDevice.BestInterfaceForProtocol<IFirmwareDeviceInterface>();

            if (firmwareInterface != null)
            {
                // found firmware interface - run and update firmware
                Log.Info("Found a firmware interface");
                // The timer exists here because FirmwareDownloadCompleted creates it before any
                // path can reach this call.
                _dfuTimer.Close();

                _boxService.CloseMessageBoxes();

                // Unregistered before flashing so a further broadcast during the flash does not
                // start a second driver.
                Messenger.Default.Unregister<IDevice>(this, MessengerTokens.DeviceUpdated, DeviceFoundInDfu);

                // no navigation while firmware driver active
                AllowNavigationEvents(false);

                _driver = firmwareInterface.GetFirmwareDriver();

                _driver.FirmwareProgressChanged += FirmwareUpdateProgressChanged;
                _driver.FirmwareUpdateFailure += FirmwareUpdateFailure;
                _driver.FirmwareUpdateSucceeded += FirmwareUpdateSucceeded;

                // Handlers are attached before ApplyFirmware so no driver event is missed.
                _driver.ApplyFirmware(_fileLocation);
            }
            else
            {
                // didn't find firmware interface - probably installing drivers
                Log.Info("Did not find a firmware interface, assuming that its installing drivers");
                var info = newDevice.BestInterfaceForProtocol<IInfoDeviceInterface>();

                if (info != null)
                {
                    // device had been retried and hit Cancel and entered Dfu fast - attempt to enter firmware mode again
                    Log.Info("Found an info interface - attempting to put into dfu mode again");
                    var firmwareModeInterface = newDevice.BestInterfaceForProtocol<IFirmwareModeDeviceInterface>();

                    // The handler stays registered, so the next broadcast from this device checks
                    // for a firmware interface again; with neither interface, nothing happens
                    // until a later broadcast or the timer.
                    firmwareModeInterface?.EnterFirmwareMode();
                }
            }
        }

        /// <summary>
        /// async void, called directly from FirmwareUpdateSucceeded or by DeviceUpdated broadcasts.
        /// A null device or one without interfaces is only logged and the handler stays registered.
        /// </summary>
        private async void DeviceFoundAfterUpdate(IDevice newDevice)
        {
            Log.Debug("Found after update");
            if (newDevice != null && newDevice.HasInterfaces())
            {
                var usbInterface = newDevice.BestInterfaceForProtocol<IUsbDeviceInterface>();
                var productId = usbInterface?.ProductId;
                // Px and PxDfu devices must wait for a readable Cypress version before the screen
                // is rebuilt; the box asking for the power button stays open until then.
                if (productId == PxPid || productId == PxDfuPid) // Px, PxDfu
                {
                    _boxService.DisplayAsync(MainResource.MSG_22_T, MainResource.MSG_22_B, new Uri("pack://application:,,,/Assets/icon-power-on-px.png"));
                    var cypressInterface = newDevice.BestInterfaceForProtocol<ICypressDeviceInterface>();

                    // Wait for cypress firmware version to go live
                    _tokenSource = new CancellationTokenSource();
                    bool bootloaderHit = false;

                    // A readable version without "255" ends the loop. Otherwise a bootloader hit
                    // ends it after the delay, and any other pass sends FirmwareUpdateFailed and
                    // the unblink cue, then waits a second and polls again, so those messages
                    // repeat once per pass.
                    do
                    {
                        string cypressFirmwareVersion = cypressInterface.CypressFirmwareVersion;
                        if (!string.IsNullOrEmpty(cypressFirmwareVersion) && !cypressFirmwareVersion.Contains("255"))
                        {
                            _tokenSource.Cancel();
                        }
                        else
                        {
                            if (cypressInterface.IsCypressInBootloader())
                            {
                                Log.Info("Cypress or capsense chip stuck in bootloader mode");
                                bootloaderHit = true;
                                _tokenSource.Cancel();
                            }
                            else
                            {
                                Messenger.Default.Send<object>(null, MessengerTokens.FirmwareUpdateFailed);
                                Messenger.Default.Send<object>(null, AnimationCues.UnblinkFaceplateAnimation);
                            }

                            try
                            {
                                await Task.Delay(CypressVersionCheckDelay, _tokenSource.Token);
                            }
                            catch (TaskCanceledException)
                            {
                                if (bootloaderHit)
                                {
                                    continue;
                                }
                                // Reached only when Cleanup cancels the token; this returns
                                // without unregistering or rebuilding the screen.
                                return;
                            }
                        }
                    } while (!_tokenSource.IsCancellationRequested);

                    _boxService.CloseMessageBoxes();

                    cypressInterface = null;
                }

                // Unregistered before reading the device, so later broadcasts do not run this
                // again.
                Messenger.Default.Unregister<IDevice>(this, MessengerTokens.DeviceUpdated,
                    DeviceFoundAfterUpdate);

                FirmwareProgressScreen = false;
                _switchTabAllowed = true;

                var info = newDevice.BestInterfaceForProtocol<IInfoDeviceInterface>();

                if (info != null)
                {
                    // The package is looked up again for the new device. Newer firmware shows the
                    // update screen again; otherwise the up-to-date screen is shown and other
                    // listeners are told to re-check available firmware.
                    var package = newDevice.GetPackage(_simService);
                    if (package != null)
                    {
                        if (package.IsNewerFirmwareAvailable(info.FirmwareVersion))
                        {
                            DisplayUpdateRequiredScreen(ParseDisplayFirmwareVersion(info.FirmwareVersion), package.GetLatestFirmwareVersion(info.FirmwareVersion));
                            Messenger.Default.Send<object>(null, AnimationCues.UnblinkFaceplateAnimation);
                        }
                        else
                        {
                            DisplayFirmwareUpToDateScreen(ParseDisplayFirmwareVersion(info.FirmwareVersion));
                            Messenger.Default.Send<object>("", MessengerTokens.CheckFirmwareAvailable);
                            Messenger.Default.Send<object>(null, AnimationCues.UnblinkFaceplateAnimation);
                        }
                    }
                    else
                    {
                        // With no package the screen is not rebuilt and only failure is broadcast;
                        // the progress screen has already been hidden.
                        Log.WarnFormat("No package found for details - [{0}] [{1}]", info.MacAddress, info.FirmwareVersion);
                        Messenger.Default.Send<object>(null, MessengerTokens.FirmwareUpdateFailed);
                        Messenger.Default.Send<object>(null, AnimationCues.UnblinkFaceplateAnimation);
                    }
                }
                else
                {
                    Log.Warn("No device info interface found");
                }
            }
            else
            {
                Log.Warn("Device is null or has no interfaces - if device does not come back, its likely its usb interface is dead");
            }
        }

        /// <summary>
        /// One switch for tab switching, eject, the menu state and system shutdown: false while a
        /// download or flash runs, true again on failure, cancel and timeout paths.
        /// </summary>
        private void AllowNavigationEvents(bool state)
        {
            _switchTabAllowed = state;
            _ejectHandler.EjectAllowed = state;
            Messenger.Default.Send(state, MessengerTokens.ChangeMenuState);
            if (state)
            {
                _powerService.EnableShutdown();
            }
            else
            {
                _powerService.DisableShutdown();
            }
        }
    }
}
