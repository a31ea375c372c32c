/*
 * Tests AsyncMulticastSocket with a receiving and a sending socket on the same group and port.
 * Datagrams arrive whole, in send order, and cut to the count passed to Send. Setting Source drops
 * datagrams from other senders without disconnecting the socket. A constructor whose group join
 * fails throws nothing and releases its port. Received datagrams go into an unbounded channel that
 * the tests read through UDPAsyncSocketTests.Next, so every await is bounded by its five-second
 * wait.
 */
using System.Net;
using System.Net.Sockets;
using System.Threading.Channels;
using System.Threading.Tasks;
using AsyncSocket;
using Xunit;

namespace AsyncSocket.Tests
{
    public class AsyncMulticastSocketTests
    {
        /// <summary>
        /// The handler copies each datagram into an unbounded channel, whose TryWrite does not
        /// refuse items, so the test can await them one by one in arrival order.
        /// </summary>
        static Channel<byte[]> Receive(AsyncMulticastSocket socket)
        {
            var received = Channel.CreateUnbounded<byte[]>();
            socket.ReceiveData += (s, data) => received.Writer.TryWrite(data);
            return received;
        }

        [Fact]
        public async Task TxOnlySocketSendsToGroupInOrder()
        {
            var group = new IPEndPoint(IPAddress.Parse("239.1.2.5"), 41020);
            // The two sockets differ only in the last argument; the one built with true does the
            // sending.
            using (var rx = new AsyncMulticastSocket(group, 1, 1500, false))
            using (var tx = new AsyncMulticastSocket(group, 1, 1500, true))
            {
                var received = Receive(rx);
                // Only the first 3 bytes of the 4-byte array are sent, so the first datagram is
                // {1, 2, 3}.
                tx.Send(new byte[] { 1, 2, 3, 4 }, 3);
                tx.Send(new byte[] { 5, 6 }, 2);

                Assert.Equal(new byte[] { 1, 2, 3 }, await UDPAsyncSocketTests.Next(received));
                Assert.Equal(new byte[] { 5, 6 }, await UDPAsyncSocketTests.Next(received));
            }
        }

        [Fact]
        public async Task SourceFiltersSendersAndKeepsTheSocketConnected()
        {
            var group = new IPEndPoint(IPAddress.Parse("239.1.2.6"), 41021);
            using (var rx = new AsyncMulticastSocket(group, 1, 1500, false))
            using (var tx = new AsyncMulticastSocket(group, 1, 1500, true))
            {
                var received = Receive(rx);
                rx.Source = IPAddress.Parse("127.0.0.2");
                tx.Send(new byte[] { 1 }, 1);
                // Absence can only be checked after a pause; 500 ms gives a datagram time to
                // arrive if it were going to.
                await Task.Delay(500);
                Assert.False(received.Reader.TryRead(out _));
                Assert.True(rx.Connected);

                rx.Source = IPAddress.Loopback;
                tx.Send(new byte[] { 2 }, 1);
                Assert.Equal(new byte[] { 2 }, await UDPAsyncSocketTests.Next(received));
                Assert.True(rx.Connected);
            }
        }

        [Fact]
        public void FailedSetupThrowsNothingAndClosesTheSocket()
        {
            // 127.0.0.1 is no group, so the join is refused.
            var notAGroup = new IPEndPoint(IPAddress.Loopback, 41022);
            // A failed join shows up as Connected being false, not as an exception from the
            // constructor.
            using (var socket = new AsyncMulticastSocket(notAGroup, 1, 1500, false))
            {
                Assert.False(socket.Connected);
                // Binding without ReuseAddress succeeds only once the failed socket is closed.
                new UdpClient(new IPEndPoint(IPAddress.Any, notAGroup.Port)).Dispose();
            }
        }
    }
}
