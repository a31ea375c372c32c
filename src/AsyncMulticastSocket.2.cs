using System.Net.Sockets;
using System.Timers;




namespace AsyncSocket
{
    /// <summary>
    /// Handler signature taking the receiving socket and the received bytes.
    /// </summary>
    public delegate void ReceiveDataHandler(AsyncMulticastSocket socket, byte[] data);
}
