/*
 * Separates message box windows from their view models. IMessageBox is the window surface, and
 * IMessageBoxProvider supplies both view models and windows. The provider passes itself into each
 * view model it builds, along with the button actions.
 */
using System;
using System.Windows.Interop;

namespace BluetoothUtility.Win.Source
{
    public interface IMessageBox
    {
        event EventHandler WrapClosed;
        void Close();
        bool? ShowDialog();
        object DataContext { get; set; }
        void Show();
    }

    public interface IMessageBoxProvider
    {
        MessageBoxViewModel GetMessageBox();
        MessageBoxViewModel GetMessageBox(Action confirmAction);
        MessageBoxViewModel GetMessageBox(Action confirmAction, Action declineAction);
        IMessageBox GetMessageBoxWindow();
    }

    /// <summary>
    /// Builds each message box view model with the actions its buttons run, and a new window
    /// for each box shown.
    /// </summary>
    internal class MessageBoxProvider : IMessageBoxProvider
    {
        public MessageBoxViewModel GetMessageBox()
        {
            // Missing actions become null.
            return GetMessageBox(null, null);
        }

        public MessageBoxViewModel GetMessageBox(Action confirmAction)
        {
            return GetMessageBox(confirmAction, null);
        }

        public MessageBoxViewModel GetMessageBox(Action confirmAction, Action declineAction)
        {
            return new MessageBoxViewModel(this, confirmAction, declineAction);
        }

        public IMessageBox GetMessageBoxWindow()
        {
            // Each call returns a new window, never a shared one.
            return new MessageBox();
        }
    }
}
