using System;
using System.Threading;

namespace AsyncSocket
{
    /// <summary>
    /// Runs the delegate every interval ms on a thread-pool timer, starting immediately.
    /// </summary>
    internal class TaskTimer : IDisposable
    {
        private Timer timer;
        private TaskTimerDelegate taskTimerDelegate;
        private int lockCallback;

        public TaskTimer(TaskTimerDelegate taskTimerDelegate, int interval)
        {
            this.taskTimerDelegate = taskTimerDelegate;
            timer = new Timer(Callback, null, 0, interval);
        }

        void Callback(object obj)
        {
            // Skips a tick while the previous run is still in progress; the flag is taken
            // atomically, so two ticks cannot both run. Exceptions are swallowed so the timer
            // keeps firing.
            if (this.taskTimerDelegate != null && Interlocked.CompareExchange(ref lockCallback, 1, 0) == 0)
            {
                try
                {
                    taskTimerDelegate();
                }
                catch(Exception)
                {

                }
                finally
                {
                    Interlocked.Exchange(ref lockCallback, 0);
                }
            }
        }

        public void Dispose()
        {

        }
    }
}
