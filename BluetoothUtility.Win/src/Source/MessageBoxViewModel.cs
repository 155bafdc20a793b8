using System;
using System.Windows.Media;
using BluetoothUtility.Core.Interfaces;
using BluetoothUtility.ResourceLibrary;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using GalaSoft.MvvmLight.Threading;

namespace BluetoothUtility.Win.Source
{
    /// <summary>
    /// One message box: its texts and optional image, the confirm and decline buttons with their
    /// actions, and the window that shows it. Any box closes on MessengerTokens.CloseMessageBox;
    /// a box closed without a button counts as declined.
    /// </summary>
    public class MessageBoxViewModel : ViewModelBase
    {
        private readonly IMessageBoxProvider _provider;
        private readonly Action _confirmAction;
        private readonly Action _declineAction;

        private IMessageBox _window;
        private MessageBoxResult _result = MessageBoxResult.Decline;

        private string _title;
        private string _content;
        private string _confirmButtonString;
        private string _declineButtonString;
        private ImageSource _imageSource;

        public MessageBoxViewModel(IMessageBoxProvider provider, Action confirmAction, Action declineAction)
        {
            _provider = provider;
            _confirmAction = confirmAction;
            _declineAction = declineAction;

            ConfirmCommand = new RelayCommand(() => Close(MessageBoxResult.Confirm, _confirmAction));
            DeclineCommand = new RelayCommand(() => Close(MessageBoxResult.Decline, _declineAction));
        }

        public RelayCommand ConfirmCommand { get; private set; }

        public RelayCommand DeclineCommand { get; private set; }

        public string Title
        {
            get { return _title; }
            set { Set(ref _title, value); }
        }

        public string Content
        {
            get { return _content; }
            set { Set(ref _content, value); }
        }

        public string ConfirmButtonString
        {
            get { return _confirmButtonString; }
            set { Set(ref _confirmButtonString, value); }
        }

        /// <summary>
        /// Empty or null hides the decline button.
        /// </summary>
        public string DeclineButtonString
        {
            get { return _declineButtonString; }
            set { Set(ref _declineButtonString, value); }
        }

        public ImageSource ImageSource
        {
            get { return _imageSource; }
            set { Set(ref _imageSource, value); }
        }

        /// <summary>
        /// Shows the box modally on the UI thread and returns the button the user chose.
        /// </summary>
        public MessageBoxResult ShowDialog()
        {
            DispatcherHelper.UIDispatcher.Invoke(() => OpenWindow().ShowDialog());

            return _result;
        }

        /// <summary>
        /// Shows the box on the UI thread and returns at once.
        /// </summary>
        public void ShowDialogAsync()
        {
            DispatcherHelper.CheckBeginInvokeOnUI(() => OpenWindow().Show());
        }

        private IMessageBox OpenWindow()
        {
            _window = _provider.GetMessageBoxWindow();
            _window.DataContext = this;
            _window.WrapClosed += (sender, args) => Messenger.Default.Unregister<object>(this, MessengerTokens.CloseMessageBox);

            Messenger.Default.Register<object>(this, MessengerTokens.CloseMessageBox, message => _window.Close());

            return _window;
        }

        private void Close(MessageBoxResult result, Action action)
        {
            _result = result;

            _window?.Close();

            action?.Invoke();
        }
    }
}
