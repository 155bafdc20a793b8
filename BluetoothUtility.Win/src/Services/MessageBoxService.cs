/*
 * Turns display requests into message box view models. Each call asks the provider for a new view
 * model, carrying any button actions, then fills in the title, text, button labels and, in some
 * overloads, a frozen image before showing it. Display overloads return the result of the view
 * model's ShowDialog. DisplayAsync overloads call ShowDialogAsync and return nothing to the
 * caller. CloseMessageBoxes touches no box directly; it broadcasts on the default messenger, so
 * only boxes registered for that token react.
 */
using System;
using System.Windows.Media.Imaging;
using BluetoothUtility.Core.Interfaces;
using BluetoothUtility.Win.Source;
using GalaSoft.MvvmLight.Messaging;
using BluetoothUtility.ResourceLibrary;
using Logger.Core;

namespace BluetoothUtility.Win.Services
{
    internal class MessageBoxService : IMessageBoxService
    {
        /// <summary>
        /// Called once per display request, so each box gets its own view model from it.
        /// </summary>
        private readonly IMessageBoxProvider _provider;
        /// <summary>
        /// Logger named after the declaring type found through reflection, here MessageBoxService.
        /// </summary>
        private static readonly ILog Log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        public MessageBoxService(IMessageBoxProvider provider)
        {
            _provider = provider;
        }

        /// <summary>
        /// Without actions the provider gets null for both, so the caller acts on the returned
        /// result instead.
        /// </summary>
        MessageBoxResult IMessageBoxService.Display(string title, string content, string confirmButtonString, string declineButtonString)
        {
            var messageBox = _provider.GetMessageBox();
            messageBox.Title = title;
            messageBox.Content = content;
            messageBox.ConfirmButtonString = confirmButtonString;
            messageBox.DeclineButtonString = declineButtonString;
            return SpawnMessageBox(messageBox);
        }

        /// <summary>
        /// With only a confirm action, DeclineButtonString is left unset, so the decline label is
        /// whatever the view model starts with.
        /// </summary>
        MessageBoxResult IMessageBoxService.Display(string title, string content, string confirmButtonString, Action confirmButtonAction)
        {
            var messageBox = _provider.GetMessageBox(confirmButtonAction);
            messageBox.Title = title;
            messageBox.Content = content;
            messageBox.ConfirmButtonString = confirmButtonString;
            return SpawnMessageBox(messageBox);
        }

        MessageBoxResult IMessageBoxService.Display(string title, string content, string confirmButtonString, string declineButtonString, Action confirmButtonAction, Action declineButtonAction)
        {
            var messageBox = _provider.GetMessageBox(confirmButtonAction, declineButtonAction);
            messageBox.Title = title;
            messageBox.Content = content;
            messageBox.ConfirmButtonString = confirmButtonString;
            messageBox.DeclineButtonString = declineButtonString;
            return SpawnMessageBox(messageBox);
        }

        void IMessageBoxService.DisplayAsync(string title, string content, string confirmButtonString, string declineButtonString)
        {
            var messageBox = _provider.GetMessageBox();
            messageBox.Title = title;
            messageBox.Content = content;
            messageBox.ConfirmButtonString = confirmButtonString;
            messageBox.DeclineButtonString = declineButtonString;
            SpawnAsyncMessageBox(messageBox);
        }

        void IMessageBoxService.DisplayAsync(string title, string content, string confirmButtonString, Action confirmButtonAction)
        {
            var messageBox = _provider.GetMessageBox(confirmButtonAction);
            messageBox.Title = title;
            messageBox.Content = content;
            messageBox.ConfirmButtonString = confirmButtonString;
            SpawnAsyncMessageBox(messageBox);
        }

        /// <summary>
        /// Neither button label is set, and the provider gets null for both actions.
        /// </summary>
        void IMessageBoxService.DisplayAsync(string title, string content, Uri imageLocation)
        {
            var messageBox = _provider.GetMessageBox();
            messageBox.Title = title;
            messageBox.Content = content;
            var image = new BitmapImage(imageLocation);
            // Freezing makes the bitmap read-only, and a frozen WPF Freezable can be read from
            // threads other than the one that created it.
            image.Freeze();
            messageBox.ImageSource = image;
            SpawnAsyncMessageBox(messageBox);
        }

        void IMessageBoxService.DisplayAsync(string title, string content, Uri imageLocation, string confirmButtonString, Action confirmButtonAction)
        {
            var messageBox = _provider.GetMessageBox(confirmButtonAction);
            messageBox.Title = title;
            messageBox.Content = content;
            messageBox.ConfirmButtonString = confirmButtonString;
            var image = new BitmapImage(imageLocation);
            image.Freeze();
            messageBox.ImageSource = image;
            SpawnAsyncMessageBox(messageBox);
        }

        void IMessageBoxService.DisplayAsync(string title, string content, string confirmButtonString, string declineButtonString, Action confirmButtonAction, Action declineButtonAction)
        {
            var messageBox = _provider.GetMessageBox(confirmButtonAction, declineButtonAction);
            messageBox.Title = title;
            messageBox.Content = content;
            messageBox.ConfirmButtonString = confirmButtonString;
            messageBox.DeclineButtonString = declineButtonString;
            SpawnAsyncMessageBox(messageBox);
        }

        void IMessageBoxService.CloseMessageBoxes()
        {
            Log.Info("Broadcasting [CloseMessageBox]");
            // Sends null as the payload, so recipients act on the token alone; a recipient
            // registered without this token does not get the message.
            Messenger.Default.Send<object>(null, MessengerTokens.CloseMessageBox);
        }

        private MessageBoxResult SpawnMessageBox(MessageBoxViewModel vm)
        {
            Log.Debug("Spawning MessageBox");
            // The result is exactly what the view model's ShowDialog gives back; this method adds
            // only the log line.
            return vm.ShowDialog();
        }

        private void SpawnAsyncMessageBox(MessageBoxViewModel vm)
        {
            Log.Debug("Spawning AsyncMessageBox");
            // Whatever ShowDialogAsync returns is discarded, so the caller cannot wait for or see
            // the user's choice here and can react only through the button actions.
            vm.ShowDialogAsync();
        }
    }
}
