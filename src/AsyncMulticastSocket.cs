/*
 * Runs one multicast UDP socket through two AsyncSocketOp loops: a receive loop started in Init
 * that raises ReceiveData with a copy of each datagram, and a send loop, started by Send, that
 * drains a queue of copied buffers to the group. Every failure path ends in Close, which shuts the
 * socket, drops queued data, disposes both ops and sets socket to null. The reconnect tick then
 * sees null and calls TryReconnect, whose Init builds fresh ops. The constructor runs that tick
 * once itself, so the socket opens before it returns if it can.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Net;
using System.Timers;

namespace AsyncSocket
{
    /// <summary>
    /// data is a fresh array sized to the datagram, so a handler may keep it.
    /// </summary>
    public delegate void ReceiveDataHandler(AsyncMulticastSocket socket, byte[] data);

    /// <summary>
    /// UDP socket for EndPoint's multicast group, joined to it unless send-only. Any socket error
    /// closes it. While it is closed, a 5 s timer tries to create it again.
    /// </summary>
    public class AsyncMulticastSocket : IDisposable
    {
        /// <summary>
        /// Taken only by reconnectTimer_Tick, with no wait, so a tick that overlaps another one or
        /// the constructor's own call skips instead of queueing.
        /// </summary>
        readonly object connectTimerLock = new object();

        private Socket socket;
        private AsyncSocketOp recvAsyncOp;
        private AsyncSocketOp sendAsyncOp;
      
        private Timer reconnectTimer = new Timer();
        /// <summary>
        /// FIFO of copies made by Send, guarded by locking the list itself; the send action takes
        /// from its head.
        /// </summary>
        private readonly LinkedList<byte[]> sendBuffer = new LinkedList<byte[]>();
        private int bufferSize;
        private int ttl;
        private bool txOnly;
        private IPAddress source;

        public ISocketLogger Log { get; set; }
             

        /// <summary>
        /// Log is set before the first open so that its calls in TryOpenSocket have a target; a
        /// logger assigned after construction misses that first attempt. A failed open is only
        /// logged, and Connected stays false until a later tick succeeds.
        /// </summary>
        public AsyncMulticastSocket(IPEndPoint endpoint, int ttl, int bufferSize, bool txOnly)
        {
            Log = new NullSocketLogger();
            this.txOnly = txOnly; 
            this.ttl = ttl; 
            this.EndPoint = endpoint;
            this.bufferSize = bufferSize;
            
            reconnectTimer_Tick(null, null);
            
            reconnectTimer.Interval = 5000;
            reconnectTimer.Elapsed += new ElapsedEventHandler(reconnectTimer_Tick);
            reconnectTimer.Start();
        }

        /// <summary>
        /// Group address and port: the port is bound, the address is joined, and the whole endpoint
        /// is the destination of each send.
        /// </summary>
        public IPEndPoint EndPoint
        {
            get;
            private set;
        }

        /// <summary>
        /// Assigning null lifts the sender filter applied on receive.
        /// </summary>
        public IPAddress Source
        {
            get
            {
                return source;
            }
            set
            {
                lock(recvAsyncOp)
                {
                    source = value;
                }
            }
        }
        
        

        private void reconnectTimer_Tick(object sender, ElapsedEventArgs e)
        {
            if (System.Threading.Monitor.TryEnter(connectTimerLock, TimeSpan.Zero))
            {
                try
                {
                    // socket is null before the first successful open and after each Close, so a
                    // new socket is tried only then.
                    if (socket == null)
                    {
                        TryReconnect();
                    }
                }
                finally
                {
                    System.Threading.Monitor.Exit(connectTimerLock);
                }
            }
        }

        private void TryReconnect()
        {
            Socket s = TryOpenSocket();
            if (s != null)
            {
                try
                {
                    
                    Init(s, bufferSize);
                }
                catch (Exception ex)
                {
                    Log.Error("UDPAsyncSocket error initializing: endpoint=" + EndPoint?.ToString() + ",   " + ex);
                }
            }
        }

        



        /// <summary>
        /// Close runs first, so a previous socket and its ops are released and queued sends are
        /// dropped before the new socket is installed. For a send-only socket the receive op has no
        /// action handler, so its Start finds none, ends its loop and stops at once. The send op is
        /// not started here; Send starts it when data is queued.
        /// </summary>
        private void Init(Socket socket, int bufferSize)
        {
            Close();

            this.socket = socket;

            recvAsyncOp = new AsyncSocketOp(bufferSize);
            sendAsyncOp = new AsyncSocketOp(bufferSize);

            sendAsyncOp.OnAsyncOpAction += new OnAsyncOpActionDel(sendAsyncOp_OnAsyncOpAction);

            if (!txOnly)
            {
                recvAsyncOp.OnAsyncOpAction += new OnAsyncOpActionDel(recvAsyncOp_OnAsyncOpAction);
                recvAsyncOp.OnAsyncOpActionComplete += new OnAsyncOpActionCompleteDel(recvAsyncOp_OnAsyncOpActionComplete);
            }

            recvAsyncOp.DebugStr = "Recv";
            sendAsyncOp.DebugStr = "Send";
            recvAsyncOp.Start();
        }

        public bool Connected
        {
            get
            {
                return socket != null;
            }
        }

        /// <summary>
        /// ReuseAddress lets other sockets bind the same group port, and MulticastLoopback delivers
        /// datagrams this host sends to the group to its own receivers. Any failure is logged and
        /// returns null.
        /// </summary>
        private Socket TryOpenSocket()
        {
            Socket newSocket = null;
            try
            {
                newSocket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                newSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);


                newSocket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastLoopback, true);

                Log.Debug("Multicast Socket TTL=" + ttl + " for " + EndPoint.Address?.ToString());
                newSocket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastTimeToLive, ttl);

                if (!txOnly)
                {
                    Log.Debug("Multicast Socket connecting to: " + EndPoint?.ToString());
                    // Bound only for receiving. A send-only socket gets an ephemeral port at its
                    // first send, and joins no group, which sending to it does not need.
                    newSocket.Bind(new IPEndPoint(IPAddress.Any, EndPoint.Port));

                    // Joined after the bind, as some platforms refuse a join on an unbound socket.
                    Log.Debug("Multicast Socket joining group: " + EndPoint.Address?.ToString());
                    // A MulticastOption built from the group address alone lets the system pick
                    // the interface to join on.
                    newSocket.SetSocketOption(SocketOptionLevel.IP,
                        SocketOptionName.AddMembership,
                        new MulticastOption(EndPoint.Address));
                }

                return newSocket;
            }
            catch(Exception ex)
            {
                Log.Error("Multicast socket failed, " + ex);
                if (newSocket != null)
                {
                    // Shutdown throws on a socket that never connected; Close must still run.
                    try { newSocket.Shutdown(SocketShutdown.Both); } catch { }
                    newSocket.Close();
                    newSocket = null;
                }
            }
            return null;
        }

        /// <summary>
        /// Tolerates a null socket and null ops, so it can run again from several error paths. The
        /// op fields keep pointing at the disposed ops, whose Start then does nothing because
        /// Dispose set their event args to null.
        /// </summary>
        private void Close()
        {
            try
            {
                var sk = socket;
                if(sk != null)
                {
                    // Shutdown throws on a socket that never connected; Close must still run.
                    try { sk.Shutdown(SocketShutdown.Both); } catch { }
                    sk.Close();
                }
            }
            catch (Exception)
            {
            }
            // A null socket is what the reconnect tick checks for, so a new socket is tried at the
            // next 5 s tick.
            socket = null;

            lock (sendBuffer)
            {
                sendBuffer.Clear();
            }


            var rcvOp = recvAsyncOp;
            if (rcvOp != null)
            {
                rcvOp.OnAsyncOpAction -= new OnAsyncOpActionDel(recvAsyncOp_OnAsyncOpAction);
                rcvOp.OnAsyncOpActionComplete -= new OnAsyncOpActionCompleteDel(recvAsyncOp_OnAsyncOpActionComplete);
                rcvOp.Dispose();
            }

            var sndOp = sendAsyncOp;
            if (sndOp != null)
            {
                sndOp.OnAsyncOpAction -= new OnAsyncOpActionDel(sendAsyncOp_OnAsyncOpAction);
                sndOp.Dispose();
            }
        }

        /// <summary>
        /// ReceiveMessageFromAsync needs RemoteEndPoint set. If the call throws, wasOpPerformed
        /// stays false, which ends the op's loop, and the socket is closed.
        /// </summary>
        void recvAsyncOp_OnAsyncOpAction(SocketAsyncEventArgs eventArgs, ref bool willRaiseEvent, ref bool wasOpPerformed)
        {
            try
            {
                eventArgs.RemoteEndPoint = EndPoint;
                willRaiseEvent = socket.ReceiveMessageFromAsync(eventArgs);
                wasOpPerformed = true;
            }
            catch (Exception ex)
            {
                OnSocketException(ex);
            }
        }

        private byte[] GetNextDataToSend()
        {
            lock (sendBuffer)
            {
                if (sendBuffer.Count > 0)
                {
                    byte[] data = sendBuffer.First.Value;
                    sendBuffer.RemoveFirst();
                    return data;
                }
            }
            return null;
        }

        /// <summary>
        /// When the queue is empty, or its head is a zero-length array, nothing is sent and
        /// wasOpPerformed stays false, so AsyncSocketOp ends the chain until the next Send starts
        /// it.
        /// </summary>
        void sendAsyncOp_OnAsyncOpAction(SocketAsyncEventArgs eventArgs, ref bool willRaiseEvent, ref bool wasOpPerformed)
        {
            try
            {
                byte[] data = GetNextDataToSend();
                if (data != null && data.Length > 0)
                {
                    // SetBuffer trims the count to this datagram so that only its bytes go out. An
                    // array longer than the op buffer makes the copy throw, and the catch then
                    // closes the socket.
                    Buffer.BlockCopy(data, 0, eventArgs.Buffer, 0, data.Length);
                    eventArgs.SetBuffer(0, data.Length);
                    eventArgs.RemoteEndPoint = EndPoint;
                    willRaiseEvent = socket.SendToAsync(eventArgs);
                    wasOpPerformed = true;
                }
            }
            catch (Exception)
            {
                Close();
            }
        }

        private void OnSocketException(Exception ex)
        {
            Log.Error("Socket Exception: " + ex.Message);
            Close();
        }

        private void OnSocketError(SocketError error, int bytesTransferred)
        {
            Log.Error("Socket returned Error: " + error.ToString() + ",  BytesTransferred = " + bytesTransferred.ToString());
            Close();
        }


        /// <summary>
        /// Reached for synchronous completions from inside AsyncSocketOp's loop and for
        /// asynchronous ones from its Completed handler. The bytes are copied because the
        /// event-args buffer is reused by the next receive. Handler exceptions are logged and do
        /// not end the receive loop; a socket error closes the socket.
        /// </summary>
        void recvAsyncOp_OnAsyncOpActionComplete(SocketAsyncEventArgs eventArgs)
        {
            if (eventArgs.SocketError == SocketError.Success)
            {
                // Once Source is set, only datagrams whose sender address equals it are raised.
                IPAddress from = source;
                if (from != null && !from.Equals(((IPEndPoint)eventArgs.RemoteEndPoint).Address))
                    return;

                byte[] data = new byte[eventArgs.BytesTransferred];
                Buffer.BlockCopy(eventArgs.Buffer, 0, data, 0, data.Length);
                try
                {
                    if (ReceiveData != null)
                    {
                        ReceiveData(this, data);
                    }
                }
                catch(Exception ex)
                {
                    Log.Error("AsyncMulticastSocket.recvAsyncOp: " + ex);
                }
                
            }
            else
            {
                OnSocketError(eventArgs.SocketError, eventArgs.BytesTransferred);
            }
        }

        /// <summary>
        /// Drops data when not connected. Only the first length bytes are copied, so the caller may
        /// reuse its array; a length beyond data.Length makes Array.Copy throw. Start begins the
        /// send loop only if it is not already running.
        /// </summary>
        public void Send(byte[] data, int length)
        {
            if (Connected)
            {
                lock (sendBuffer)
                {
                    byte[] tmpBuf = new byte[length];
                    Array.Copy(data, 0, tmpBuf, 0, length);
                    sendBuffer.AddLast(tmpBuf);
                }
                sendAsyncOp.Start();
            }
        }

        public event ReceiveDataHandler ReceiveData;
        

        public void Dispose()
        {
            // The timer is stopped before Close so that it schedules no further reopen.
            reconnectTimer.Stop();
            reconnectTimer.Dispose();
            Close();
        }
    }
}
