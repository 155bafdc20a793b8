using System.Windows;
using BluetoothUtility.Core;

namespace BluetoothUtility.Win.View
{
    /// <summary>
    /// The main window; its DataContext is the PresenterViewModel.
    /// </summary>
    public partial class Presenter : Window
    {
        public Presenter()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The "speaker not found" action of the no-speaker panel.
        /// </summary>
        private void OnSpeakerNotFound(object sender, RoutedEventArgs e)
        {
            (DataContext as PresenterViewModel)?.RequestManualDeviceModeChange(sender, e);
        }
    }
}
