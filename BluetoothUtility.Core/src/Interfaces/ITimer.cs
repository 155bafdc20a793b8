/*
 * Implemented by Timer: Start waits duration milliseconds, then raises TimerFinished or runs the
 * given action.
 */
using System;

namespace BluetoothUtility.Core.Interfaces
{
    internal interface ITimer
    {
        int Duration { get; }
        event EventHandler TimerFinished;
        void Start(int duration);
        void Start(int duration, Action timerFinishedAction);
        void Cancel();
        void Close();
    }
}
