/*
 * Tests UDPAsyncSocket and AllAdapterBroadcastSocket on loopback. A bound socket reports the
 * sender's endpoint. A datagram queued before the first receive is still delivered. A multicast
 * receiver gets group traffic again after its socket is cleaned up and reconnected. An unbound
 * socket can send, and the broadcast socket both sends and receives. Received datagrams go into
 * unbounded channels that the tests read through Next.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using AsyncSocket;
using Xunit;

namespace AsyncSocket.Tests
{
    public class UDPAsyncSocketTests
    {
        static readonly TimeSpan Wait = TimeSpan.FromSeconds(5);

        /// <summary>
        /// Waits for the next item and fails with a timeout after five seconds; it is internal so
        /// the multicast tests can share it.
        /// </summary>
        internal static Task<T> Next<T>(Channel<T> received)
        {
            return received.Reader.ReadAsync().AsTask().WaitAsync(Wait);
        }

        static Channel<(byte[] Data, IPEndPoint From)> Receive(UDPAsyncSocket socket)
        {
            var received = Channel.CreateUnbounded<(byte[], IPEndPoint)>();
            // The interface argument is dropped; only the payload and sender endpoint are kept.
            socket.OnReceiveData += (s, data, remote, iface) => received.Writer.TryWrite((data, remote));
            return received;
        }

        [Fact]
        public async Task BoundSocketReceivesDataAndSender()
        {
            using (var rx = new UDPAsyncSocket(41010))
            using (var tx = new UDPAsyncSocket(new IPEndPoint(IPAddress.Loopback, 41011)))
            {
                var received = Receive(rx);
                tx.SendAsync(new byte[] { 1, 2, 3 }, new IPEndPoint(IPAddress.Loopback, 41010));

                var datagram = await Next(received);
                Assert.Equal(new byte[] { 1, 2, 3 }, datagram.Data);
                Assert.Equal(new IPEndPoint(IPAddress.Loopback, 41011), datagram.From);
            }
        }

        [Fact]
        public async Task DatagramQueuedWhileBindingIsReceived()
        {
            var target = new IPEndPoint(IPAddress.Loopback, 41018);
            using (var flood = new UdpClient())
            {
                // Datagrams reach the port between its bind and the first receive, so that receive
                // completes at once.
                int sent = 0;
                bool bound = false;
                Task sending = Task.Run(() =>
                {
                    // Sending stops once the receiver is bound; the iteration cap ends the loop
                    // even if the flag is never seen.
                    for (int i = 0; i < 1000000 && !Volatile.Read(ref bound); i++)
                    {
                        flood.Send(new byte[] { 1 }, 1, target);
                        Interlocked.Increment(ref sent);
                    }
                });
                // Creating the receiver waits until at least one datagram has gone out, so the
                // flood is already running when the port is bound.
                SpinWait.SpinUntil(() => Volatile.Read(ref sent) > 0);
                using (var rx = new UDPAsyncSocket(target.Port))
                {
                    Volatile.Write(ref bound, true);
                    await sending;
                    // The handler is attached only after datagrams are queued; the loop discards
                    // the 1s until the marker 2 arrives, which shows receiving went on past the
                    // queued data.
                    var received = Receive(rx);
                    flood.Send(new byte[] { 2 }, 1, target);

                    while ((await Next(received)).Data[0] != 2) { }
                }
            }
        }

        [Fact]
        public async Task MulticastSocketReceivesGroupAndRebindsAfterCleanup()
        {
            var group = new IPEndPoint(IPAddress.Parse("239.1.2.4"), 41012);
            using (var rx = new UDPAsyncSocket(new IPEndPoint(IPAddress.Any, 41012), 65000, false, new[] { group.Address }))
            using (var tx = new UDPAsyncSocket(new IPEndPoint(IPAddress.Loopback, 41013)))
            {
                var received = Receive(rx);
                tx.SendAsync(new byte[] { 1 }, group);
                Assert.Equal(new byte[] { 1 }, (await Next(received)).Data);

                // After cleanup the socket reports not connected; TryConnect rebuilds it, and the
                // second datagram checks that group traffic arrives again.
                rx.Test_CleanupSocket();
                Assert.False(rx.Connected);
                // The closed client's pending receive finishes before the new client is installed.
                await Task.Delay(300);
                rx.TryConnect();
                Assert.True(rx.Connected);

                tx.SendAsync(new byte[] { 2 }, group);
                Assert.Equal(new byte[] { 2 }, (await Next(received)).Data);
            }
        }

        [Fact]
        public async Task UnboundSocketSends()
        {
            using (var rx = new UDPAsyncSocket(41014))
            using (var tx = new UDPAsyncSocket())
            {
                var received = Receive(rx);
                tx.SendAsync(new byte[] { 1, 2 }, new IPEndPoint(IPAddress.Loopback, 41014));
                tx.SendAsync(new byte[] { 3 }, new IPEndPoint(IPAddress.Loopback, 41014));

                Assert.Equal(new byte[] { 1, 2 }, (await Next(received)).Data);
                Assert.Equal(new byte[] { 3 }, (await Next(received)).Data);
            }
        }

        [Fact]
        public async Task AllAdapterSocketBroadcastsAndReceives()
        {
            using (var all = new AllAdapterBroadcastSocket(41015))
            using (var rx = new UDPAsyncSocket(41016))
            using (var tx = new UDPAsyncSocket(new IPEndPoint(IPAddress.Loopback, 41017)))
            {
                var received = Receive(rx);
                var adapterReceived = Channel.CreateUnbounded<byte[]>();
                all.OnReceiveData += (s, data, remote, iface) => adapterReceived.Writer.TryWrite(data);

                // The broadcast to port 41016 reaches rx, which is bound to that port.
                all.SendBroadcast(new byte[] { 4 }, 41016);
                Assert.Equal(new byte[] { 4 }, (await Next(received)).Data);

                tx.SendAsync(new byte[] { 5 }, new IPEndPoint(IPAddress.Loopback, 41015));
                Assert.Equal(new byte[] { 5 }, await Next(adapterReceived));

                // A null payload throws ArgumentNullException rather than sending nothing.
                Assert.Throws<ArgumentNullException>(() => all.SendBroadcast(null, 41016));
            }
        }
    }
}
