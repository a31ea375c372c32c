/*
 * Declares an internal callback type that takes no arguments and returns nothing.
 */
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Security.Cryptography;


namespace AsyncSocket
{
    internal delegate void TaskTimerDelegate();
}
