/*
 * Carries text lines and raw data over one UDP socket to a single peer, after a hello handshake.
 * StartP2P must run first: it binds the local port, exchanges hellos and sets the socket and peer
 * endpoint that every read and write uses. Write frames text between HEADER and TRAILER. ReadLine
 * buffers received bytes in a MemoryStream and parses them through header, content and trailer
 * states. It recurses until a line completes or a receive fails.
 */
using System;
using System.IO;
using System.Threading;
using System.Net.Sockets;
using System.Net;
using System.Text;
using Dorrato.Util.Logger;

namespace Dorrato.Net
{
    public class UdpStream
    {

        private const int P2P_RETRY = 10;
        /// <summary>
        /// Receive buffer size. Each ReceiveFrom copies at most this many bytes into the parse
        /// buffer.
        /// </summary>
        private const int P2P_BUF = 80;

        private const String HEADER = "HEADER";
        private const String TRAILER = "TRAILER";

        enum PARSING_STATE
        {
            Looking_For_Header,
            Looking_For_Content,
            Looking_For_Trailer
        }

        private Socket udpSocket;
        private EndPoint clientEndPoint;
        private byte[] recBuffer;
        private MemoryStream ms;
        /// <summary>
        /// Taken around every call that starts a send, so handshake, Write and WriteData sends are
        /// not started concurrently.
        /// </summary>
        private Object write_lock = new Object();

        public UdpStream()
        {
            recBuffer = new byte[P2P_BUF];
            ms = new MemoryStream();
        }

        public void Close()
        {
            if (udpSocket != null)
            {
                udpSocket.Close();
                udpSocket = null;
                // Blocks the caller for five seconds after closing. The socket field stays null,
                // so a new StartP2P is needed before reading or writing.
                Thread.Sleep(5000);
            }
        }

        public bool StartP2P(int my_port, String peer_ip, int peer_port)
        {
            udpSocket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            udpSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            EndPoint localEndPoint = new IPEndPoint(IPAddress.Any, my_port);
            udpSocket.Bind(localEndPoint);

            IPAddress Ip;

            if (!System.Net.IPAddress.TryParse(peer_ip, out Ip))
            {
                udpSocket.Close();
                udpSocket = null;
                return false;
            }

            clientEndPoint = new System.Net.IPEndPoint(Ip, peer_port);

            var HelloStr = "UDPUDPUDPUDP";
            byte[] HelloArr = System.Text.Encoding.ASCII.GetBytes(HelloStr);

            // Runs up to P2P_RETRY (10) rounds. Each round sends a hello and then waits one second
            // for any reply, so the handshake gives up after about ten seconds of silence.
            for (int i = 0; i < P2P_RETRY; i++)
            {
                lock (write_lock)
                {
                    udpSocket.BeginSendTo(HelloArr, 0, HelloArr.Length, SocketFlags.None, clientEndPoint, new AsyncCallback(StartP2PCallback), this);
                }

                udpSocket.ReceiveTimeout = 1000;
                try
                {
                    // ReceiveFrom overwrites clientEndPoint with the sender's address, so later
                    // sends go to whoever answered, even from a different port than peer_port.
                    int numBytes = udpSocket.ReceiveFrom(recBuffer, ref clientEndPoint);
                    if (numBytes > 0)
                    {

                        lock (write_lock)
                        {
                            // One more hello is sent after a reply, so the side that answered also
                            // receives one once this side has heard it.
                            udpSocket.BeginSendTo(HelloArr, 0, HelloArr.Length, SocketFlags.None, clientEndPoint, new AsyncCallback(StartP2PCallback), this);
                        }
                        
                        return true;
                    }

                }
                catch (SocketException)
                {
                }
            }

            udpSocket.Close();
            udpSocket = null;

            return false;
        }

        private void StartP2PCallback(IAsyncResult result)
        {
            try
            {
                udpSocket.EndSendTo(result);
            }
            catch (Exception ex)
            {
                Log.Error("StartP2PCallback: " + ex.Message);
            }
        }

        /// <summary>
        /// Each parse step recurses into the next when it succeeds. Example: a buffer
        /// "HEADERhi\nTRAILER" drops everything through HEADER, leaving "hi\nTRAILER". The content
        /// step removes the first newline, giving "hiTRAILER". The trailer step returns "hi" and
        /// keeps any bytes after TRAILER for the next call. If a step finds nothing, one more
        /// datagram is received and the same step runs again.
        /// </summary>
        string ReadLine(PARSING_STATE state)
        {
            if (ms.Length > 0)
            {
                if (state == PARSING_STATE.Looking_For_Header)
                {
                    byte[] dataArray = ms.ToArray();
                    String s = Encoding.ASCII.GetString(dataArray);
                    Log.Info("ReadLine " + s);
                    int posHeader = s.IndexOf(HEADER);
                    if (posHeader >= 0)
                    {
                        // get one with header
                        ms = new MemoryStream();
                        ms.Write(dataArray, posHeader + HEADER.Length, dataArray.Length - (posHeader + HEADER.Length));
                        return ReadLine(PARSING_STATE.Looking_For_Content);
                    }
                    else
                    {
                        // discard
                        int keep = Math.Min(HEADER.Length, dataArray.Length);
                        // Keeps the last HEADER.Length bytes, so a marker split across two
                        // datagrams can still match after the next receive.
                        ms = new MemoryStream();
                        ms.Write(dataArray, dataArray.Length - keep, keep);
                    }
                }
                else if (state == PARSING_STATE.Looking_For_Content)
                {
                    byte[] dataArray = ms.ToArray();
                    String s = Encoding.ASCII.GetString(dataArray);
                    int posContent = s.IndexOf('\n');
                    if (posContent > 0)
                    {
                        ms = new MemoryStream();
                        // Only the first newline is removed. The bytes on either side are joined
                        // and passed to the trailer search.
                        ms.Write(dataArray, 0, posContent);
                        ms.Write(dataArray, posContent + 1, dataArray.Length - (posContent + 1));
                        return ReadLine(PARSING_STATE.Looking_For_Trailer);
                    }

                }
                else if (state == PARSING_STATE.Looking_For_Trailer)
                {
                    byte[] dataArray = ms.ToArray();
                    String s = Encoding.ASCII.GetString(dataArray);
                    int posTrailer = s.IndexOf(TRAILER);
                    if (posTrailer > 0)
                    {
                        byte[] lineArray = new byte[posTrailer];
                        for (int i = 0; i < posTrailer; i++)
                        {
                            lineArray[i] = dataArray[i];
                        }
                        String line = Encoding.ASCII.GetString(lineArray);
                        ms = new MemoryStream();
                        ms.Write(dataArray, posTrailer + TRAILER.Length, dataArray.Length - (posTrailer + TRAILER.Length));
                        return line;
                    }
                }
            }

            // Polls up to ten times at one-second intervals, then tries one receive with a 1 ms
            // timeout. A timeout or any other exception ends the read with an empty string.
            for (int retry = 0; retry < P2P_RETRY; retry++)
            {
                if (udpSocket.Available > 0)
                    break;
                Thread.Sleep(1000);
            }

            udpSocket.ReceiveTimeout = 1;
            try
            {
                int numBytes = udpSocket.ReceiveFrom(recBuffer, ref clientEndPoint);
                if (numBytes > 0)
                {
                    ms.Write(recBuffer, 0, numBytes);
                    return ReadLine(state);
                }
                else
                {
                    return "";
                }
            }
            catch (Exception)
            {
                return "";
            }
         

        }

        public string ReadLine()
        {
            return ReadLine(PARSING_STATE.Looking_For_Header);
        }

        public void Write(String s)
        {
            // The reader completes a line only if the framed text contains a newline, which it
            // strips. For example, Write("ok\n") is read back as "ok".
            String framed = HEADER + s + TRAILER;
            udpSocket.SendTimeout = 10000;
            byte[] framedArray = Encoding.ASCII.GetBytes(framed);

            lock (write_lock)
            {
                Log.Info("Write: " + framed);
                udpSocket.SendTo(framedArray, clientEndPoint);
            }
        }

        /// <summary>
        /// Sends the bytes followed by TRAILER only, with no HEADER, in datagrams of at most 1000
        /// bytes. For example, 2500 data bytes plus the 7-byte trailer go out as 1000, 1000 and 507
        /// bytes.
        /// </summary>
        public void WriteData(byte[] data)
        {
            MemoryStream ms = new MemoryStream();
            ms.Write(data, 0, data.Length);

            // add trailer

            byte[] trailer = Encoding.ASCII.GetBytes(TRAILER);
            ms.Write(trailer, 0, trailer.Length);

            int packetSize = 1000;

            byte[] dataArray = ms.ToArray();

            lock (write_lock)
            {
                int start = 0;
                while (start < dataArray.Length)
                {
                    int len = packetSize > (dataArray.Length - start) ? (dataArray.Length - start) : packetSize;
                    start += udpSocket.SendTo(dataArray, start, len, SocketFlags.None, clientEndPoint);
                }
            }
        }

    }
}
