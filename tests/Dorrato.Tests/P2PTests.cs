/*
 * Checks NatBuster's STUN registration, LocalIp's address lists and UdpStream's peer link, all on
 * loopback. Ports come from FreeUdpPort, which asks the system for a free one. As the raw-peer
 * test shows by echoing the first datagram back, StartP2P returns only after an exchange with the
 * peer. So a start with two sides runs one of them on a task.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Dorrato.Net;
using Xunit;

namespace Dorrato.Tests
{
    // STUN mapping, local addresses and the UDP peer stream, run among the stand-ins: Debian's
    // stund answers on 127.0.0.1 and 127.0.0.2.
    public class P2PTests
    {
        [Fact]
        public void StunMapsAFreePort()
        {
            int port = FreeUdpPort();
            MapAddr map = new MapAddr();
            // There is no NAT on loopback, so the mapped address and port equal the local ones and
            // the type is Open.
            Assert.True(new NatBuster().regToStunServer(port, ref map));
            Assert.Equal("127.0.0.1", map.mappedAddr);
            Assert.Equal(port, map.mappedPort);
            Assert.Equal(NatType.StunTypeOpen, map.nat_type);
        }

        [Fact]
        public void StunFailsOnAPortInUse()
        {
            using (UdpClient holder = new UdpClient(0))
            {
                MapAddr map = new MapAddr();
                // holder still owns the port, so the registration must report false rather than
                // throw.
                Assert.False(new NatBuster().regToStunServer(((IPEndPoint)holder.Client.LocalEndPoint).Port, ref map));
            }
        }

        [Fact]
        public void LocalAddressesComeFromInterfacesWithAGateway()
        {
            List<IpInfo> list = LocalIp.GetLocalIpInfoList();
            foreach (IpInfo info in list)
            {
                Assert.Equal(AddressFamily.InterNetwork, IPAddress.Parse(info.ip).AddressFamily);
                Assert.NotNull(IPAddress.Parse(info.mask));
                Assert.NotNull(IPAddress.Parse(info.gateway));
            }
            // GetLocalIp must be the first listed address, or null when no interface has a
            // gateway.
            Assert.Equal(list.Count > 0 ? list[0].ip : null, LocalIp.GetLocalIp());

            string err;
            ArrayList servers = LocalIp.GetServerIPs(1782, out err);
            // An empty err means success, and every server address must be one of the local
            // addresses.
            Assert.Equal("", err);
            Assert.All(servers.Cast<string>(), ip => Assert.Contains(ip, list.Select(i => i.ip)));
        }

        [Fact]
        public async Task PeersPunchThroughAndExchangeLines()
        {
            int portA = FreeUdpPort(), portB = FreeUdpPort();
            UdpStream a = new UdpStream(), b = new UdpStream();
            // B starts on a task so that both sides are starting at the same time, each waiting on
            // the other.
            Task<bool> startB = Task.Run(() => b.StartP2P(portB, "127.0.0.1", portA));
            Assert.True(a.StartP2P(portA, "127.0.0.1", portB));
            Assert.True(await startB);

            a.Write("first line\n");
            a.Write("second line\n");
            // Lines written separately come back separately and in order, without their newline.
            Assert.Equal("first line", b.ReadLine());
            Assert.Equal("second line", b.ReadLine());
            // Both streams are closed in parallel and awaited, so the test ends only after each
            // Close returns.
            await Task.WhenAll(Task.Run(() => a.Close()), Task.Run(() => b.Close()));
        }

        [Fact]
        public async Task RawPeerGetsOnlyTheWrittenDataAndItsSplitLineIsRead()
        {
            using (UdpClient peer = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                peer.Client.ReceiveTimeout = 10000;
                UdpStream stream = new UdpStream();
                Task<bool> start = Task.Run(() => stream.StartP2P(FreeUdpPort(), "127.0.0.1",
                                                                  ((IPEndPoint)peer.Client.LocalEndPoint).Port));
                IPEndPoint from = null;
                // The peer echoes the stream's first datagram back, and that alone lets StartP2P
                // return true here.
                byte[] hello = peer.Receive(ref from);
                peer.Send(hello, hello.Length, from);
                Assert.True(await start);

                // 300 bytes. The cast wraps, so the values run 0 to 255 and then 0 to 43.
                byte[] data = Enumerable.Range(0, 300).Select(i => (byte)i).ToArray();
                stream.WriteData(data);
                byte[] got;
                // Copies of the hello may still arrive, so datagrams equal to it are skipped. The
                // data comes as one datagram, with TRAILER appended and nothing in front of it.
                do
                {
                    got = peer.Receive(ref from);
                } while (got.SequenceEqual(hello));
                Assert.Equal(data.Concat(Encoding.ASCII.GetBytes("TRAILER")), got);

                // The HEADER marker is split across the first two datagrams, and the line across
                // the second and third. ReadLine must therefore join datagrams before stripping
                // HEADER and TRAILER, which gives 'split line'.
                foreach (string part in new[] { "HEA", "DERsplit ", "line\nTRAILER" })
                {
                    peer.Send(Encoding.ASCII.GetBytes(part), part.Length, from);
                }
                Assert.Equal("split line", stream.ReadLine());
            }
        }

        [Fact]
        public void StartP2PRefusesAPeerThatIsNotAnIp()
        {
            // A host that is not an IP address gives false rather than an exception.
            Assert.False(new UdpStream().StartP2P(FreeUdpPort(), "not-an-ip", 5000));
        }

        private static int FreeUdpPort()
        {
            // Binding port 0 lets the system pick a free port. The socket is released on return,
            // which leaves the number free for the test to bind.
            using (UdpClient probe = new UdpClient(0))
            {
                return ((IPEndPoint)probe.Client.LocalEndPoint).Port;
            }
        }
    }
}
