/*
 * Runs a loopback echo demo: a server whose accepted sockets send back whatever they read, and a
 * client that sends each command-line message in turn and prints each reply. Reset events hand
 * progress between the socket callbacks and Main, which waits for the connect attempt, then the
 * server's accept, then each echo before the next send, and finally the server's report that the
 * client was removed.
 */
using System;
using System.Net;
using System.Text;
using System.Threading;
using AsyncSocket;

namespace Echo
{
    /// <summary>
    /// dotnet run --project examples/Echo -- PORT MESSAGE...
    /// A TCPAsyncSocketServer on 127.0.0.1:PORT echoes back what each client sends; a
    /// TCPAsyncSocket client sends each MESSAGE, prints its echo, then closes.
    /// </summary>
    class Program
    {
        /// <summary>
        /// Bounds each wait, so an event that never fires delays the demo by five seconds instead
        /// of hanging it.
        /// </summary>
        static readonly TimeSpan Timeout = TimeSpan.FromSeconds(5);

        static string ReadAll(TCPAsyncSocket socket)
        {
            // Sizes the buffer from the stream's current Length and decodes only the count that
            // Read returned.
            byte[] data = new byte[socket.ReceiveStream.Length];
            int read = socket.ReceiveStream.Read(data, 0, data.Length);
            return Encoding.UTF8.GetString(data, 0, read);
        }

        static void Main(string[] args)
        {
            int port = int.Parse(args[0]);
            var accepted = new ManualResetEventSlim();
            var removed = new ManualResetEventSlim();
            var connected = new ManualResetEventSlim();
            // An AutoResetEvent resets after each WaitOne, so each message waits for its own echo;
            // the ManualResetEventSlims are set once and stay set.
            var echoed = new AutoResetEvent(false);

            var server = new TCPAsyncSocketServer(IPAddress.Loopback, port);
            server.OnSocketAccept += socket =>
            {
                socket.OnReceiveData += s => s.SendAsync(Encoding.UTF8.GetBytes(ReadAll(s)));
                accepted.Set();
            };
            server.OnSocketRemoval += (socket, reason) =>
            {
                Console.WriteLine("Server removed client: " + reason);
                removed.Set();
            };

            var client = new TCPAsyncSocket(10000, new LinkedListStream());
            client.OnConnectAttempt += s =>
            {
                if (!s.Connected) Console.WriteLine("Connect to port " + port + " failed");
                connected.Set();
            };
            client.OnReceiveData += s =>
            {
                Console.WriteLine("Echo: " + ReadAll(s));
                echoed.Set();
            };
            client.ConnectAsync(IPAddress.Loopback, port, Timeout);
            // Waits with no timeout, because the handler sets connected whether the attempt
            // succeeded or failed.
            connected.Wait();

            // args[0] is the port, so messages start at index 1; the exchange is skipped if the
            // connect failed or the server did not accept within five seconds.
            if (client.Connected && accepted.Wait(Timeout))
            {
                for (int i = 1; i < args.Length; i++)
                {
                    client.SendAsync(Encoding.UTF8.GetBytes(args[i]));
                    echoed.WaitOne(Timeout);
                }
                client.Close("client done");
                removed.Wait(Timeout);
            }
            // Reached on every path, so the server is disposed even when the connect failed.
            server.Dispose();
        }
    }
}
