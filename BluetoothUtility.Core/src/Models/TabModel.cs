using System.ComponentModel;
using BluetoothUtility.Core.Interfaces;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;

namespace BluetoothUtility.Core.Models
{
    /// <summary>
    /// A type used to create tabs on particular views.
    /// </summary>
    public class TabModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Backing fields for the badge, which raise change notifications so the tab button updates
        /// live.
        /// </summary>
        private bool _showEllipse;
        private int _ellipseNumber;

        /// <summary>
        /// Constructor
        /// </summary>
        public TabModel()
        {
            // Sends the tab itself as the message, and TabbedViewModel switches to it when the
            // current tab allows.
            ExecuteCommand = new RelayCommand(() => { Messenger.Default.Send(this); });
        }

        /// <summary>
        /// Command to command tab to be switched.
        /// </summary>
        public RelayCommand ExecuteCommand { get; private set; }

        /// <summary>
        /// The content displayed on the page button.
        /// </summary>
        public string ButtonContent { get; set; }

        /// <summary>
        /// The view that will be loaded onto the tab viewmodel
        /// </summary>
        public ITabView ViewToLoad { get; set; }

        /// <summary>
        /// True if an ellipse should be shown, false if not
        /// </summary>
        public bool ShowEllipse
        {
            get { return _showEllipse; }
            set
            {
                _showEllipse = value;
                RaisePropertyChanged("ShowEllipse");
            }
        }

        /// <summary>
        /// The number which should be shown on the ellipse
        /// </summary>
        public int EllipseNumber
        {
            get { return _ellipseNumber; }
            set
            {
                _ellipseNumber = value;
                RaisePropertyChanged("EllipseNumber");
            }
        }

        /// <summary>
        /// Name of animation on forward animation
        /// </summary>
        public string AnimationName { get; set; }

        /// <summary>
        /// Property notification
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void RaisePropertyChanged(string propertyName)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null) handler(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
