/*
 * Display overloads hand back the pressed button as a MessageBoxResult, while DisplayAsync
 * overloads return nothing, so the caller learns their outcome only through any confirm and
 * decline actions it supplies.
 */
using System;

namespace BluetoothUtility.Core.Interfaces
{
    /// <summary>
    /// Defines the blocking and non-blocking dialog services
    /// </summary>
    public interface IMessageBoxService
    {
        MessageBoxResult Display(string title, string content, string confirmButtonString,
            string declineButtonString = "");

        MessageBoxResult Display(string title, string content, string confirmButtonString, Action confirmButtonAction);

        /// <summary>
        /// Full form: both button labels, plus an action for each button alongside the returned
        /// result.
        /// </summary>
        MessageBoxResult Display(string title,
            string content,
            string confirmButtonString,
            string declineButtonString,
            Action confirmButtonAction,
            Action declineButtonAction);

        void DisplayAsync(string title, 
            string content, 
            string confirmButtonString, 
            string declineButtonString = "");

        void DisplayAsync(string title,
           string content,
           string confirmButtonString,
           Action confirmButtonAction);

        /// <summary>
        /// Image-bearing variants take a Uri and exist only in the non-returning form; this one
        /// takes no button label at all.
        /// </summary>
        void DisplayAsync(string title, string content, Uri imageLocation);

        void DisplayAsync(string title, string content, Uri imageLocation, string confirmButtonString, Action confirmButtonAction);
 
        void DisplayAsync(string title, 
            string content, 
            string confirmButtonString,
            string declineButtonString,
            Action confirmButtonAction, 
            Action declineButtonAction);

        void CloseMessageBoxes();
    }

    /// <summary>
    /// Two-valued result of the Display overloads, one value per button.
    /// </summary>
    public enum MessageBoxResult
    {
        Confirm,
        Decline
    }
}
