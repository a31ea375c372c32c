/*
 * Wraps a UdpClient that reopens itself after failure. The constructor opens it at once, and a
 * five-second timer retries whenever Connected is false. TryReconnect closes any old client,
 * TryOpenSocket creates, configures and binds a new one and joins the multicast groups, and Init
 * marks it connected and starts the receive loop. Each datagram goes to OnReceiveData with the
 * sender's endpoint. Any socket error in receive or send runs CleanupSocket, which clears
 * Connected so the next tick opens a fresh client, and connectTimerLock serializes reconnect and
 * cleanup.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Timers;

namespace AsyncSocket
{
    public delegate void OnUDPAsyncSocketReceiveDataDel(UDPAsyncSocket asyncSocket, byte[] data, IPEndPoint remoteEndPoint, IPAddress interfaceIP);

    // Provides an object representation of a socket that
    // can receive network messages asynchronously.
    public class UDPAsyncSocket : IDisposable
    {
        public event OnUDPAsyncSocketReceiveDataDel OnReceiveData;

        public ISocketLogger Logger { get; set; }

        /// <summary>
        /// constructor for non binding of ports. used for sending packets
        /// only
        /// </summary>
        public UDPAsyncSocket() : this(null, 100000, false)
        {
        }

        /// <summary>
        /// Binds the given port on every local interface.
        /// </summary>
        public UDPAsyncSocket(int receivePort) : this(new IPEndPoint(IPAddress.Any, receivePort))
        {
        }

        public UDPAsyncSocket(IPEndPoint bindEndPoint) : this(bindEndPoint, 65000, false)
        {
        }

        public UDPAsyncSocket(IPEndPoint bindEndPoint, int bufferSize, bool isBroadcast) : this(bindEndPoint, bufferSize, isBroadcast, new IPAddress[] { })
        {
        }


        Queue<SendDataTo> sendQueue = new Queue<SendDataTo>();
        
        UdpClient udpClient;
        IPEndPoint receiveEndPoint;
        int bufferSize;


        IPAddress[] multicastAddresses = new IPAddress[] { };

        Timer reconnectTimer = new Timer();
        /// <summary>
        /// Windows control code passed to IOControl in TryOpenSocket.
        /// </summary>
        public const int SIO_UDP_CONNRESET = -1744830452;

        public UDPAsyncSocket(IPEndPoint bindEndPoint, int bufferSize, bool isBroadcast, IPAddress[] multicastAddresses)
        {
            if(multicastAddresses == null)
            {
                throw new ArgumentNullException("multicastAddresses");
            }

 
            Logger = new NullSocketLogger();

            IsBroadcastSocket = isBroadcast;

            receiveEndPoint = bindEndPoint;
            this.multicastAddresses = multicastAddresses;

            // Opens the socket synchronously before the timer starts. Any failure is swallowed and
            // left for the timer to retry.
            this.reconnectTimer_Elapsed(null, null);

            reconnectTimer.Interval = 5000;
            reconnectTimer.Elapsed += reconnectTimer_Elapsed;
            reconnectTimer.Start();



        }

        /// <summary>
        /// Runs a reconnect at once instead of waiting for the timer tick. Unlike the tick, it lets
        /// exceptions from socket option setup reach the caller.
        /// </summary>
        public void TryConnect()
        {
            TryReconnect();
        }

 
        public UdpClient UdpClient
        {
            get
            {
                return udpClient;
            }
        }

        object connectTimerLock = new object();
        void reconnectTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Waits at most 10 ms for the lock, so a tick that finds a reconnect or cleanup in
            // progress is skipped instead of queuing behind it. Exceptions are dropped and the
            // next tick tries again.
            if (System.Threading.Monitor.TryEnter(connectTimerLock, TimeSpan.FromMilliseconds(10)))
            {
                try
                {
                    this.TryReconnect();
                }
                catch {

                }
                finally
                {
                    System.Threading.Monitor.Exit(connectTimerLock);
                }
            }
 
        }


        void TryReconnect()
        {
            // The lock is reentrant, so the timer path, which already holds it, enters again here.
            // Nothing happens while Connected is true.
            lock (this.connectTimerLock)
            {
                if(!Connected)
                {
                    try
                    {
                        CleanupSocket();
                    }
                    catch{}

                    // A null result means binding or joining failed, and the socket stays
                    // disconnected until the next try.
                    UdpClient socket = TryOpenSocket();
                        
                            
                    if (socket != null)
                    {
                        try
                        {
                            this.Init(socket, bufferSize);
                        }
                        catch (Exception ex)
                        {
                            // A failure here leaves the socket disconnected for the next tick to
                            // retry.
                            this.Connected = false;
                            Logger.Error("UDPAsyncSocket error initializing: " + receiveEndPoint?.ToString() + ",   " + ex);
                        
                        }


                    }



                }
            }
        }






        public bool Connected { get; private set; }

        public bool IsBroadcastSocket { get; private set; }

        public bool IsWindows()
        {

            return Environment.OSVersion.Platform == PlatformID.Win32S ||
                   Environment.OSVersion.Platform == PlatformID.Win32Windows  ||   // WinXP
                   Environment.OSVersion.Platform == PlatformID.Win32NT;   // win7 - win10


        }




        /// <summary>
        /// Creates and configures a new client and returns it. When bind or multicast setup fails,
        /// it closes the client and returns null. Option calls made before the try are not caught
        /// here and reach TryReconnect's caller.
        /// </summary>
        UdpClient TryOpenSocket()
        {
            UdpClient udpClient = new UdpClient();
            Socket sock = udpClient.Client;

            if (this.IsBroadcastSocket)
            {
                sock.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Broadcast, true);
            }

            sock.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.PacketInformation, true);

            // Passes a zeroed value for SIO_UDP_CONNRESET. On Windows this keeps an ICMP
            // port-unreachable reply to an earlier send from failing later receives with a
            // connection reset.
            if (IsWindows())
            {
                sock.IOControl(SIO_UDP_CONNRESET, new byte[4], null);
            }
            

            try
            {
                
                if (receiveEndPoint != null)
                {
                   sock.Bind(receiveEndPoint);
                }
                SetMulticast(sock);

                Logger.Debug("UDPAsyncSocket Connecting: " + receiveEndPoint?.ToString());
                Console.WriteLine("UDPAsyncSocket Connecting: " + receiveEndPoint?.ToString());
                return udpClient;
            }
            catch(Exception ex)
            {
                Logger.Error("UDPAsyncSocket error binding: " + receiveEndPoint?.ToString() + ",   " + ex);

                try
                {
                    udpClient.Close();
                }
                catch { }
            }

            return null;
            

        }

        /// <summary>
        /// A TTL of 1 keeps multicast sends from crossing a router. Every group is joined on every
        /// local IPv4 address, so 2 such addresses and 3 groups make 6 AddMembership calls, and any
        /// one of them throwing makes TryOpenSocket discard the socket.
        /// </summary>
        private void SetMulticast(Socket sock)
        {
            // Set multicast options
            sock.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastTimeToLive, 1); //this could be 3, dunno

            // Nb. if you want to receive your own packets you should set the
            // MulticastLoopback socket option to 1.

            // With no groups to join, the host name is not looked up, so a socket binds even
            // where it does not resolve.
            if (multicastAddresses.Length == 0) return;

            var hostEntry = Dns.GetHostEntry(Dns.GetHostName());
            var ips = hostEntry.AddressList;



            // Repeat for all MCAST_IP
            foreach (IPAddress ip in ips)
            {
                if (ip.AddressFamily == AddressFamily.InterNetwork)
                {
                    foreach (IPAddress mcastIP in multicastAddresses)
                    {
                        MulticastOption opt = new MulticastOption(mcastIP, ip);
                        sock.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.AddMembership, opt);
                    }
                }
            }
        }



        /// <summary>
        /// Cleanup here closes the previous client before the field is replaced, so the new client
        /// is never the one closed.
        /// </summary>
        void Init(UdpClient udpClient, int bufferSize)
        {
            CleanupSocket();

            this.udpClient = udpClient;
            // Set before the receive is posted, since a datagram already queued completes it at
            // once and ReceiveCallback ignores a receive while the socket is disconnected.
            this.Connected = true;

            // A send-only socket is left unbound and posts no receive; the OS picks its port at
            // the first send.
            if (receiveEndPoint != null)
                StartReceive();
        }


        ~UDPAsyncSocket()
        {
            Dispose();
        }

        public void Dispose()
        {
            GC.SuppressFinalize(this);
            Close();
        }

        /// <summary>
        /// The timer is detached and disposed before cleanup so no later tick reopens the socket.
        /// </summary>
        public void Close()
        {
            reconnectTimer.Elapsed -= this.reconnectTimer_Elapsed;
            reconnectTimer.Dispose();
            this.CleanupSocket();
        }

        /// <summary>
        /// Closes the current client as an error would, and the next timer tick reopens it.
        /// </summary>
        public void Test_CleanupSocket()
        {
            CleanupSocket();
        }


        /// <summary>
        /// Connected is cleared first under the lock. The closed client's pending receive completes
        /// on close, and it then returns at the Connected check in ReceiveCallback instead of
        /// calling EndReceive.
        /// </summary>
        void CleanupSocket()
        {
            lock (connectTimerLock)
            {
                Connected = false;

          

                try
                {
                    udpClient?.Close();
                }
                catch
                {

                }

                // clear pointless queue.
                lock (sendQueue)
                {
                    sendQueue.Clear();
                }

                
            }
        }


        void StartReceive()
        {
            // A receive that completes at once has already run ReceiveCallback, which leaves the
            // next receive to this loop, so a run of queued datagrams nests no calls.
            while (udpClient.BeginReceive(ReceiveCallback, null).CompletedSynchronously && Connected) { }
        }

        /// <summary>
        /// A receive that completed synchronously is re-armed by the StartReceive loop, and an
        /// asynchronous one by this callback, so each receive is re-armed once.
        /// </summary>
        void ReceiveCallback(IAsyncResult ar)
        {

            if (Connected == false)
            {
                return;
            }

            try
            {
                // Only gives EndReceive a non-null reference, which it replaces with the sender's
                // endpoint.
                IPEndPoint remoteEp = (IPEndPoint)udpClient.Client.LocalEndPoint;

                

                
                byte[] recvBuffer = udpClient.EndReceive(ar, ref remoteEp);

                if (OnReceiveData != null)
                {
                    try
                    {
                        // The interface address is always reported as IPAddress.Any. Handler
                        // exceptions are dropped so that they do not end the receive loop.
                        OnReceiveData(this, recvBuffer, remoteEp, IPAddress.Any);
                    }
                    catch{}
                }

                if (!ar.CompletedSynchronously)
                    StartReceive();

             
            }
            catch (SocketException se)
            {
                // A socket error closes the client. With receiving stopped, the next timer tick
                // reopens it.
                OnSocketError(se.SocketErrorCode, 0);
            }
            catch (Exception e)
            {
                this.OnSocketException(e);
            }

        }


        /// <summary>
        /// Sends synchronously on the caller's thread and drops the datagram while disconnected.
        /// Any failure, including a null data array, runs CleanupSocket, so receiving also stops
        /// until the next reconnect.
        /// </summary>
        public void SendAsync(byte[] data, IPEndPoint remoteEndPoint)
        {
            if (Connected == false)
                return;

            if (udpClient == null)
            {
                return;
            }


            try
            {
                udpClient.Send(data, data.Length, remoteEndPoint);
            }
            catch (SocketException se)
            {
                OnSocketError(se.SocketErrorCode, 0);
            }
            catch (Exception ex)
            {
                OnSocketException(ex);
            }
        }

        void OnSocketException(Exception ex)
        {
            Logger.Error("Socket Exception: " + ex.Message);

            CleanupSocket();
        }

        void OnSocketError(SocketError error, int bytesTransferred)
        {
            // Both callers pass zero for bytesTransferred. The endpoint shown is the bind
            // endpoint, which is empty for a send-only socket.
            string str = "Socket returned Error: " + error.ToString() + ",  BytesTransferred = " + bytesTransferred.ToString() + ", Port=" + receiveEndPoint?.ToString();
           
            Logger.Error(str);
            Console.WriteLine(str);

            CleanupSocket();
        }
    }

    /// <summary>
    /// Pairs a payload with its destination endpoint; only the constructor sets them.
    /// </summary>
    class SendDataTo
    {
        public byte[] Data { get; private set; }
        public EndPoint RemoteEndPoint { get; private set; }

        public SendDataTo(byte[] data, EndPoint ep)
        {
            Data = data;
            RemoteEndPoint = ep;
        }
    }

}
