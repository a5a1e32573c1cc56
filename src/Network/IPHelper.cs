/*
 * Builds dotted IPv4 strings from four parts and resolves a host name to its first IPv4 address.
 */
using System;
using System.Net;

namespace Valrovio.Framework.Network
{
    public static class IPHelper
    {
        public static string getFullIpByNumeric(Byte bOne, Byte bTwo, Byte bThree, Byte bFour)
        {
            if (bOne > 255 || bTwo > 255 || bThree > 255 || bFour > 255)
            {
                return null;
            }

            return bOne + "." + bTwo + "." + bThree + "." + bFour;
        }
        public static string getFullIpByString(string strOne, string strTwo, string strThree, string strFour)
        {
            // Parts are joined as given, with no range or digit check; only a null part yields
            // null. For example, 10, 0, 0 and 1 give 10.0.0.1.
            if (strOne == null || strTwo == null || strThree == null || strFour == null)
            {
                return null;
            }
            return strOne + "." + strTwo + "." + strThree + "." + strFour;
        }

        public static string IPtoIPV4(string ipaddress)
        {
            string addr = ipaddress;
            foreach (IPAddress i in Dns.GetHostAddresses(ipaddress))
            {
                // InterNetwork is the IPv4 address family. If no IPv4 address is found, the input
                // string is returned unchanged.
                if (i.AddressFamily.ToString() == "InterNetwork")
                {
                    addr = i.ToString();
                    break;
                }
            }

            return addr;

        }
    }
}
