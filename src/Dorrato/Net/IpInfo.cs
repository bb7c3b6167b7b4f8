/*
 * Holds one address, its subnet mask and its gateway, as strings.
 */
using System.Net.Sockets;
using System.Net.NetworkInformation;

namespace Dorrato.Net
{
    public class IpInfo
    {
        public string ip;
        public string gateway;
        public string mask;
    }
}
