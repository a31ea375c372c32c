/*
 * Runs a delegate once after a delay on a thread-pool timer. Invoke registers each instance in a
 * static list, starts a one-shot timer and returns the instance. Disposing that instance cancels a
 * pending call by removing it from the list and disposing its timer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace AsyncSocket
{
    class DelayedCallback : IDisposable
    {
        //this prevents this object from being garbage collected
        static List<DelayedCallback> callbackList = new List<DelayedCallback>();

        Timer timer;
        DelayedCallbackData data;

        public static DelayedCallback Invoke(TimeSpan delay, Delegate del, params object[] objs)
        {
            DelayedCallback cb = new DelayedCallback(new DelayedCallbackData( del, objs ));
            lock(callbackList)
                callbackList.Add(cb);
            cb.Start(delay);
            return cb;
        }
        private DelayedCallback(DelayedCallbackData data)
        {
            this.data = data;
        }
        ~DelayedCallback()
        {
            Dispose();
        }
        public void Dispose()
        {
            GC.SuppressFinalize(this);
            Stop();
        }
        public void Start(TimeSpan delay)
        {
            // An infinite period means the timer fires only once.
            lock (this)
                timer = new Timer(Callback, null, delay, Timeout.InfiniteTimeSpan);
        }

        public void Stop()
        {
            lock (callbackList)
                callbackList.Remove(this);
            lock (this)
            {
                if (timer != null)
                {
                    timer.Dispose();
                    timer = null;
                }
            }
        }

        /// <summary>
        /// Stop runs first, so the instance leaves the list and releases its timer even if the
        /// delegate throws.
        /// </summary>
        void Callback(object obj)
        {
            Stop();
            data.Invoke();
        }

    }
    public class DelayedCallbackData
    {
        Delegate del;
        Object[] objs;

        public DelayedCallbackData(Delegate del, params object[] objs)
        {
            this.del = del;
            this.objs = objs;
        }

        public void Invoke()
        {
            // The stored arguments are passed positionally; a count or type mismatch with the
            // delegate's parameters throws here.
            del.DynamicInvoke(objs);
        }
    }
}
