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
        private bool lockCallback;

        public TaskTimer(TaskTimerDelegate taskTimerDelegate, int interval)
        {
            this.taskTimerDelegate = taskTimerDelegate;
            timer = new Timer(Callback, null, 0, interval);
        }

        void Callback(object obj)
        {
            // Skips a tick while the previous run is still in progress. Exceptions are swallowed
            // so the timer keeps firing.
            if (this.taskTimerDelegate != null && ! lockCallback)
            {
                try
                {
                    lockCallback = true;
                    taskTimerDelegate();
                }
                catch(Exception)
                {

                }
                finally
                {
                    lockCallback = false;
                }
            }
        }

        public void Dispose()
        {

        }
    }
}
