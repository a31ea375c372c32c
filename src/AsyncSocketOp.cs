/*
 * Drives one reusable SocketAsyncEventArgs through the operations issued by the owner's
 * OnAsyncOpAction handler and hands each result to OnAsyncOpActionComplete. Start and Stop toggle
 * isStarted under the lock on this instance. StartAsyncOp runs passes on the caller's thread, and
 * eventArgs_Completed resumes them on the thread that completes a pending operation. Dispose
 * detaches the event args and both handlers, after which Start does nothing.
 */
using System;
using System.Net.Sockets;

namespace AsyncSocket
{
    /// <summary>
    /// Repeats the socket operation supplied by OnAsyncOpAction. Operations that complete
    /// synchronously loop here; pending ones continue from the Completed event. The chain ends on
    /// an error, when the action performs nothing, or after Stop.
    /// </summary>
    public class AsyncSocketOp : IDisposable
    {
        public String DebugStr { get; set; }

        /// <summary>
        /// Volatile so that the loop and the Completed handler, running on other threads, see Stop
        /// without taking the lock.
        /// </summary>
        private volatile bool isStarted;

        /// <summary>
        /// One args object serves every operation, so only one may be outstanding; isStarted keeps
        /// Start from launching a second chain.
        /// </summary>
        private SocketAsyncEventArgs EventArgs;
        private byte[] buffer;

        public event OnAsyncOpActionDel OnAsyncOpAction;
        public event OnAsyncOpActionCompleteDel OnAsyncOpActionComplete;

        public AsyncSocketOp(int bufferSize)
        {
            buffer = new byte[bufferSize];
            EventArgs = new SocketAsyncEventArgs();
            EventArgs.SetBuffer(buffer, 0, buffer.Length);
            EventArgs.Completed += new EventHandler<SocketAsyncEventArgs>(eventArgs_Completed);            
        }

        ~AsyncSocketOp()
        {
            Dispose();
        }

        /// <summary>
        /// The lock makes it wait for any pass of StartAsyncOp that is running a handler. Calling
        /// it twice is harmless, since EventArgs is checked for null.
        /// </summary>
        public void Dispose()
        {
            GC.SuppressFinalize(this);
            lock(this)
            {
                if (EventArgs != null)
                {
                    EventArgs.Completed -= new EventHandler<SocketAsyncEventArgs>(eventArgs_Completed);
                    EventArgs.Dispose();
                    EventArgs = null;
                }

                OnAsyncOpAction = null;
                OnAsyncOpActionComplete = null;
            }
        }

        public int BufferSize
        {
            get
            {
                return buffer.Length;
            }
        }
        /// <summary>
        /// Concurrent calls launch only one chain, because only the caller that flips isStarted
        /// proceeds. Passes that complete synchronously run inside this call.
        /// </summary>
        public void Start()
        {
            bool startAsyncOp = false;
            lock (this)
            {
                if (!isStarted && EventArgs != null)
                {
                    isStarted = true;
                    startAsyncOp = true;
                }
            }

            if (startAsyncOp)
            {
                StartAsyncOp(EventArgs);
            }
        }

        public void Stop()
        {
            lock (this)
            {
                isStarted = false;
            }
        }

        /// <summary>
        /// Each pass asks the action to issue an operation: willRaiseEvent means it is pending and
        /// Completed will resume the chain, while opComplete means an operation was issued. A
        /// synchronous result goes to the complete handler inline and the loop repeats. Example: a
        /// send action with an empty queue leaves opComplete false, so the loop ends and Stop runs.
        /// </summary>
        private void StartAsyncOp(SocketAsyncEventArgs asyncArgs)
        {
            bool willRaiseEvent = false;
            bool sktStarted = true;
            bool opComplete = true;
            if (asyncArgs != null)
            {
                // Stop clears isStarted, which ends the loop after the current pass.
                while (!willRaiseEvent && opComplete && sktStarted && isStarted)
                {
                    willRaiseEvent = false;
                    sktStarted = false;
                    opComplete = false;
                    // A throwing handler leaves sktStarted and opComplete false, so the loop ends
                    // and the op stops.
                    try
                    {
                        lock(this)
                        {
                            var opDel = OnAsyncOpAction;
                            if (opDel != null)
                            {
                                opDel(asyncArgs, ref willRaiseEvent, ref opComplete);
                                sktStarted = asyncArgs.SocketError == SocketError.Success;
                                if (opComplete && ! willRaiseEvent)
                                {
                                    var comDel = OnAsyncOpActionComplete;
                                    if(comDel != null)
                                        comDel(asyncArgs);
                                }
                            }
                        }                                               
                    }
                    catch
                    {

                    }
                }
            }
            // After a pending operation both flags are still true, so isStarted stays set while
            // Completed is awaited.
            if (!sktStarted || !opComplete)
            {
                Stop();
            }   
        }

        

        void eventArgs_Completed(object sender, SocketAsyncEventArgs e)
        {
            if (e != null)
            {
                var del = OnAsyncOpActionComplete;
                if(del != null)
                {
                    del(e);
                }

                bool isDatagramReceive = false;
                // A datagram receive may carry zero bytes and still continue; any other operation
                // with zero bytes, or any error, stops the chain.
                if (e.LastOperation == SocketAsyncOperation.ReceiveFrom ||
                   e.LastOperation == SocketAsyncOperation.ReceiveMessageFrom)
                {
                    isDatagramReceive = true;
                }

                if (e.SocketError == SocketError.Success && isStarted &&
                    (isDatagramReceive || e.BytesTransferred > 0))
                {
                    StartAsyncOp(e);
                }
                else
                {
                    Stop();
                }
            }
        }

        private void Debug(String str)
        {
        }
    }
}
