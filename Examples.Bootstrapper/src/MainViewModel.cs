/*
 * Drives a WiX bootstrapper UI: engine callbacks update bindable properties, and commands or
 * command-line options start plan and apply. Package detection stores the package state and queues
 * ChoosePlan on the thread pool, delayed until GUIIsActive changes if the view is not active yet.
 * ChoosePlan either shows an install or uninstall button or calls InstallExecute or
 * UninstallExecute, which call Engine.Plan; OnPlanComplete calls Apply, and OnApplyComplete
 * records StatusCode, sets the result text and may call ExitExecute to stop the dispatcher. The
 * Close X state reaches the view through the static DisableClose and EnableClose events, and named
 * wait handles end a second process that starts the same install or uninstall.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Timers;
using System.Windows;
using Examples.Bootstrapper.Resources;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using Microsoft.Win32;
using Timer = System.Timers.Timer;

namespace Examples.Bootstrapper
{
    /// <summary>
    /// This class contains properties that the main View can data bind to.
    /// <para>
    /// Use the <strong>mvvminpc</strong> snippet to add bindable properties to this ViewModel.
    /// </para>
    /// <para>
    /// You can also use Blend to data bind with the tool's support.
    /// </para>
    /// <para>
    /// See http://www.galasoft.ch/mvvm
    /// </para>
    /// </summary>

    // ReSharper disable once ClassNeverInstantiated.Global
    public class MainViewModel : ViewModelBase
    {
        private delegate void ApplicationRunningEventHandler();

        /// <summary>
        /// Raised by WaitForApplicationToClose once the process is gone; InstallExecute subscribes
        /// only while it waits, and ExitExecute unsubscribes so a pending wait cannot restart the
        /// install.
        /// </summary>
        private event ApplicationRunningEventHandler ApplicationHasClosedEvent;
        private const string AirplayExeName = "BluetoothUtility.Win";
        private const string LaunchHelper = "Ixtemex & Norbetix Bluetooth Utility Launcher";
        const string PackageId = "BWBluetoothUtility";
        /// <summary>
        /// One-shot timer created in the constructor with a 2000 ms interval and AutoReset false,
        /// so after the process closes the install is planned once, about two seconds later.
        /// </summary>
        readonly Timer _closingTimer;
        /// <summary>
        /// Static so the named handle stays open for the life of the process; a successful
        /// non-upgrade install closes it in OnApplyComplete.
        /// </summary>
        private static EventWaitHandle _startupEvent;
        private static EventWaitHandle _uninstallEvent;
        private static EventWaitHandle _installEvent;
        private Option Option { get; set; }
        private PackageState AirPlayState { get; set; }
        /// <summary>
        /// MainView subscribes to both; SetCloseButtonState raises them with this view model as
        /// sender and null arguments.
        /// </summary>
        internal static EventHandler DisableClose;
        internal static EventHandler EnableClose;
        /// <summary>
        /// Starts as Visibility.Visible, the enum default, unless the silent option sets it to
        /// Hidden.
        /// </summary>
        private Visibility _silent;
        private bool _hideMainWindow;
        private string _mainBodyText;
        private int _statusCode;
        private bool _guiIsActive;
        private int _progressValue;
        private string _progressLabelString;
        private RelatedOperation DetectedScenario { get; set; }
        private bool _programState;
        private bool _currentlyUpdating;
        private bool _exeRunning;
        private bool _isThinking;
        private bool _installButtonEnabled;
        private bool _installButtonVisibility;
        private bool _uninstallButtonEnabled;
        private bool _uninstallButtonVisibility;
        private bool _closeEnabled;
        /// <summary>
        /// Set by OnDetectPackageComplete when detection finishes before the view is active;
        /// MainViewModel_PropertyChanged runs it on each later GUIIsActive change.
        /// </summary>
        private Action _guiIsActiveAction;

        #region WPF View DataBound Properties
        public BootstrapperApplication Bootstrapper { get; private set; }

        public Visibility Silent
        {
            get { return _silent; }
            set { _silent = value; RaisePropertyChanged("Silent"); }
        }

        public bool HideMainWindow
        {
            get { return _hideMainWindow; }
            set { _hideMainWindow = value; RaisePropertyChanged("HideMainWindow"); }
        }

        public string MainBodyText
        {
            get { return _mainBodyText; }
            set { _mainBodyText = value; RaisePropertyChanged("MainBodyText"); }
        }

        public int StatusCode
        {
            get { return _statusCode; }
            set { _statusCode = value; RaisePropertyChanged("StatusCode"); }
        }

        public bool GUIIsActive
        {
            get { return _guiIsActive; }
            set { _guiIsActive = value; RaisePropertyChanged("GUIIsActive"); }
        }

        public int ProgressValue
        {
            get { return _progressValue; }
            set { _progressValue = value; RaisePropertyChanged("ProgressValue"); }
        }

        public string ProgressLabelString
        {
            get { return _progressLabelString; }
            set
            {
                // Raises only on an actual change, because Bootstrapper_ExecuteProgress assigns
                // the same label on every progress tick.
                if (_progressLabelString != value)
                {
                    _progressLabelString = value;
                    RaisePropertyChanged("ProgressLabelString");
                }
            }
        }

        /// <summary>
        /// Has no change notification; true while installing and false while uninstalling, read by
        /// the progress and apply-complete callbacks to choose their text.
        /// </summary>
        public bool ProgramState
        {
            get { return _programState; }
            set { _programState = value; }
        }

        public bool CurrentlyUpdating
        {
            get { return _currentlyUpdating; }
            set { _currentlyUpdating = value; RaisePropertyChanged("CurrentlyUpdating"); }
        }

        public bool ExeRunning
        {
            get { return _exeRunning; }
            set { _exeRunning = value; RaisePropertyChanged("ExeRunning"); }
        }

        public bool IsThinking
        {
            get { return _isThinking; }
            set { _isThinking = value; RaisePropertyChanged("IsThinking"); }
        }

        public bool InstallButtonEnabled
        {
            get { return _installButtonEnabled; }
            set { _installButtonEnabled = value; RaisePropertyChanged("InstallButtonEnabled"); }
        }

        public bool InstallButtonVisibility
        {
            get { return _installButtonVisibility; }
            set { _installButtonVisibility = value; RaisePropertyChanged("InstallButtonVisibility"); }
        }

        public bool UninstallButtonEnabled
        {
            get { return _uninstallButtonEnabled; }
            set { _uninstallButtonEnabled = value; RaisePropertyChanged("UninstallButtonEnabled"); }
        }

        public bool UninstallButtonVisibility
        {
            get { return _uninstallButtonVisibility; }
            set { _uninstallButtonVisibility = value; RaisePropertyChanged("UninstallButtonVisibility"); }
        }

        public bool CloseEnabled
        {
            get { return _closeEnabled; }
            set { _closeEnabled = value; RaisePropertyChanged("CloseEnabled"); }
        }

        #endregion

        #region DataBound Methods
        //STATE INSTALL
        //STATE + PACKAGE INSTALL
        private void InstallExecute ()
        {
            // INITIAL MESSAGE
            if (CurrentlyUpdating)
            {
                // Only the Option.Install path sets CurrentlyUpdating, and there the Close X is
                // disabled before anything else; otherwise it is disabled just before planning.
                SetCloseButtonState(false);               
            }

            IsThinking = true;
            InstallButtonEnabled = false;
            InstallButtonVisibility = false;
            _programState = true;
            CloseEnabled = false;

            if (!CurrentlyUpdating)
            {
                // During an update the text set by ChoosePlan is kept.
                MainBodyText = MainResource.INS_002_01;
            }

            ProgressLabelString = MainResource.INS_002_02;

            ExeRunning = IsExeRunning();

            if (ExeRunning)
            {                    
                MainBodyText = MainResource.INS_011_01;
                IsThinking = false;
                CloseEnabled = true;

                // The handler is attached before the wait is queued so it is in place when the
                // polling ends; the install then resumes through the closing timer.
                ApplicationHasClosedEvent += MainViewModel_ApplicationHasClosed;
                ThreadPool.QueueUserWorkItem(WaitForApplicationToClose);
            }
            else
            {
                SetCloseButtonState(false);                
                // Planning runs asynchronously; the flow continues in OnPlanComplete.
                Bootstrapper.Engine.Plan(LaunchAction.Install);
            }                
        }

        //STATE/PACKAGE/UNINSTALL/REQUIREMENT
        private void UninstallExecute()
        {
            IsThinking = true;
            MainBodyText = MainResource.INS_006_01;
            UninstallButtonEnabled = false;
            UninstallButtonVisibility = false;
            _programState = false;
            CloseEnabled = false;

            // CHECK AIRPLAY PROCESS
            ExeRunning = IsExeRunning();

            // With the process running nothing is planned; the message is shown and the close
            // command is enabled again.
            if (ExeRunning)
            {
                MainBodyText = MainResource.INS_009_01;
                IsThinking = false;
                CloseEnabled = true;
            }
            else
            {
                // Helper processes are killed before the autorun value and folder are removed.
                CloseProcess(LaunchHelper);

                RemoveAutorunKey();

                // IF STATE/MAIN UNINSTALL CLOSE X
                SetCloseButtonState(false);

                //REMOVE CUSTOM ACTION DIR
                try
                {
                    // Deletes a fixed folder under the user's local application data recursively;
                    // any exception, including a missing folder, is ignored so uninstall planning
                    // still runs.
                    Directory.Delete(string.Format(@"{0}\Contoso",
                        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)), true);
                }
                catch
                {
                }                
                
                ProgressLabelString = MainResource.INS_002_02;
                Bootstrapper.Engine.Plan(LaunchAction.Uninstall);
            }
        }

        private void ExitExecute()
        {
            // After unsubscribing, a WaitForApplicationToClose still polling finds no handler and
            // does not start the install timer.
            ApplicationHasClosedEvent -= MainViewModel_ApplicationHasClosed;
            // Stopping the bootstrapper dispatcher lets the run loop return and quit the engine.
            WixBa.BootstrapperDispatcher.InvokeShutdown();
        }
        #endregion

        public MainViewModel(BootstrapperApplication bootstrapper)
        {          
            // SET OPTIONS
            Option = new Option(bootstrapper.Command.GetCommandLineArgs());            
            
            // STAY IN SILENT MODE
            if (Option.Silent)
            {
                // Silent mode hides the window; OnApplyComplete shows it again only on failure.
                Silent = Visibility.Hidden;
            }

            // TIMER FOR APPLICATION CLOSING
            _closingTimer = new Timer(2000) { AutoReset = false };

            
            // SET DEFAULT WPF PROPERTIES
            IsThinking = false;
            HideMainWindow = false;
            InstallButtonEnabled = true;
            UninstallButtonEnabled = true;
            CloseEnabled = true;
            // These defaults are set before PropertyChanged is subscribed, so this assignment to
            // GUIIsActive runs no deferred action.
            GUIIsActive = false;

            // BOOTSTRAPPER EXTENSIONS
            Bootstrapper = bootstrapper;

            // ENGINE CALLBACKS
            Bootstrapper.ApplyComplete += OnApplyComplete;
            // All engine handlers are attached in the constructor, before the engine's Detect is
            // called, so no detection result is missed.
            Bootstrapper.DetectPackageComplete += OnDetectPackageComplete;
            Bootstrapper.PlanComplete += OnPlanComplete;
            Bootstrapper.DetectRelatedBundle += OnDetectRelatedBundle;
            Bootstrapper.CacheAcquireProgress += Bootstrapper_CacheAcquireProgress;
            Bootstrapper.ExecuteProgress += Bootstrapper_ExecuteProgress;
            Bootstrapper.ResolveSource += Bootstrapper_OnResolveSource;

            // PROPERTY CHANGE HANDLER
            PropertyChanged += MainViewModel_PropertyChanged;

            // INSTALL CHECK FOR STARTUP
            bool createdNew;
            // Whether the named handle already existed is not checked here.
            _startupEvent = new EventWaitHandle(false, EventResetMode.ManualReset, @"bwbtutilinstaller#startup", out createdNew);
        }

        /// <summary>
        /// Accepts only Win32NT with a major version above 6, or major 6 with a nonzero minor: 6.0
        /// gives false, 6.1 and 10.0 give true.
        /// </summary>
        private Boolean CheckOS()
        {
            OperatingSystem osInfo = Environment.OSVersion;
            Version version = osInfo.Version;
            Boolean isValidOS = false;
            Bootstrapper.Engine.Log(LogLevel.Standard, String.Format("Os {0} :: {1} :: {2}", osInfo.Platform, version, osInfo.ServicePack));
            if (osInfo.Platform == PlatformID.Win32NT)
            {
                if (version.Major == 6)
                {
                    if (version.Minor != 0)
                    {
                        isValidOS = true;
                    }
                }

                else if (version.Major > 6)
                {
                    isValidOS = true;
                }
            }

            return isValidOS;
        }
        
        /// <summary>
        /// Formats StatusCode as hex into the failure text: 1602 becomes "0x642" and -1 becomes
        /// "0xFFFFFFFF".
        /// </summary>
        private String ApplyFailMessage 
        {
            get 
            {
                string statusMessage = String.Format(CultureInfo.CurrentCulture, "0x{0:X}", StatusCode);
                return String.Format(CultureInfo.CurrentCulture, MainResource.INS_010_01, statusMessage);
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread; uninstall is chosen when either the command-line option or
        /// the engine's launch action asks for it.
        /// </summary>
        private void ChoosePlan(object dummy)
        {
            if (Option.Uninstall || Bootstrapper.Command.Action == LaunchAction.Uninstall)
            {
                // When a newer bundle uninstalls this one as part of an upgrade, the window is
                // hidden and the uninstall starts without a button click.
                if (Bootstrapper.Command.Relation == RelationType.Upgrade)
                {
                    Silent = Visibility.Hidden;
                    UninstallExecute();
                }
                else
                {
                    ExeRunning = IsExeRunning();
                    if (ExeRunning)
                    {
                        MainBodyText = MainResource.INS_009_01;
                        CloseEnabled = true;
                    }
                    else
                    {
                        InstallSwitch(false);
                    }
                }                                
            }               
            else if (Option.Install)
            {
                MainBodyText = MainResource.INS_013_01;
                CurrentlyUpdating = true;
                InstallExecute();
            }
            else
            {
                ExeRunning = IsExeRunning();
                if (ExeRunning)
                {
                    MainBodyText = MainResource.INS_009_01;
                    CloseEnabled = true;
                }
                else
                {
                    // A package state other than Present shows the install button; Present shows
                    // the uninstall button.
                    InstallSwitch(AirPlayState != PackageState.Present);
                }
            }
        }

        /// <summary>
        /// True shows only the install button and its text, false only the uninstall button;
        /// neither hides the other.
        /// </summary>
        private void InstallSwitch(Boolean installState)
        {
            if (installState)
            {
                MainBodyText = MainResource.INS_001_01;
                InstallButtonEnabled = true;
                InstallButtonVisibility = true;
            }
            else
            {
                MainBodyText = MainResource.INS_005_01;
                UninstallButtonEnabled = true;
                UninstallButtonVisibility = true;
            }            
        }

        /// <summary>
        /// True only when the first process named AirplayExeName has a nonzero main window handle;
        /// a running process without a main window counts as not running.
        /// </summary>
        private static Boolean IsExeRunning()
        {
            return FindProcess(AirplayExeName).Handle != IntPtr.Zero;
        }

        /// <summary>
        /// Returns a wrapper around a zero handle when no process matches or when enumerating
        /// processes throws.
        /// </summary>
        private static Win32Window FindProcess(String name)
        {
            Win32Window ret = new Win32Window(IntPtr.Zero);
            try
            {
                foreach (Process process in Process.GetProcesses())
                {
                    // ProcessName has no ".exe" extension and the comparison is case-sensitive;
                    // only the first match is used.
                    if (process.ProcessName == name)
                    {
                        ret = new Win32Window(process.MainWindowHandle);
                        break;
                    }
                }
            }
            catch
            {
            }
            return ret;
        }

        /// <summary>
        /// Kills every process with that exact name; a failed kill is logged and the loop goes on
        /// to the next process.
        /// </summary>
        private void CloseProcess(String applicationName)
        {
            foreach (Process process in Process.GetProcessesByName(applicationName))
            {
                Bootstrapper.Engine.Log(LogLevel.Standard,
                                        String.Format("Found process {0} -- Attempting to close",
                                                      process.ProcessName));
                try
                {
                    process.Kill();
                    Bootstrapper.Engine.Log(LogLevel.Standard,
                                            String.Format("Process {0} -- Successfully closed", process.ProcessName));
                }
                catch (Exception exc)
                {
                    Bootstrapper.Engine.Log(LogLevel.Error,
                                            String.Format("Failure to end process {0} -- Ex - {1}", process.ProcessName,
                                                          exc));
                }
            }
        }

        private void RemoveAutorunKey()
        {
            using (
                RegistryKey regKey =
                    Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", true))
            {
                // A missing Run key means there is nothing to delete.
                if (regKey == null)
                {
                    return;
                }

                try
                {
                    // DeleteValue throws when the value does not exist, so that case is logged as
                    // an error.
                    regKey.DeleteValue("Bluetooth Utility Launcher");
                    Bootstrapper.Engine.Log(LogLevel.Standard, String.Format("Autorun key successfully deleted"));
                }
                catch (Exception exc)
                {
                    Bootstrapper.Engine.Log(LogLevel.Error,
                                            String.Format("Failure to delete autorun key : Ex - {0}", exc));
                }
            }
        }

        /// <summary>
        /// Does nothing when the view has not subscribed or its handler has already removed itself.
        /// </summary>
        private void SetCloseButtonState(Boolean state)
        {
            if (state)
            {
                if (EnableClose != null)
                {
                    EnableClose(this, null);
                }
            }
            else
            {
                if (DisableClose != null)
                {
                    DisableClose(this, null);
                }
            }
        }

        #region Binding Command Properties 

        private RelayCommand _installCommand;

        /// <summary>
        /// Created on first access and then reused, so bindings always see the same command
        /// instance.
        /// </summary>
        public RelayCommand InstallCommand
        {
            get
            {
                return _installCommand
                    ?? (_installCommand = new RelayCommand(InstallExecute));
            }
        }

        private RelayCommand _uninstallCommand;

        public RelayCommand UninstallCommand
        {
            get
            {
                return _uninstallCommand
                    ?? (_uninstallCommand = new RelayCommand(UninstallExecute));
            }
        }


        private RelayCommand _exitCommand;

        public RelayCommand ExitCommand
        {
            get
            {
                return _exitCommand
                    ?? (_exitCommand = new RelayCommand(ExitExecute));
            }
        }       

        #endregion

        #region Callbacks

        /// <summary>
        /// Install text depends on CurrentlyUpdating, uninstall text is fixed.
        /// </summary>
        void Bootstrapper_ExecuteProgress(object sender, ExecuteProgressEventArgs e)
        {
            ProgressValue = e.ProgressPercentage;
            if (ProgramState)
            {
                ProgressLabelString = (!CurrentlyUpdating) ? MainResource.INS_003_01 : MainResource.INS_013_02;
            }
            else
            {
                ProgressLabelString = MainResource.INS_007_01;
            }
        }

        /// <summary>
        /// Updates only the progress value; the label keeps its current text while packages are
        /// acquired.
        /// </summary>
        void Bootstrapper_CacheAcquireProgress(object sender, CacheAcquireProgressEventArgs e)
        {
            ProgressValue = e.OverallPercentage;
        }

        /// <summary>
        /// Ends every run, whether apply finished or planning failed; StatusCode is also what the
        /// engine receives when the run loop quits.
        /// </summary>
        private void OnApplyComplete(object sender, ApplyCompleteEventArgs e)
        {
            StatusCode = e.Status;

            IsThinking = false;
            CloseEnabled = true;
            UninstallButtonVisibility = false;
            InstallButtonVisibility = false;

            SetCloseButtonState(true);

            // A failure makes a silent run visible so the error message can be seen, and the
            // window is never closed automatically.
            if (StatusCode != 0)
            {
                MainBodyText = ApplyFailMessage;
                Silent = Visibility.Visible;
            }

            else
            {
                if (ProgramState)
                {
                    // During an upgrade no success text is set and the startup handle stays open.
                    if(Bootstrapper.Command.Relation != RelationType.Upgrade)
                    {
                        MainBodyText = MainResource.INS_004_01;                   
                        _startupEvent.Close();
                    }
                }
                else
                {
                    MainBodyText = MainResource.INS_008_01;                    
                }

                // Silent runs and runs started with an install option close themselves after
                // success; interactive runs wait for the user.
                if (Silent == Visibility.Hidden || Option.Install)
                {
                    ExitExecute();
                }
            }
        }

        /// <summary>
        /// Raised once per package; only the package whose id equals PackageId starts plan
        /// selection.
        /// </summary>
        private void OnDetectPackageComplete(object sender, DetectPackageCompleteEventArgs e)
        {
            if (Option.Uninstall || Bootstrapper.Command.Action == LaunchAction.Uninstall)
            {
                if (Bootstrapper.Command.Relation == RelationType.Upgrade)
                {
                    Silent = Visibility.Hidden;
                }                
            }

            // On an unsupported OS only the message is set and ChoosePlan is never queued, so no
            // install or uninstall button appears.
            if (!CheckOS())
            {
                MainBodyText = MainResource.INS_012_01;
                return;
            }

            if (e.PackageId == PackageId)
            {
                if (Bootstrapper.Command.Action == LaunchAction.Install)
                {
                    bool createNew;
                    // If another process already holds this named handle, this one exits at once
                    // with code 0.
                    _installEvent = new EventWaitHandle(false, EventResetMode.ManualReset, @"bwbtutilinstaller#install", out createNew);
                    if (!createNew)
                    {
                        Environment.Exit(0);
                    }
                }
                else if (Bootstrapper.Command.Action == LaunchAction.Uninstall)
                {
                    // Upgrade uninstalls skip the guard, since they are started by another
                    // bundle's run.
                    if (Bootstrapper.Command.Relation != RelationType.Upgrade)
                    {
                        bool createNew;
                        _uninstallEvent = new EventWaitHandle(false, EventResetMode.ManualReset, @"bwbtutilinstaller#uninstall", out createNew);
                        if (!createNew)
                        {
                            Environment.Exit(0);
                        }
                    }                    
                }

                AirPlayState = e.State;                    
                // If detection finishes before the view is active, plan selection waits for the
                // GUIIsActive change; otherwise it is queued now.
                if (!GUIIsActive)
                {
                    // ADD CLICK TO PRE-ACTION
                    _guiIsActiveAction = () =>
                    {
                        ThreadPool.QueueUserWorkItem(ChoosePlan, this);
                    };
                }
                else
                {
                    ThreadPool.QueueUserWorkItem(ChoosePlan, this);
                }
            }
        }
        
        private void OnDetectRelatedBundle(object sender, DetectRelatedBundleEventArgs e)
        {
            // Other operations leave DetectedScenario unchanged.
            switch (e.Operation)
            {
                case RelatedOperation.MajorUpgrade:
                    DetectedScenario = RelatedOperation.MajorUpgrade;
                    break;
                case RelatedOperation.Downgrade:
                    DetectedScenario = RelatedOperation.Downgrade;
                    break;
                case RelatedOperation.Repair:
                    DetectedScenario = RelatedOperation.Repair;
                    break;
                case RelatedOperation.Remove:
                    DetectedScenario = RelatedOperation.Remove;
                    break;
            }
        }

        /// <summary>
        /// Status is an HRESULT, so any negative value means planning failed.
        /// </summary>
        private void OnPlanComplete(object sender, PlanCompleteEventArgs e)
        {
            // IF PLANNING SUCCESSFUL, APPLY CHANGES TO MACHINE
            if (e.Status >= 0)
            {
                // A zero handle gives the apply no parent window.
                Bootstrapper.Engine.Apply(IntPtr.Zero);
            }
            else
            {
                // A failed plan never reaches apply, so it ends the run as a failed apply does.
                OnApplyComplete(sender, new ApplyCompleteEventArgs(e.Status, ApplyRestart.None));
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread; the Close X is enabled so the user can leave while the
        /// wait is in progress.
        /// </summary>
        private void WaitForApplicationToClose(object state)
        {
            SetCloseButtonState(true);
            // Polls without delay until IsExeRunning reports false.
            while (IsExeRunning()){}
            if (ApplicationHasClosedEvent != null)
            {
                ApplicationHasClosedEvent();
            }
        }

        private void Bootstrapper_OnResolveSource(object sender, ResolveSourceEventArgs e)
        {
            // we only want to allow download if there is a download url
            if (!string.IsNullOrEmpty(e.DownloadSource))
            {
                e.Result = Result.Download;
            }
            else
            {
                // Without a download source, Ok leaves the engine to use the source it already
                // has.
                e.Result = Result.Ok;
            }
            Bootstrapper.Engine.Log(LogLevel.Standard, string.Format("OnResolveSource: Result - {0}", e.Result));
        }

        /// <summary>
        /// Unsubscribes first so a later wait cannot start the timer twice.
        /// </summary>
        private void MainViewModel_ApplicationHasClosed()
        {
            ApplicationHasClosedEvent -= MainViewModel_ApplicationHasClosed;
            _closingTimer.Elapsed += ClosingTimer_Elapsed;
            _closingTimer.Start();
        }

        /// <summary>
        /// Repeats the non-running branch of InstallExecute as an update, with CurrentlyUpdating
        /// true so the progress labels use the update text; it runs on a timer thread.
        /// </summary>
        private void ClosingTimer_Elapsed(object o, ElapsedEventArgs elapsedEventArgs)
        {
            _closingTimer.Elapsed -= ClosingTimer_Elapsed;
            _closingTimer.Stop();
            MainBodyText = MainResource.INS_013_01;
            CurrentlyUpdating = true;
            IsThinking = true;
            InstallButtonEnabled = false;
            InstallButtonVisibility = false;
            _programState = true;
            CloseEnabled = false;
            ProgressLabelString = MainResource.INS_002_02;
            SetCloseButtonState(false);
            Bootstrapper.Engine.Plan(LaunchAction.Install);
        }

        private void MainViewModel_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Only GUIIsActive changes run the deferred action, and because it is never cleared
            // each change queues ChoosePlan again.
            if (e.PropertyName == "GUIIsActive")
            {
                if (_guiIsActiveAction != null)
                {
                    _guiIsActiveAction();
                }
            }
        }        
        #endregion
    }
}
