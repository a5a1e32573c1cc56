/*
 * Wraps System.Net.Dns lookups and turns lookup failures into null instead of exceptions.
 */
using System;
using System.Net;
using System.Net.Sockets;

namespace Valrovio.Framework.Network
{
    public class DnsHelper
    {
        public static string getHostByIp(string strIPString)
        {
            try
            {
                IPHostEntry _IPDesc = Dns.GetHostByAddress(strIPString);
                return _IPDesc.HostName;
            }
            catch (Exception)
            {
                // Any exception, including a badly formed address, yields null here. The two
                // methods below catch only SocketException.
                return null;
            }
        }

        public static byte[] getIPAddress(string strHostName)
        {
            try
            {
                IPHostEntry _WebSiteIP = Dns.Resolve(strHostName);
                IPAddress[] _AddressList = _WebSiteIP.AddressList;
                // Only the first resolved address is returned, as raw bytes: four for IPv4,
                // sixteen for IPv6.
                return _AddressList[0].GetAddressBytes();
            }
            catch (SocketException)
            {
                return null;
            }
        }

        public static string GetIPAddressAsString(string strHostName)
        {
            try
            {
                IPAddress[] _AddressList = Dns.GetHostAddresses(strHostName);
                // Returns the first address in text form, which may be IPv4 or IPv6 depending on
                // resolver order.
                return _AddressList[0].ToString();
            }
            catch (SocketException)
            {
                return null;
            }
        }
    }
}
