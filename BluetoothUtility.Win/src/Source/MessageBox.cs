using System;
using Logger.Core;
using System.Windows;
using BluetoothUtility.Core;
using DeviceLibrary.Core;
using SpeakerInformationManager.Core.Interfaces;
using GalaSoft.MvvmLight.Threading;

namespace BluetoothUtility.Win.Source
{
    /// <summary>
    /// Interaction logic for MessageBox.xaml
    /// </summary>
    public partial class MessageBox : Window, IMessageBox
    {
        /// <summary>
        /// Passes Closed on to IMessageBox users, with this box as sender.
        /// </summary>
        public event EventHandler WrapClosed;

        public MessageBox()
        {
            InitializeComponent();

            // Owned by the main window so it stays above it; a message box can only be built after
            // MainWindow exists.
            Owner = Application.Current.MainWindow;

            Closed += (sender, args) =>
            {
                Application.Current.MainWindow.IsEnabled = true;
                WrapClosed?.Invoke(this, args);
            };
        }

        void IMessageBox.Close()
        {
            // Marshals to the UI thread so Close can be called from any thread; it also re-enables
            // the main window that Show disabled.
            DispatcherHelper.CheckBeginInvokeOnUI(() =>
            {
                Application.Current.MainWindow.IsEnabled = true;
                Close();
            });
        }

        bool? IMessageBox.ShowDialog()
        {
            return ShowDialog();
        }

        void IMessageBox.Show()
        {
            // Non-modal Show disables the main window by hand; closing the box in any way re-enables
            // it, while ShowDialog relies on its own modality.
            Application.Current.MainWindow.IsEnabled = false;

            Show();
        }

        object IMessageBox.DataContext
        {
            get
            {
                return DataContext;
            }

            set
            {
                DataContext = value;
            }
        }
    }
}
