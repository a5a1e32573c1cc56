/*
 * Checks whether a TCP connection to a host and port can be opened. One overload uses the
 * platform's blocking connect; the other waits only up to a caller-set limit.
 */
using System;
using System.Net.Sockets;

namespace Valrovio.Framework.Network
{
    public class PortTester
    {
        public static bool ConnectToPortSuccessful(string hostname, int port)
        {
            TcpClient clnt = new TcpClient();

            try
            {
                clnt.Connect(hostname, port);
                return true;
            }
            catch (SocketException)
            {
                return false;
            }
            finally
            {
                clnt.Close();
            }

        }

        public static bool ConnectToPortSuccessful(string hostname, int port, int timeoutmilliseconds)
        {
            Socket s = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            IAsyncResult result = s.BeginConnect(hostname, port, null, null);

            // WaitOne reports only that the attempt finished within the limit, and s.Connected
            // then separates success from a failed attempt. The socket is IPv4-only.
            bool success = result.AsyncWaitHandle.WaitOne(timeoutmilliseconds, true) && s.Connected;
            s.Close();
           
            return success;
        }
    }
}
