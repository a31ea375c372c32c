/*
 * Tests TCPAsyncSocket and TCPAsyncSocketServer over loopback on fixed ports. The cases cover a
 * 50000-byte echo round trip with close reasons on both ends, a refused connect and a timed-out
 * connect reported through OnConnectAttempt, a server removing one client and disposing of the
 * rest, and AsyncSocketOp.Stop ending a chain of passes. Events complete TaskCompletionSources
 * through TrySetResult, so a second firing does nothing, and each await is bounded by the
 * five-second Wait.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using AsyncSocket;
using Xunit;

namespace AsyncSocket.Tests
{
    public class TCPAsyncSocketTests
    {
        static readonly TimeSpan Wait = TimeSpan.FromSeconds(5);

        /// <summary>
        /// Takes everything queued now and trims the array to the count that Read actually
        /// returned.
        /// </summary>
        static byte[] ReadAll(TCPAsyncSocket socket)
        {
            byte[] data = new byte[socket.ReceiveStream.Length];
            Array.Resize(ref data, socket.ReceiveStream.Read(data, 0, data.Length));
            return data;
        }

        /// <summary>
        /// The attempt source completes with Connected as seen by the first OnConnectAttempt; the
        /// handler is attached before ConnectAsync, so an attempt that finishes at once still
        /// reaches it.
        /// </summary>
        static TCPAsyncSocket Connect(int port, TimeSpan timeout, TaskCompletionSource<bool> attempt)
        {
            var client = new TCPAsyncSocket(10000, new LinkedListStream());
            client.OnConnectAttempt += s => attempt.TrySetResult(s.Connected);
            client.ConnectAsync(IPAddress.Loopback, port, timeout);
            return client;
        }

        [Fact]
        public async Task RoundTripEchoesAndClosesWithReason()
        {
            // The byte cast wraps, so for example i = 40 gives 280, stored as 24; the varying
            // pattern makes dropped or reordered bytes fail the comparison.
            byte[] sent = Enumerable.Range(0, 50000).Select(i => (byte)(i * 7)).ToArray();
            var serverReceived = new MemoryStream();
            var clientReceived = new MemoryStream();
            var accepted = new TaskCompletionSource<TCPAsyncSocket>();
            var echoed = new TaskCompletionSource<bool>();
            var removal = new TaskCompletionSource<string>();
            var closed = new TaskCompletionSource<string>();
            var attempt = new TaskCompletionSource<bool>();

            using (var server = new TCPAsyncSocketServer(IPAddress.Loopback, 41001))
            {
                server.OnSocketAccept += socket =>
                {
                    socket.OnReceiveData += s =>
                    {
                        // The 50000 bytes can arrive over several receive events; each event
                        // drains what is queued and echoes just that part.
                        byte[] data = ReadAll(s);
                        serverReceived.Write(data, 0, data.Length);
                        s.SendAsync(data);
                    };
                    accepted.TrySetResult(socket);
                };
                server.OnSocketRemoval += (socket, reason) => removal.TrySetResult(reason);

                var client = Connect(41001, Wait, attempt);
                client.OnReceiveData += s =>
                {
                    byte[] data = ReadAll(s);
                    clientReceived.Write(data, 0, data.Length);
                    // Completes only when the total length has come back, since the echo can also
                    // arrive in pieces.
                    if (clientReceived.Length == sent.Length) echoed.TrySetResult(true);
                };
                client.OnClose += (s, reason) => closed.TrySetResult(reason);

                Assert.True(await attempt.Task.WaitAsync(Wait));
                await accepted.Task.WaitAsync(Wait);
                Assert.Single(server.GetAllClients());

                client.SendAsync(sent);
                await echoed.Task.WaitAsync(Wait);
                Assert.Equal(sent, serverReceived.ToArray());
                Assert.Equal(sent, clientReceived.ToArray());

                client.Close("bye");
                Assert.Equal("bye", await closed.Task.WaitAsync(Wait));
                // The server learns of the close from the remote end, so its removal reason is its
                // own text, not "bye".
                Assert.Equal("TCPAsyncSocket closed at remote end", await removal.Task.WaitAsync(Wait));
                Assert.Empty(server.GetAllClients());
            }
        }

        [Fact]
        public async Task ConnectWithNoListenerFailsWithoutClose()
        {
            var attempt = new TaskCompletionSource<bool>();
            var closed = new TaskCompletionSource<string>();
            var client = Connect(41002, Wait, attempt);
            client.OnClose += (s, reason) => closed.TrySetResult(reason);

            // Nothing listens on 41002, so the attempt reports false; the 500 ms pause then shows
            // that OnClose does not fire for a socket that never connected.
            Assert.False(await attempt.Task.WaitAsync(Wait));
            await Task.Delay(500);
            Assert.False(closed.Task.IsCompleted);
        }

        [Fact]
        public async Task ConnectTimesOutWhenListenerQueueIsFull()
        {
            using (var listener = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
            {
                listener.Bind(new IPEndPoint(IPAddress.Loopback, 41003));
                // The listener never calls Accept, so its backlog fills; the loop stops at the
                // first filler whose connect has not finished within 500 ms.
                listener.Listen(0);
                // Fill the accept queue: once it is full, further connects hang in SYN_SENT.
                var fillers = new System.Collections.Generic.List<Socket>();
                while (true)
                {
                    var filler = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                    fillers.Add(filler);
                    Task connect = filler.ConnectAsync(IPAddress.Loopback, 41003);
                    if (await Task.WhenAny(connect, Task.Delay(500)) != connect) break;
                }

                var attempt = new TaskCompletionSource<bool>();
                var watch = Stopwatch.StartNew();
                // With a one-second connect timeout, the failure should arrive after about a
                // second; the 0.9 to 3 second range allows for scheduling delay.
                Connect(41003, TimeSpan.FromSeconds(1), attempt);

                Assert.False(await attempt.Task.WaitAsync(Wait));
                Assert.InRange(watch.Elapsed.TotalSeconds, 0.9, 3);
                fillers.ForEach(f => f.Dispose());
            }
        }

        [Fact]
        public async Task RemoveSocketAndServerDisposeCloseClients()
        {
            var server = new TCPAsyncSocketServer(IPAddress.Loopback, 41004);
            var removal = new TaskCompletionSource<string>();
            server.OnSocketRemoval += (socket, reason) => removal.TrySetResult(reason);
            var closed = new[] { new TaskCompletionSource<string>(), new TaskCompletionSource<string>() };
            // Each pass adds a new OnSocketAccept handler with its own source; earlier handlers
            // stay attached, but TrySetResult on their completed sources does nothing.
            foreach (var onClose in closed)
            {
                var attempt = new TaskCompletionSource<bool>();
                var accepted = new TaskCompletionSource<TCPAsyncSocket>();
                server.OnSocketAccept += s => accepted.TrySetResult(s);
                var client = Connect(41004, Wait, attempt);
                client.OnClose += (s, reason) => onClose.TrySetResult(reason);
                Assert.True(await attempt.Task.WaitAsync(Wait));
                await accepted.Task.WaitAsync(Wait);
            }
            TCPAsyncSocket first = server.GetAllClients()[0];

            // The reason given to RemoveSocket is passed on to OnSocketRemoval, and the removed
            // client sees its connection close.
            server.RemoveSocket(first, "kicked");
            Assert.Equal("kicked", await removal.Task.WaitAsync(Wait));
            await closed[0].Task.WaitAsync(Wait);
            Assert.DoesNotContain(first, server.GetAllClients());
            Assert.Single(server.GetAllClients());

            // Disposing of the server closes the remaining client and empties the client list.
            server.Dispose();
            await closed[1].Task.WaitAsync(Wait);
            Assert.Empty(server.GetAllClients());
        }

        [Fact]
        public void AsyncSocketOpStopEndsARunningChain()
        {
            var op = new AsyncSocketOp(16);
            int passes = 0;
            // Every pass completes synchronously; only Stop, or the tenth pass, ends the chain.
            op.OnAsyncOpAction += (SocketAsyncEventArgs args, ref bool willRaiseEvent, ref bool performed) =>
            {
                performed = ++passes < 10;
                if (passes == 3) op.Stop();
            };
            op.Start();
            // The assertion right after Start relies on the synchronous passes running inside the
            // Start call; stopping on pass 3 gives 3, not the 10 the performed flag would allow.
            Assert.Equal(3, passes);
        }
    }
}
