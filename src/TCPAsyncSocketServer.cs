/*
 * Listens on one address and port and wraps each accepted connection in a TCPAsyncSocket kept in
 * connectedSockets. One accept is posted at a time. Its callback registers the client, raises
 * OnSocketAccept and then posts the next accept, even after an error. A five-second timer drops
 * clients that are no longer connected and reposts the accept if the last post failed. A client
 * leaves the list either when its own OnClose fires or through that sweep, and RemoveSocket makes
 * sure OnSocketRemoval is raised only once per client.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Net;
using System.Timers;

namespace AsyncSocket
{
    public delegate void OnSocketAcceptDel(TCPAsyncSocket socket);
    public delegate void OnSocketRemovalDel(TCPAsyncSocket socket, string closeReason);

    /// <summary>
    /// a simple multi-threaded socket server library
    /// </summary>
    public class TCPAsyncSocketServer : IDisposable
    {
        List<TCPAsyncSocket> connectedSockets = new List<TCPAsyncSocket>();
        TcpListener listener;

        Timer timer = new Timer();
        /// <summary>
        /// Set before each accept is posted and cleared only when posting throws, which is the case
        /// the timer retries.
        /// </summary>
        bool isAcceptingFlag;

        bool isDisposed;

        public event OnSocketAcceptDel OnSocketAccept;
        public event OnSocketRemovalDel OnSocketRemoval;

        public TCPAsyncSocketServer(IPAddress address, int port)
        {
            Console.WriteLine("TCPAsyncSocketServer Started on " + address + ":" + port);
            listener = new TcpListener(address, port);
            listener.Start();

            timer.Interval = 1000.0 * 5; // 5 sec
            timer.Elapsed += timer_Elapsed;
            timer.Start();

            AcceptSocket();
        }


        ~TCPAsyncSocketServer()
        {
            Dispose();
        }

        public void Dispose()
        {
            // Set first so that accept callbacks running after the listener closes return instead
            // of posting another accept.
            isDisposed = true;
            GC.SuppressFinalize(this);

            listener.Server.Close();
            timer.Dispose();



            lock (connectedSockets)
            {
                // Iterates a copy because disposing a connected client raises its OnClose, which
                // re-enters RemoveSocket on this thread. The lock is reentrant, so that call
                // removes the client and raises OnSocketRemoval.
                foreach (var sock in connectedSockets.ToArray())
                {
                    try{sock.Dispose();}catch{}
                }

                connectedSockets.Clear();
            }
        }

        /// <summary>
        /// return all the connected clients
        /// </summary>
        public TCPAsyncSocket[] GetAllClients()
        {
            lock (connectedSockets)
            {
                return connectedSockets.ToArray();
            }
        }


        void AcceptSocket()
        {
            if (isDisposed) return;

            try
            {
                isAcceptingFlag = true;
                listener.BeginAcceptSocket(AcceptSocketCallback, listener);
            }
            catch (Exception e)
            {
                isAcceptingFlag = false;
                Console.WriteLine("ERROR AcceptSocket()");

                Console.WriteLine(e);
            }
        }

        /// <summary>
        /// The finally posts the next accept whether this one succeeded or threw, so one failed
        /// accept does not stop the server.
        /// </summary>
        void AcceptSocketCallback(IAsyncResult ar)
        {
            if (isDisposed) return;
            
            TcpListener listener = (TcpListener)ar.AsyncState;

            try
            {
                Socket acceptedSocket = listener.EndAcceptSocket(ar);
                AcceptSocketSuccess(acceptedSocket);
                 
            }
            catch (Exception e)
            {
                Console.WriteLine("ERROR AcceptSocketCallback()");
                Console.WriteLine(e);
            }
            finally
            {
                AcceptSocket();
            }
        }


        void AcceptSocketSuccess(Socket acceptedSocket)
        {
            // The accepted socket is already connected, so the new TCPAsyncSocket starts receiving
            // in its constructor. OnClose is hooked before the client is listed.
            TCPAsyncSocket asyncSocket = new TCPAsyncSocket(acceptedSocket, 10000, new LinkedListStream());
            asyncSocket.OnClose += asyncSocket_OnClose;

            lock (connectedSockets)
            {
                connectedSockets.Add(asyncSocket);
            }

            try
            {
                if (OnSocketAccept != null)
                    OnSocketAccept(asyncSocket);
            }
            catch (Exception e)
            {
                Console.WriteLine("ERROR AcceptSocketSuccess()");
                Console.WriteLine(e);
            }
        }

        void timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            try
            {
                RemoveDisconnectedSockets();
            }
            catch{
            }
            
            // Retries posting an accept only after an earlier post failed.
            if (!isAcceptingFlag)
                AcceptSocket();
        }

        void asyncSocket_OnClose(TCPAsyncSocket asyncSocket, string closeReason)
        {
            RemoveSocket(asyncSocket, closeReason);
        }

        void RemoveDisconnectedSockets()
        {
            // Iterates over a copy taken under the lock, because clients are added and removed
            // meanwhile.
            foreach (var asyncSocket in GetAllClients())
            {
                if (!asyncSocket.Connected)
                {
                    RemoveSocket(asyncSocket, "TCPAsyncSocketServer.RemoveDisconnectedSockets()");
                }
            }
        }

        /// <summary>
        /// Only the call that finds the socket in the list closes it and raises OnSocketRemoval;
        /// later calls do nothing. Example: when called from outside on a connected client, Close
        /// raises OnClose, which calls back here, finds the client already gone and returns, so
        /// OnSocketRemoval fires once.
        /// </summary>
        public void RemoveSocket(TCPAsyncSocket socket, string closeReason)
        {
            bool removed = false;

            lock (connectedSockets)
            {
                if (connectedSockets.Contains(socket))
                {
                    connectedSockets.Remove(socket);
                    removed = true;
                }
            }

            if (removed)
            {
                if(socket.Connected) socket.Close(closeReason);

                try
                {
                    if (this.OnSocketRemoval != null)
                        OnSocketRemoval(socket, closeReason);
                }
                catch { }
            }
        }
    }
}
