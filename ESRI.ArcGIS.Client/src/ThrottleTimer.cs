/*
 * Debounces calls. Each Invoke restarts a DispatcherTimer, so Action runs once, on the
 * dispatcher's thread, only after a full interval passes with no further Invoke. The Tick handler
 * stops the timer before calling Action, so a burst yields one call. Cancel drops a pending call.
 */
using System;
using System.Windows.Threading;

namespace ESRI.ArcGIS.Client
{
    // A debouncing mechanism. 
    // (Useful for expensive asynchronous operations that can't be cancelled.)
    // Inspired by http://stackoverflow.com/questions/1027099/how-to-rate-limit-asynchronous-method-calls-in-c
    internal class ThrottleTimer
    {
        DispatcherTimer throttleTimer = null;

        internal ThrottleTimer(int milliseconds)
            : this(milliseconds, null)
        { }

        internal ThrottleTimer(int milliseconds, Action handler)
        {
            Action = handler;

            throttleTimer = new DispatcherTimer()
            {
                Interval = TimeSpan.FromMilliseconds(milliseconds)
            };

            throttleTimer.Tick += (s, e) =>
            {
                throttleTimer.Stop();
                if (Action != null)
                {
                    Action();
                }
            };
        }

        public Action Action
        {
            get;
            set;
        }

        public void Invoke()
        {
            // reset
            throttleTimer.Stop();
            // Stopping and then starting resets the interval: with 300 ms, calls at 0 and 200 ms
            // fire once, at 500 ms.
            throttleTimer.Start();
        }

        internal void Cancel()
        {
            throttleTimer.Stop();
        }
    }
}
