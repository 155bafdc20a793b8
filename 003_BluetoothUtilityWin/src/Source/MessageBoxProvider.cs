using System;
using System.Windows.Interop;

namespace BluetoothUtility.Win.Source
{
    /// <summary>
    /// The window operations a message box needs; WrapClosed reports when the window has closed.
    /// </summary>
    public interface IMessageBox
    {
        event EventHandler WrapClosed;
        void Close();
        bool? ShowDialog();
        object DataContext { get; set; }
        void Show();
    }

    /// <summary>
    /// Provides message box view models, with zero, one or two button actions, and windows to host
    /// them.
    /// </summary>
    public interface IMessageBoxProvider
    {
        MessageBoxViewModel GetMessageBox();
        MessageBoxViewModel GetMessageBox(Action confirmAction);
        MessageBoxViewModel GetMessageBox(Action confirmAction, Action declineAction);
        IMessageBox GetMessageBoxWindow();
    }
}
