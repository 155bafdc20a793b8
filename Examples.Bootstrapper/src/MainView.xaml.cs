/*
 * Builds the main window, binds it to the view model, and connects the window's Close X to the
 * view model's static DisableClose and EnableClose events. Those events can be raised from
 * thread-pool threads, so each handler marshals the menu change onto this window's dispatcher.
 */
using System;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;

namespace Examples.Bootstrapper
{
    /// <summary>
    /// Interaction logic for MainView.xaml
    /// </summary>
    public partial class MainView
    {
        public MainView(MainViewModel viewModel)
        {
            InitializeComponent();

            #region DO NOT REMOVE - DISABLES AND ENABLES CLOSE X

            // Both are declared as null first so each lambda can refer to itself and unsubscribe;
            // after one run each, later raises do nothing.
            EventHandler disabledClose = null;
            EventHandler enableClose = null;

            disabledClose = (sender, e) =>
            {
                // Invoke blocks the raising thread until the UI thread has grayed the system
                // menu's Close item, since a window handle's menu must be changed on its own
                // thread.
                Dispatcher.Invoke(DispatcherPriority.Normal, (Action)(() =>
                {
                    WindowInteropHelper helper = new WindowInteropHelper(this);
                    NativeMethods.EnableMenuItem(NativeMethods.GetSystemMenu(helper.Handle, false), NativeMethods.SC_CLOSE, NativeMethods.MF_BYCOMMAND | NativeMethods.MF_GRAYED);
                }));

                MainViewModel.DisableClose -= disabledClose;
            };

            enableClose = (sender, e) =>
            {
                Dispatcher.Invoke(DispatcherPriority.Normal, (Action)(() =>
                {
                    WindowInteropHelper helper = new WindowInteropHelper(this);
                    NativeMethods.EnableMenuItem(NativeMethods.GetSystemMenu(helper.Handle, false), NativeMethods.SC_CLOSE, NativeMethods.MF_BYCOMMAND | NativeMethods.MF_ENABLED);
                }));

                MainViewModel.EnableClose -= enableClose;
            };

            MainViewModel.DisableClose += disabledClose;
            MainViewModel.EnableClose += enableClose;
            #endregion

            DataContext = viewModel;           
        }
    }
}
