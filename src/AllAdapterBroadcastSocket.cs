/*
 * Keeps one UDP socket per IPv4 address of each network interface that is up, all bound to the
 * same port, and merges their incoming datagrams into one OnReceiveData event. The constructor
 * binds the addresses present now, and a 3 s timer rescans so that addresses appearing later also
 * get a socket; sockets are removed only by Dispose. SendBroadcast sends one datagram to the
 * limited broadcast address through every socket. The map has its own lock, while the monitor on
 * this instance keeps a rescan and Dispose from overlapping.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Timers;

namespace AsyncSocket
{
    public class AllAdapterBroadcastSocket : IDisposable
    {
        private readonly Timer timer;
        private readonly int port;
        /// <summary>
        /// Keyed by local address; the timer thread, SendBroadcast and Dispose all lock it before
        /// touching it.
        /// </summary>
        private readonly Dictionary<IPAddress, UDPAsyncSocket> socketMap;

        public event OnUDPAsyncSocketReceiveDataDel OnReceiveData;

        public AllAdapterBroadcastSocket(int port)
        {
            this.port = port;
            socketMap = new Dictionary<IPAddress, UDPAsyncSocket>();
            // The first scan runs on the caller's thread, so addresses present now have sockets
            // before the constructor returns.
            populateSocketMap();

            timer = new Timer(3000);
            timer.Elapsed += new ElapsedEventHandler(timer_Elapsed);
            timer.Start();
        }

        private void FireReceivedDataEvent(UDPAsyncSocket socket, byte[] data, IPEndPoint remoteEndpoint, IPAddress interfaceAddr)
        {
            if (OnReceiveData != null)
            {
                OnReceiveData(socket, data, remoteEndpoint, interfaceAddr);
            }
        }

        private void populateSocketMap()
        {
            foreach (IPAddress address in GetIPv4Addresses())
            {
                lock(socketMap)
                {
                    // Addresses already mapped are skipped, so repeated scans, or one address
                    // reported by two adapters, bind only once.
                    if (!socketMap.ContainsKey(address))
                    {
                        log("Bind on " + address + ":" + port);
                        UDPAsyncSocket skt = new UDPAsyncSocket(new IPEndPoint(address, port), 
                            65000, true);
                        skt.OnReceiveData += new OnUDPAsyncSocketReceiveDataDel(socket_OnReceiveData);
                        socketMap[address] = skt;
                    }
                }              
            }            
        }

        void socket_OnReceiveData(UDPAsyncSocket asyncSocket, byte[] data, IPEndPoint remoteEndPoint, 
            IPAddress interfaceIP)
        {
            FireReceivedDataEvent(asyncSocket, data, remoteEndPoint, interfaceIP);
        }

        
        /// <summary>
        /// Waits at most 10 ms for the monitor on this instance; when an earlier rescan or Dispose
        /// holds it, this tick is skipped rather than queued behind it.
        /// </summary>
        private void timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            if (System.Threading.Monitor.TryEnter(this, 10))
            {
                try
                {
                    populateSocketMap();
                }
                finally
                {
                    System.Threading.Monitor.Exit(this);
                }
            }
        }

        public void SendBroadcast(byte[] data, int broadcastPort)
        {
            if (data == null)
                throw new ArgumentNullException("data");

          
            //may be modified as endpoints vanish
            IEnumerable<UDPAsyncSocket> sockets;
            lock (socketMap)
            {
                // ToArray copies the pairs under the lock, and the lazy Select then runs over that
                // copy, so the loop below never reads the dictionary while a rescan changes it.
                sockets = socketMap.ToArray().Select(s=> s.Value);
            }
            
            IPEndPoint destEndPoint = new IPEndPoint(IPAddress.Broadcast, broadcastPort);
            
            foreach (UDPAsyncSocket socket in sockets)
            {
                // An exception from one socket is swallowed so that the remaining sockets still
                // send.
                try
                {
                    socket.SendAsync(data, destEndPoint);
                }
                catch
                {
                }
            }
        }

        private void log(string msg)
        {
            Console.WriteLine(msg);
        }

        /// <summary>
        /// Being an iterator, it queries the adapters afresh on each enumeration; interfaces that
        /// are not up and addresses that are not IPv4 are skipped.
        /// </summary>
        private IEnumerable<IPAddress> GetIPv4Addresses()
        {
            NetworkInterface[] adapters = NetworkInterface.GetAllNetworkInterfaces();

            foreach(NetworkInterface ni in adapters)
            {
                if (ni == null)
                    continue;

                if (ni.OperationalStatus != OperationalStatus.Up)
                    continue;

                IPInterfaceProperties ip = ni.GetIPProperties();
                if (ip == null)
                    continue;

                var uniAddrs = ip.UnicastAddresses;
                if (uniAddrs == null)
                    continue;

                foreach (var uniAddr in uniAddrs.Where(s=>s != null))
                {
                    var address = uniAddr.Address;
                    if(address.AddressFamily == AddressFamily.InterNetwork)
                    {
                        yield return address;
                    }
                }
            }                        
        }

        public void Dispose()
        {
            timer.Elapsed -= new ElapsedEventHandler(timer_Elapsed);
            timer.Dispose();

            // Waits for a rescan that is still running, so it adds no socket after the clear.
            lock(this)
            lock(socketMap)
            {
                foreach (var sktPair in socketMap)
                {
                    // The handler is detached before the socket is disposed, so nothing the socket
                    // reports during teardown reaches OnReceiveData subscribers.
                    sktPair.Value.OnReceiveData -= new OnUDPAsyncSocketReceiveDataDel(socket_OnReceiveData);
                    sktPair.Value.Dispose();                    
                }
                socketMap.Clear();
            }            
        }
    }
}
