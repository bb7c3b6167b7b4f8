// The library's example, run twice: as server and as client. Each finds its NAT mapping through
// STUN, registers with the introducer, looks the other side up there and opens a UdpStream to it;
// the client sends a line, the server answers it.
// Usage: P2PExample server|client ACCESS_ID SERVICE_ID UDP_PORT [LINE]
using System;
using System.Collections;
using System.Globalization;
using System.Threading;
using Dorrato.Net;

namespace P2PExample
{
    class Program
    {
        static int Main(string[] args)
        {
            // The client needs LINE as args[4]; the server ignores any extra argument. Exit codes:
            // 2 for usage, 1 for any later failure through Fail, 0 on success.
            if (args.Length < 4 || (args[0] == "client" && args.Length < 5))
            {
                Console.Error.WriteLine("usage: P2PExample server|client ACCESS_ID SERVICE_ID UDP_PORT [LINE]");
                return 2;
            }
            bool isServer = args[0] == "server";
            string accessId = args[1], serviceId = args[2];
            // A port that is not a number makes Int32.Parse throw instead of returning an exit
            // code.
            int port = Int32.Parse(args[3], CultureInfo.InvariantCulture);

            NatBuster buster = new NatBuster();
            MapAddr mapAddr = new MapAddr();
            if (!buster.regToStunServer(port, ref mapAddr))
                return Fail("no STUN server gave a mapping");
            Console.WriteLine("{0}: mapped to {1}:{2} ({3})", args[0], mapAddr.mappedAddr, mapAddr.mappedPort, mapAddr.nat_type);

            // The local port goes in as the text from the command line and the mapped port as
            // invariant-culture text; the NAT type goes as its enum number.
            if (!buster.regToIntroducer(accessId, serviceId, isServer, LocalIp.GetLocalIp(), args[3], mapAddr.mappedAddr,
                                        mapAddr.mappedPort.ToString(CultureInfo.InvariantCulture), (int)mapAddr.nat_type))
                return Fail("the introducer refused the registration");

            ArrayList peers = new ArrayList();
            // Polls the introducer up to 60 times, sleeping one second after each empty answer.
            // The other side therefore has about a minute to register, and either side may start
            // first.
            for (int i = 0; i < 60 && peers.Count == 0; i++)
            {
                if (!buster.matchIntroducer(accessId, serviceId, isServer, ref peers))
                    return Fail("the introducer lookup failed");
                if (peers.Count == 0)
                    Thread.Sleep(1000);
            }
            if (peers.Count == 0)
                return Fail("the other side did not register");
            // Only the first match is used; any further peers are ignored.
            MapAddr peer = (MapAddr)peers[0];

            UdpStream stream = new UdpStream();
            // The same local port that was mapped through STUN and registered with the introducer
            // is passed here, together with the peer's mapped address.
            if (!stream.StartP2P(port, peer.mappedAddr, peer.mappedPort))
                return Fail("no answer from " + peer.mappedAddr + ":" + peer.mappedPort);
            if (isServer)
            {
                // The server reads before it writes and the client writes before it reads, so each
                // read is matched by the other side's write.
                string line = stream.ReadLine();
                Console.WriteLine("server: got \"{0}\"", line);
                // For example, "hello" comes back as "Echo: HELLO" followed by a newline, which
                // ends the line for the client's ReadLine.
                stream.Write("Echo: " + line.ToUpperInvariant() + "\n");
            }
            else
            {
                stream.Write(args[4] + "\n");
                Console.WriteLine("client: answer \"{0}\"", stream.ReadLine());
            }
            stream.Close();
            return 0;
        }

        private static int Fail(string why)
        {
            Console.Error.WriteLine(why);
            return 1;
        }
    }
}
