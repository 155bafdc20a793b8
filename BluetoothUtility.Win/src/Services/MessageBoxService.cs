using System;
using System.Windows.Media.Imaging;
using BluetoothUtility.Core.Interfaces;
using BluetoothUtility.Win.Source;
using GalaSoft.MvvmLight.Messaging;
using BluetoothUtility.ResourceLibrary;
using Logger.Core;

namespace BluetoothUtility.Win.Services
{
    /// <summary>
    /// Builds a message box view model from the provider, fills its texts and shows it either
    /// modally or without blocking.
    /// </summary>
    internal class MessageBoxService : IMessageBoxService
    {
        private readonly IMessageBoxProvider _provider;
        private static readonly ILog Log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        public MessageBoxService(IMessageBoxProvider provider)
        {
            _provider = provider;
        }

        /// <summary>
        /// Modal display with two buttons and no actions; the caller acts on the returned result.
        /// </summary>
        MessageBoxResult IMessageBoxService.Display(string title, string content, string confirmButtonString, string declineButtonString)
        {
            var window = _provider.GetMessageBox();
            window.Title = title;
            window.Content = content;
            window.ConfirmButtonString = confirmButtonString;
            window.DeclineButtonString = declineButtonString;
            return SpawnMessageBox(window);
        }

        /// <summary>
        /// Only the confirm button text is set here, so the decline button keeps whatever the
        /// provider gives it.
        /// </summary>
        MessageBoxResult IMessageBoxService.Display(string title, string content, string confirmButtonString, Action confirmButtonAction)
        {
            var window = _provider.GetMessageBox(confirmButtonAction);
            window.Title = title;
            window.Content = content;
            window.ConfirmButtonString = confirmButtonString;
            return SpawnMessageBox(window);
        }

        MessageBoxResult IMessageBoxService.Display(string title, string content, string confirmButtonString, string declineButtonString, Action confirmButtonAction, Action declineButtonAction)
        {
            var window = _provider.GetMessageBox(confirmButtonAction, declineButtonAction);
            window.Title = title;
            window.Content = content;
            window.ConfirmButtonString = confirmButtonString;
            window.DeclineButtonString = declineButtonString;
            return SpawnMessageBox(window);
        }

        /// <summary>
        /// Returns at once; any outcome is seen only through the provider's default handling since
        /// no actions are passed.
        /// </summary>
        void IMessageBoxService.DisplayAsync(string title, string content, string confirmButtonString, string declineButtonString)
        {
            var window = _provider.GetMessageBox();
            window.Title = title;
            window.Content = content;
            window.ConfirmButtonString = confirmButtonString;
            window.DeclineButtonString = declineButtonString;
            SpawnAsyncMessageBox(window);
        }

        void IMessageBoxService.DisplayAsync(string title, string content, string confirmButtonString, Action confirmButtonAction)
        {
            var window = _provider.GetMessageBox(confirmButtonAction);
            window.Title = title;
            window.Content = content;
            window.ConfirmButtonString = confirmButtonString;
            SpawnAsyncMessageBox(window);
        }

        /// <summary>
        /// Image-only box: no button texts are set, so the provider defaults apply.
        /// </summary>
        void IMessageBoxService.DisplayAsync(string title, string content, Uri imageLocation)
        {
            var window = _provider.GetMessageBox();
            window.Title = title;
            window.Content = content;
            var image = new BitmapImage(imageLocation);
            // Freezing makes the bitmap read-only and usable from threads other than the one that
            // created it.
            image.Freeze();
            window.ImageSource = image;
            SpawnAsyncMessageBox(window);
        }

        void IMessageBoxService.DisplayAsync(string title, string content, Uri imageLocation, string confirmButtonString, Action confirmButtonAction)
        {
            var window = _provider.GetMessageBox(confirmButtonAction);
            window.Title = title;
            window.Content = content;
            window.ConfirmButtonString = confirmButtonString;
            var image = new BitmapImage(imageLocation);
            image.Freeze();
            window.ImageSource = image;
            SpawnAsyncMessageBox(window);
        }

        void IMessageBoxService.DisplayAsync(string title, string content, string confirmButtonString, string declineButtonString, Action confirmButtonAction, Action declineButtonAction)
        {
            var window = _provider.GetMessageBox(confirmButtonAction, declineButtonAction);
            window.Title = title;
            window.Content = content;
            window.ConfirmButtonString = confirmButtonString;
            window.DeclineButtonString = declineButtonString;
            SpawnAsyncMessageBox(window);
        }

        /// <summary>
        /// Sends a null payload on the CloseMessageBox token; every open box registered for that
        /// token is expected to close itself.
        /// </summary>
        void IMessageBoxService.CloseMessageBoxes()
        {
            Log.Info("Broadcasting [CloseMessageBox]");
            Messenger.Default.Send<object>(null, MessengerTokens.CloseMessageBox);
        }

        /// <summary>
        /// Blocks until the dialog closes and passes its result back to the caller.
        /// </summary>
        private MessageBoxResult SpawnMessageBox(MessageBoxViewModel vm)
        {
            Log.Debug("Spawning MessageBox");
            return vm.ShowDialog();
        }

        /// <summary>
        /// Does not wait for the dialog, so the DisplayAsync overloads return nothing.
        /// </summary>
        private void SpawnAsyncMessageBox(MessageBoxViewModel vm)
        {
            Log.Debug("Spawning AsyncMessageBox");
            vm.ShowDialogAsync();
        }
    }
}
