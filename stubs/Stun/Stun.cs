// Stand-in for the native STUN client library that NatBuster called through P/Invoke (none is
// served): a C# client doing the RFC 3489 binding tests over UDP, with the members NatBuster calls.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace Dorrato.Net
{
    public enum NatType
    {
        StunTypeUnknown = 0,
        StunTypeFailure,
        StunTypeOpen,
        StunTypeBlocked,
        StunTypeIndependentFilter,
        StunTypeDependentFilter,
        StunTypePortDependedFilter,
        StunTypeDependentMapping,
        StunTypeFirewall
    }

    /// <summary>
    /// An IPv4 address with its first octet in the high byte, and a port.
    /// </summary>
    public struct StunAddress4
    {
        public UInt16 port;
        public UInt32 addr;
    }

    public static class Stun
    {
        private const int DEFAULT_PORT = 3478;
        private const int TRIES = 3;
        private const int WAIT_MS = 300;

        private const int BINDING_REQUEST = 0x0001;
        private const int BINDING_RESPONSE = 0x0101;
        private const int MAPPED_ADDRESS = 0x0001;
        private const int CHANGE_REQUEST = 0x0003;
        private const int CHANGED_ADDRESS = 0x0005;
        private const int CHANGE_IP = 0x04;
        private const int CHANGE_PORT = 0x02;

        private static readonly Random random = new Random();
        private static readonly Dictionary<UInt32, Socket> openSockets = new Dictionary<UInt32, Socket>();
        private static UInt32 nextHandle;

        private class Response
        {
            public IPEndPoint mapped;
            public IPEndPoint changed;
        }

        /// <summary>
        /// name points to NUL-terminated ASCII "a.b.c.d" or "host[:port]"; the port is 3478 unless
        /// given. False when the name does not give an IPv4 address and port.
        /// </summary>
        public static bool stunParseServerName(IntPtr name, ref StunAddress4 addr)
        {
            string host = Marshal.PtrToStringAnsi(name);
            if (String.IsNullOrEmpty(host))
                return false;

            int port = DEFAULT_PORT;
            int colon = host.LastIndexOf(':');
            if (colon >= 0)
            {
                if (!Int32.TryParse(host.Substring(colon + 1), out port) || port <= 0 || port > UInt16.MaxValue)
                    return false;
                host = host.Substring(0, colon);
            }

            IPAddress ip;
            if (!IPAddress.TryParse(host, out ip))
            {
                try
                {
                    ip = Array.Find(Dns.GetHostAddresses(host), a => a.AddressFamily == AddressFamily.InterNetwork);
                }
                catch (SocketException)
                {
                    return false;
                }
            }
            if (ip == null || ip.AddressFamily != AddressFamily.InterNetwork)
                return false;

            addr = ToStun(new IPEndPoint(ip, port));
            return true;
        }

        /// <summary>
        /// Runs the RFC 3489 tests from local UDP port 'port' against dest and tells the NAT type.
        /// </summary>
        public static NatType stunNatType(ref StunAddress4 dest, bool verbose, ref bool isNat,
                                          ref bool preservesPort, int port, ref StunAddress4 srcAddr)
        {
            try
            {
                // verbose is never read in this stub, whereas the native STUN client prints each
                // test step when it is set.
                using (Socket socket = Bind(srcAddr.addr, port))
                {
                    IPEndPoint server = ToEndPoint(dest);
                    Response test1 = Request(socket, server, 0);
                    if (test1 == null)
                        return NatType.StunTypeBlocked;

                    Response test2 = Request(socket, server, CHANGE_IP | CHANGE_PORT);
                    Response test1Changed = test1.changed == null ? null : Request(socket, test1.changed, 0);
                    Response test3 = Request(socket, server, CHANGE_PORT);

                    isNat = !test1.mapped.Address.Equals(LocalAddressTowards(server));
                    preservesPort = test1.mapped.Port == ((IPEndPoint)socket.LocalEndPoint).Port;

                    if (!isNat)
                        return test2 != null ? NatType.StunTypeOpen : NatType.StunTypeFirewall;
                    if (test1Changed != null && !test1Changed.mapped.Equals(test1.mapped))
                        return NatType.StunTypeDependentMapping;
                    if (test2 != null)
                        return NatType.StunTypeIndependentFilter;
                    if (test3 != null)
                        return NatType.StunTypeDependentFilter;
                    return NatType.StunTypePortDependedFilter;
                }
            }
            catch (SocketException)
            {
                return NatType.StunTypeFailure;
            }
        }

        /// <summary>
        /// Binds a UDP socket to port, asks dest for its mapping and fills mappedAddr. Returns a
        /// handle that keeps the socket open until CloseSocket, or -1.
        /// </summary>
        public static Int32 stunOpenSocket(ref StunAddress4 dest, ref StunAddress4 mappedAddr, int port,
                                           IntPtr srcAddr, bool verbose)
        {
            // verbose is ignored here as well, whereas the native client logs the request and the
            // mapped address when it is set.
            UInt32 src = srcAddr == IntPtr.Zero ? 0 : ((StunAddress4)Marshal.PtrToStructure(srcAddr, typeof(StunAddress4))).addr;
            Socket socket = null;
            try
            {
                socket = Bind(src, port);
                Response response = Request(socket, ToEndPoint(dest), 0);
                if (response == null)
                {
                    socket.Close();
                    return -1;
                }
                mappedAddr = ToStun(response.mapped);
                lock (openSockets)
                {
                    openSockets[nextHandle] = socket;
                    return (Int32)nextHandle++;
                }
            }
            catch (SocketException)
            {
                if (socket != null)
                    socket.Close();
                return -1;
            }
        }

        public static void CloseSocket(UInt32 handle)
        {
            lock (openSockets)
            {
                Socket socket;
                if (openSockets.TryGetValue(handle, out socket))
                {
                    socket.Close();
                    openSockets.Remove(handle);
                }
            }
        }

        private static Socket Bind(UInt32 addr, int port)
        {
            StunAddress4 local = new StunAddress4();
            local.addr = addr;
            local.port = (UInt16)port;

            Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            try
            {
                // Mono sets SO_REUSEADDR on every socket; without it a port in use fails to bind.
                socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, false);
                socket.Bind(ToEndPoint(local));
                socket.ReceiveTimeout = WAIT_MS;
                return socket;
            }
            catch (SocketException)
            {
                socket.Close();
                throw;
            }
        }

        /// <summary>
        /// Sends a binding request (with a CHANGE-REQUEST when changeFlags is not zero) up to TRIES
        /// times and returns the matching response, or null when none came.
        /// </summary>
        private static Response Request(Socket socket, IPEndPoint server, int changeFlags)
        {
            byte[] request = new byte[changeFlags != 0 ? 28 : 20];
            byte[] transactionId = new byte[16];
            lock (random)
            {
                random.NextBytes(transactionId);
            }
            Buffer.BlockCopy(transactionId, 0, request, 4, 16);
            request[1] = BINDING_REQUEST;
            if (changeFlags != 0)
            {
                request[3] = 8;
                request[21] = CHANGE_REQUEST;
                request[23] = 4;
                request[27] = (byte)changeFlags;
            }

            byte[] buffer = new byte[1500];
            for (int attempt = 0; attempt < TRIES; attempt++)
            {
                socket.SendTo(request, server);
                DateTime deadline = DateTime.UtcNow.AddMilliseconds(WAIT_MS);
                while (DateTime.UtcNow < deadline)
                {
                    EndPoint from = new IPEndPoint(IPAddress.Any, 0);
                    int length;
                    try
                    {
                        length = socket.ReceiveFrom(buffer, ref from);
                    }
                    catch (SocketException)
                    {
                        break;
                    }
                    Response response = Parse(buffer, length, request);
                    if (response != null)
                        return response;
                }
            }
            return null;
        }

        private static Response Parse(byte[] buffer, int length, byte[] request)
        {
            if (length < 20 || (buffer[0] << 8 | buffer[1]) != BINDING_RESPONSE)
                return null;
            for (int i = 4; i < 20; i++)
            {
                if (buffer[i] != request[i])
                    return null;
            }

            Response response = new Response();
            int end = Math.Min(length, 20 + (buffer[2] << 8 | buffer[3]));
            int pos = 20;
            while (pos + 4 <= end)
            {
                int type = buffer[pos] << 8 | buffer[pos + 1];
                int attrLength = buffer[pos + 2] << 8 | buffer[pos + 3];
                pos += 4;
                if (pos + attrLength > end)
                    break;
                if ((type == MAPPED_ADDRESS || type == CHANGED_ADDRESS) && attrLength >= 8 && buffer[pos + 1] == 1)
                {
                    StunAddress4 a = new StunAddress4();
                    a.port = (UInt16)(buffer[pos + 2] << 8 | buffer[pos + 3]);
                    a.addr = (UInt32)(buffer[pos + 4] << 24 | buffer[pos + 5] << 16 | buffer[pos + 6] << 8 | buffer[pos + 7]);
                    if (type == MAPPED_ADDRESS)
                        response.mapped = ToEndPoint(a);
                    else
                        response.changed = ToEndPoint(a);
                }
                pos += attrLength;
            }
            return response.mapped != null ? response : null;
        }

        /// <summary>
        /// The local address this machine sends from towards server.
        /// </summary>
        private static IPAddress LocalAddressTowards(IPEndPoint server)
        {
            using (Socket probe = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
            {
                probe.Connect(server);
                return ((IPEndPoint)probe.LocalEndPoint).Address;
            }
        }

        private static IPEndPoint ToEndPoint(StunAddress4 a)
        {
            return new IPEndPoint(new IPAddress(new byte[] { (byte)(a.addr >> 24), (byte)(a.addr >> 16),
                                                             (byte)(a.addr >> 8), (byte)a.addr }), a.port);
        }

        private static StunAddress4 ToStun(IPEndPoint endPoint)
        {
            byte[] b = endPoint.Address.GetAddressBytes();
            StunAddress4 a = new StunAddress4();
            a.addr = (UInt32)(b[0] << 24 | b[1] << 16 | b[2] << 8 | b[3]);
            a.port = (UInt16)endPoint.Port;
            return a;
        }
    }
}
