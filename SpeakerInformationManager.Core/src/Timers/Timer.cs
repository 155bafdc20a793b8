/*
 * Runs a callback once, with its state, after dueTime milliseconds on the default scheduler.
 * Dispose cancels the token, and OnlyOnRanToCompletion then skips the callback if the delay has
 * not finished.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
namespace SpeakerInformationManager.Core.Timers
{
    internal sealed class Timer : CancellationTokenSource, IDisposable
    {
        internal Timer(TimerCallback callback, object state, int dueTime, int period)
        {
            Task.Delay(dueTime, Token).ContinueWith((t, s) =>
            {
                var tuple = (Tuple<TimerCallback, object>)s;
                tuple.Item1(tuple.Item2);
            }, Tuple.Create(callback, state), CancellationToken.None,
               TaskContinuationOptions.OnlyOnRanToCompletion | TaskContinuationOptions.ExecuteSynchronously,
               TaskScheduler.Default);
        }

        public void Dispose()
        {
            Cancel();
        }
    }
}
