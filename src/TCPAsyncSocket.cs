/*
 * Wraps one TCP socket so that connecting, receiving and sending all run asynchronously and report
 * through events. A connect races BeginConnect against a DelayedCallback timeout, and whichever
 * reaches BeginConnectCallback first starts the receive operation and raises OnConnectAttempt. The
 * receive operation appends each completed chunk to ReceiveStream and raises OnReceiveData.
 * SendAsync queues bytes in sendBuffer for the send operation to drain. Close tears everything
 * down once, raises OnClose only if the socket had been seen connected, and then detaches every
 * handler.
 */
using System;
using System.Net.Sockets;
using System.Net;
using System.IO;
using System.Timers;

namespace AsyncSocket
{
    public delegate void OnAsyncSocketEventDel(TCPAsyncSocket asyncSocket);
    public delegate void OnAsyncOpActionCompleteDel(SocketAsyncEventArgs eventArgs);
    public delegate void OnAsyncOpActionDel(SocketAsyncEventArgs eventArgs, ref bool willRaiseEvent, ref bool opWasPerformed);

    /// <summary>
    /// This is a fully asynchronous socket. 
    /// The design ensures that only only asynccallback is ever active at one time
    /// so the state of the asyncsocket cannot be changed by competing threads
    /// unless it is during a direct function call like ConnectAsync.
    /// </summary>
    public class TCPAsyncSocket : IDisposable
    {
        public Socket Socket { get; private set; }

        public Stream ReceiveStream { get; private set; }

        AsyncSocketOp recvAsyncOp = new AsyncSocketOp(10000);
        AsyncSocketOp sendAsyncOp = new AsyncSocketOp(10000);

        LinkedListStream sendBuffer = new LinkedListStream();
        /// <summary>
        /// Records whether the socket was seen connected, either in Init or when a connect
        /// completes. Close raises OnClose only while this is true, so a connect that fails or
        /// times out raises OnConnectAttempt but no OnClose.
        /// </summary>
        bool lastConnectState = false;

        public event OnAsyncSocketEventDel OnConnectAttempt;
        public event OnAsyncSocketEventDel OnReceiveData;
        public event Action<TCPAsyncSocket, string> OnClose;

        DelayedCallback connectCallback;
        bool isWaitingForConnectCallback;
        /// <summary>
        /// Set once by Close. From then on Connected reports false, even while the underlying
        /// Socket still reports connected.
        /// </summary>
        bool isClosing;
        private int total;

        /// <summary>
        /// Creates an unconnected IPv4 TCP socket, so nothing is received until ConnectAsync
        /// succeeds.
        /// </summary>
        public TCPAsyncSocket(int bufferSize, Stream receiveStream)
        {
            Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            
            Init(socket, bufferSize, receiveStream);
        }

        /// <summary>
        /// Wraps an existing socket, such as one from an accept. If it is already connected, Init
        /// starts receiving at once and sets lastConnectState, so a later Close raises OnClose.
        /// </summary>
        public TCPAsyncSocket(Socket socket, int bufferSize, Stream receiveStream)
        {
            Init(socket, bufferSize, receiveStream);
        }


        void Init(Socket socket, int bufferSize, Stream receiveStream)
        {
            this.Socket = socket;
            ReceiveStream = receiveStream;
            lastConnectState = Connected;

            recvAsyncOp.OnAsyncOpAction += recvAsyncOp_OnAsyncOpAction;
            recvAsyncOp.OnAsyncOpActionComplete += recvAsyncOp_OnAsyncOpActionComplete;
            sendAsyncOp.OnAsyncOpAction += sendAsyncOp_OnAsyncOpAction;

            recvAsyncOp.DebugStr = "Recv";
            sendAsyncOp.DebugStr = "Tran";

            if(Socket.Connected)
            {
                recvAsyncOp.Start();
            }
        }

 
        /// <summary>
        /// Exceptions are swallowed because one escaping a finalizer ends the process.
        /// </summary>
        ~TCPAsyncSocket()
        {
            try
            {
                Dispose();
            }
            catch (Exception) { }
        }

        public void Dispose()
        {
            GC.SuppressFinalize(this);

            // Also closes a socket that never connected, which drops a pending connect. Close
            // itself does nothing on a socket that is already closing.
            Close("TCPAsyncSocket.Dispose()");
        }

        /// <summary>
        /// The timeout is a separate DelayedCallback that calls BeginConnectCallback with a null
        /// result, so a connect that has no answer after timeout ends the same way as a completed
        /// one.
        /// </summary>
        public void ConnectAsync(IPAddress ip, int port, TimeSpan timeout)
        {
            try
            {
                // The lock is held while both calls are made, so a completion on another thread
                // waits in BeginConnectCallback until connectCallback is assigned and can still
                // stop the timer.
                lock (this)
                {
                    isWaitingForConnectCallback = true;
                    Socket.BeginConnect(ip, port, new AsyncCallback(BeginConnectCallback), null);
                    connectCallback = DelayedCallback.Invoke(timeout, new AsyncCallback(BeginConnectCallback), new object[] { null });
                }
            }
            catch (Exception)
            {
                // Ends the attempt as a failed connect does, so OnConnectAttempt tells the caller.
                BeginConnectCallback(null);
                Close("TCPAsyncSocket.ConnectAsync() failed");
            }
        }


        void BeginConnectCallback(IAsyncResult res)
        {
            // The connect completion and the timeout both call this method, and whichever runs
            // first clears the flag under the lock. The second caller then returns without doing
            // anything.
            lock (this)
            {
                if (!isWaitingForConnectCallback) return;
                isWaitingForConnectCallback = false;

                if (connectCallback != null)
                    connectCallback.Stop();
                lastConnectState = Connected;
            }


            if (Connected)
            {
                recvAsyncOp.Start();
            }

            // Handler exceptions are dropped so that a failing subscriber cannot skip the
            // failed-connect cleanup below.
            try
            {
                if (OnConnectAttempt != null)
                    OnConnectAttempt(this);
            }
            catch { }

            // On timeout the socket is still unconnected, so Close also ends the pending
            // BeginConnect.
            if (!Connected)
            {
                Close("TCPAsyncSocket.BeginConnectCallback() failed");
            }
        }

        public bool Connected
        {
            get
            {
                return Socket.Connected && !isClosing;

            }
        }


        /// <summary>
        /// 这片代码可以做为被动式关闭连接的过程。 也就是服务器通告客户端关闭连接，客户端收到关闭通告
        /// 后也调用close()进行关闭。 首先使用Socket.. Shutdown 禁止发送和接收，然后调用Disconnect
        /// 发送FIN数据，最后再将Socket关闭。 以上代码主要作用是尽量关闭socket的内存。
        /// </summary>
        public void Close(string closeReason)
        {
            // Close runs at most once, also when two threads call it at once. Later calls,
            // including those from OnClose handlers, return here.
            lock (this)
            {
                if (isClosing) return;
                isClosing = true;
            }
            try
            {
                // Shutdown and Disconnect are tried only on a connected socket. Exceptions from
                // these calls and from Close are ignored so the rest of the teardown still runs.
                if (Socket.Connected)
                {
                    Socket.Shutdown(SocketShutdown.Both);
                    Socket.Disconnect(false);
                }

                Socket.Close();

            }
            catch (Exception) { }

            // Bytes still queued for sending are dropped.
            sendBuffer.Clear();

            byte[] buffer = new byte[ReceiveStream.Length];
            ReceiveStream.Read(buffer, 0, buffer.Length);

            recvAsyncOp.OnAsyncOpAction -= recvAsyncOp_OnAsyncOpAction;
            recvAsyncOp.OnAsyncOpActionComplete -= recvAsyncOp_OnAsyncOpActionComplete;
            sendAsyncOp.OnAsyncOpAction -= sendAsyncOp_OnAsyncOpAction;

            try
            {
                recvAsyncOp.Dispose();
            }
            catch { }

            try
            {
                sendAsyncOp.Dispose();
            }
            catch { }

            try
            {
                Socket.Dispose();
            }
            catch { }


            // Cleared before OnClose runs, so the event fires at most once. A handler that calls
            // Close again returns at the isClosing check.
            if (lastConnectState)
            {
                lastConnectState = false;

                if (OnClose != null)
                {
                    try
                    {
                        OnClose(this, closeReason);
                    }
                    catch { }
                }

            }

            // Dropping all subscribers releases their references, and a later receive or connect
            // completion finds no handler to call.
            OnConnectAttempt = null;
            OnReceiveData = null;
            OnClose = null;
        }


        /// <summary>
        /// Posts one receive into eventArgs. ReceiveAsync returns false when it finished
        /// synchronously, and in that case no completion event is raised; willRaiseEvent passes
        /// this on to the operation. If posting throws, wasOpPerformed keeps its incoming value and
        /// the socket closes.
        /// </summary>
        void recvAsyncOp_OnAsyncOpAction(SocketAsyncEventArgs eventArgs, ref bool willRaiseEvent, ref bool wasOpPerformed)
        {
            try
            {

                willRaiseEvent = Socket.ReceiveAsync(eventArgs);
                wasOpPerformed = true;
            }
            catch (Exception)
            {
                Close("TCPAsyncSocket recv failed");
            }
        }


        void recvAsyncOp_OnAsyncOpActionComplete(SocketAsyncEventArgs eventArgs)
        {
            if (eventArgs.SocketError == SocketError.Success)
            {
                // A successful receive with zero bytes is how the peer's orderly shutdown is
                // reported.
                if (eventArgs.BytesTransferred > 0)
                {
                    total += eventArgs.BytesTransferred;
                    ReceiveStream.Write(eventArgs.Buffer, eventArgs.Offset, eventArgs.BytesTransferred);
                    try
                    {
                        if (OnReceiveData != null)
                            OnReceiveData(this);
                    }
                    catch (Exception)
                    {

                    }
                }
                else
                {
                    // connection closed gracefully
                    Close("TCPAsyncSocket closed at remote end");
                    return;

                }
            }
            else
            {
                Close("TCPAsyncSocket Recv failed: " + eventArgs.SocketError.ToString());
            }
        }


        /// <summary>
        /// Does nothing when not connected, so bytes passed before a connect or after Close are
        /// dropped. The buffer is locked because GetNextDataToSend may read it on another thread.
        /// </summary>
        public void SendAsync(byte[] data)
        {
            if (Connected)
            {
                lock (sendBuffer)
                {
                    sendBuffer.Write(data);
                }
                sendAsyncOp.Start();
            }
        }


        /// <summary>
        /// Fills eventArgs with the next chunk and posts the send. SetBuffer limits the send to
        /// that chunk's length, not the whole buffer. When there is nothing to send, nothing is
        /// posted and wasOpPerformed keeps its incoming value.
        /// </summary>
        void sendAsyncOp_OnAsyncOpAction(SocketAsyncEventArgs eventArgs, ref bool willRaiseEvent, ref bool wasOpPerformed)
        {
            try
            {
                byte[] data = GetNextDataToSend();

                if (data != null && data.Length > 0)
                {
                    Buffer.BlockCopy(data, 0, eventArgs.Buffer, 0, data.Length);
                    eventArgs.SetBuffer(0, data.Length);

                    willRaiseEvent = Socket.SendAsync(eventArgs);
                    wasOpPerformed = true;
                }
            }
            catch (Exception)
            {
                Close("TCPAsyncSocket send failed");
            }
        }

        /// <summary>
        /// Takes at most sendAsyncOp.BufferSize bytes from sendBuffer. With 25000 bytes buffered
        /// and a BufferSize of 10000, the array is 10000 long. With nothing buffered it is empty,
        /// which the caller treats as nothing to send.
        /// </summary>
        byte[] GetNextDataToSend()
        {
            lock (sendBuffer)
            {
                // get the indata, chop off remainder if buffersize is smaller than it.
                byte[] data = new byte[Math.Min(sendBuffer.Length, sendAsyncOp.BufferSize)];
                sendBuffer.Read(data);

                return data;
            }
        }
    }
}
