/*
 * Logging hook with debug, error and warning levels; NullSocketLogger discards every message and
 * is the logger AsyncMulticastSocket starts with.
 */
using System.Net.Sockets;
using System.Timers;

namespace AsyncSocket
{
    public interface ISocketLogger
    {
        void Debug(string str);
        void Error(string str);
        void Warning(string str);
    }

    public class NullSocketLogger: ISocketLogger
    {
        public void Debug(string str) { }
        public void Error(string str) {}
        public void Warning(string str) { }
    }
}
