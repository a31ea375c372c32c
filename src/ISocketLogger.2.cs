using System.Net.Sockets;
using System.Timers;

namespace AsyncSocket
{
    /// <summary>
    /// UDPAsyncSocket defaults to NullSocketLogger and sends connection attempts and errors through
    /// this interface.
    /// </summary>
    public interface ISocketLogger
    {

        void Debug(string str);
       

        void Warning(string str);


        void Error(string str);

    }
}
