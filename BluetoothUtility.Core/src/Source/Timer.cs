using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using BluetoothUtility.Core.Interfaces;
using Logger.Core;

namespace BluetoothUtility.Core.Source
{
    /// <summary>
    /// This class is used to trigger an event after a desired time
    /// </summary>
    internal sealed class Timer : CancellationTokenSource, ITimer
    {
        private bool _disposed;
        private int _duration;

        int ITimer.Duration { get { return _duration; } }

        public event EventHandler TimerFinished;

        /// <summary>
        /// Start a new timer having provided duration
        /// </summary>
        /// <param name="duration">To be provided in milliseconds</param>
        void ITimer.Start(int duration)
        {
            TimerExecute(duration, () =>
                {
                    // The null check skips raising when nobody has subscribed.
                    if (TimerFinished != null)
                    {
                        TimerFinished(this, EventArgs.Empty);
                    }
                });
        }

        /// <summary>
        /// Start a new timer having provided duration for use with called dialogs which will already receive
        /// a finish event. No additional event is fired.
        /// </summary>
        /// <param name="duration">To be provided in milliseconds</param>
        /// <param name="timerFinishedAction">The action to perform at the end of this timer session</param>
        void ITimer.Start(int duration, Action timerFinishedAction)
        {
            TimerExecute(duration, timerFinishedAction);
        }

        /// <summary>
        /// Shared by both Start overloads. A closed timer only logs a warning and schedules
        /// nothing, so the action never runs.
        /// </summary>
        private void TimerExecute(int duration, Action timerAction)
        {
            if (_disposed)
            {
                Log.Warn("Not starting timer as _disposed");
                return;
            }

            // Stored before scheduling so Duration reports the most recently requested delay, even
            // if a later Start overlapped it.
            _duration = duration;

            // All sessions share this source's single token, so one Cancel stops every pending
            // delay, and after that the token stays cancelled. A negative duration other than -1
            // makes Task.Delay throw here.
            Task.Delay(duration, Token).ContinueWith(
                state =>
                {
                    Log.Info("Timer elapsed");

                    // Runs on a thread-pool thread, not the caller's thread. NotOnCanceled keeps
                    // cancelled delays from running the action.
                    timerAction();
                },
                TaskContinuationOptions.NotOnCanceled);
        }

        /// <summary>
        /// Cancel any running timer session
        /// </summary>
        void ITimer.Cancel()
        {
            if (_disposed)
            {
                Log.Warn("Not calling cancel as _disposed");
                return;
            }

            Log.Debug("Timer has been cancelled");
            // Cancels the token inherited from CancellationTokenSource, which the pending delays
            // were created with.
            Cancel();
        }

        /// <summary>
        /// Close this timer (dispose)
        /// </summary>
        void ITimer.Close()
        {
            if (_disposed)
            {
                return;
            }
                        
            // Cancel comes before Dispose so pending delays end as cancelled and their actions
            // never run.
            Cancel();
            Dispose();

            // The flag is set last, and a second Close does nothing because of the check above.
            _disposed = true;
        }

        private static readonly ILog Log = LogManager.GetLogger<Timer>();
    }
}
