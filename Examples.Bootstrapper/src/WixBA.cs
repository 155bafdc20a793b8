using System.Windows.Threading;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

namespace Examples.Bootstrapper
{
    public class WixBa : BootstrapperApplication
    {

        // Property accessible from MainViewModel.cs
        // ReSharper disable once MemberCanBeProtected.Global ACCESSED BY MainViewModel.cs
        public static Dispatcher BootstrapperDispatcher { get; private set; }

        protected override void Run()
        {
            Engine.Log(LogLevel.Verbose, "Launching custom Contoso Service App Installer UX");

            // Saved statically so the view model can shut this dispatcher down from any thread.
            BootstrapperDispatcher = Dispatcher.CurrentDispatcher;

            var viewModel = new MainViewModel(this);

            // Asynchronous; detect callbacks may come before GUIIsActive is set and are deferred
            // until then.
            viewModel.Bootstrapper.Engine.Detect();

            var view = new MainView(viewModel);

            // Raises PropertyChanged, which runs any plan choice deferred during detection.
            viewModel.GUIIsActive = true;
            view.Closed += delegate { BootstrapperDispatcher.InvokeShutdown(); };            

            Dispatcher.Run(); // <----------------- Returns after clicking done.

            // The apply status is the exit code, so a failed install does not report success.
            Engine.Quit(viewModel.StatusCode);
        }        
    }
}
