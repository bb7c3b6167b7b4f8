/*
 * Discovers the host's public UDP mapping through STUN and exchanges it with an introducer web
 * service so peers can find each other. regToStunServer tries a fixed list of STUN servers in
 * turn, classifies the NAT, and fills a caller-supplied MapAddr with the mapped address and port.
 * regToIntroducer posts an address and port as strings with the NAT type as an integer, and
 * matchIntroducer posts the same identifiers to a second endpoint and turns the XML reply into a
 * list of peer addresses. The class keeps no state between calls, and both web calls report any
 * exception as false rather than throwing.
 */
using System;
using System.Collections;
using System.Globalization;
using System.Text;
using System.Runtime.InteropServices;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;

using Dorrato.Util;
using Logger = Dorrato.Util.Logger;

using System.Collections.Specialized;
using System.Xml;

namespace Dorrato.Net
{
    public class NatBuster
    {
        /// <summary>
        /// Form-post endpoints: the first receives registrations, the second returns matched peers.
        /// </summary>
        const string DEF_INTRO_URL = "http://p2p-introducer.example/P2P/IntroducerWS.aspx";
        const string DEF_MATCH_URL = "http://p2p-introducer.example/P2P/MatchWS.aspx";
        /// <summary>
        /// Returns true only when some server yields a usable NAT type and a mapped socket; mapAddr
        /// is written as soon as a socket opens, so it can hold values even when the result is
        /// false for a dependent-mapping NAT.
        /// </summary>
        public bool regToStunServer(Int32 udp_port, ref MapAddr mapAddr)
        {
            StunAddress4 stun_addr=new StunAddress4();
            StunAddress4 src_addr = new StunAddress4();

            stun_addr.addr = 0;
  
            Int32 natSock = 0;
            Int32 natSock2 = 0;
          
            StunAddress4 mapped_addr=new StunAddress4();
            NatType nat_type = NatType.StunTypeUnknown;

            // Servers are tried in list order and the first success stops the search.
            ArrayList servList = new ArrayList();

            servList.Add("stun.voipbuster.com");
            servList.Add("stun.fwd.org");
            servList.Add("stun01.sipphone.com");
            servList.Add("stun1.noc.ams-ix.net");
            servList.Add("numb.viagenie.ca");
            servList.Add("stun.voxgratia.org");
            servList.Add("stunserver.org");
            servList.Add("stun.xten.com");

            // Declared outside the loop so that after it ends, a value equal to the list count
            // shows that no server caused a break.
            Int32 servIter;
            for (servIter = 0; servIter < servList.Count; servIter++)
            {
                String stun_server = (string)servList[servIter];

                Logger.Log.Info("regToStunServer: "+stun_server);

                IPHostEntry host_info;
                try
                {
                    // A name that fails to resolve skips to the next server.
                    host_info = Dns.GetHostByName(stun_server);
                }
                catch (SocketException)
                {
                    Logger.Log.Warn("regToStunServer: unable to resolve " + stun_server);
                    continue;
                }
                IPAddress[] host_ips = host_info.AddressList;

                // Only the first resolved address is used; it is sent as ASCII with a trailing
                // zero byte so the pointer passed below reads as a C-style string.
                Byte[] server_bytes = ASCIIEncoding.ASCII.GetBytes(host_ips[0].ToString() + "\x0");


                // The unmanaged buffer lives only for the parse call, which fills stun_addr; it is
                // freed right after.
                IntPtr p = Marshal.AllocHGlobal(server_bytes.Length);
                Marshal.Copy(server_bytes, 0, p, server_bytes.Length);
                Boolean st_serv_success = Stun.stunParseServerName(p, ref stun_addr);
                Marshal.FreeHGlobal(p);

                if (st_serv_success == false)
                {
                    Logger.Log.Warn("regToStunServer: not a valid host name "+stun_server);
                    continue;
                }

                // The source address is left as 0 with the caller's local port, and that port is
                // also passed to the NAT type test.
                src_addr.addr = 0;
                src_addr.port = (UInt16)udp_port;

                Boolean is_nat = false;
                Boolean preserves_port = false;
                nat_type = Stun.stunNatType(ref stun_addr, false, ref is_nat,
                                            ref preserves_port, udp_port,ref src_addr);

                Logger.Log.Info(String.Format("regToStunServer: Nat Type: {0}", nat_type));

                // Blocked, failure and unknown results open no socket and fall through to the next
                // server.
                if (nat_type != NatType.StunTypeBlocked && 
                    nat_type != NatType.StunTypeFailure &&
                    nat_type != NatType.StunTypeUnknown)
                {
                    Thread.Sleep(1000);

                    // Fills mapped_addr with the public address and port seen by the server; a
                    // negative result means failure, and on success the socket is closed at once
                    // since only the mapping is kept.
                    natSock = Stun.stunOpenSocket(ref stun_addr, ref mapped_addr, udp_port, IntPtr.Zero, true);

                    if (natSock >= 0)
                    {
                        Stun.CloseSocket((UInt32)natSock);
                    
                        UInt32 a = mapped_addr.addr;

                    
                        String mappedAddrStr = String.Format(CultureInfo.InvariantCulture, "{0}.{1}.{2}.{3}",
                                                                                            (a >> 24) & 0xFF, (a >> 16) & 0xFF, 
                                                                                            (a >> 8) & 0xFF, a & 0xFF);

                        Logger.Log.Info(String.Format("stunOpenSocketPair: Got port pair at {0}: {1}",
                                                                                        mappedAddrStr, mapped_addr.port));

                        mapAddr.scrAddr = "";
                        mapAddr.mappedAddr = mappedAddrStr;
                        mapAddr.mappedPort = mapped_addr.port;
                        mapAddr.nat_type = nat_type;

                       
                        //test for port overlapping occurrence
                        if (udp_port != mapped_addr.port)
                        {
                            // When the NAT changed the port, a second socket is opened using the
                            // mapped port as the local port and closed again; mapped_addr is
                            // passed again but mapAddr has already been copied.
                            natSock2 = Stun.stunOpenSocket(ref stun_addr, ref mapped_addr, mapped_addr.port, 
                                                       IntPtr.Zero, false);
                            if (natSock2 >= 0)
                            {
                                Stun.CloseSocket((UInt32)natSock2);
                            }                        
                        }
                    }
                    else
                    {
                        Logger.Log.Error("Open a stun socket pair failed");
                        // A socket failure moves on to the next server instead of stopping.
                        continue;
                    }

                    if (nat_type != NatType.StunTypeFailure && nat_type != NatType.StunTypeBlocked)
                        break;
                }                
            }

            // Reaching the count means the loop never hit a break, so every server was skipped or
            // failed.
            if (servIter == servList.Count)
            {
                Logger.Log.Error("regToStunServer: unable to reg to any server");
                return false;
            }

            // A dependent-mapping NAT counts as failure here even though mapAddr was already
            // filled.
            if (nat_type == NatType.StunTypeFailure || nat_type == NatType.StunTypeUnknown ||
                nat_type == NatType.StunTypeBlocked || nat_type == NatType.StunTypeDependentMapping)
                return false;

            return true;

        } //end regToStunServer

        public bool regToIntroducer(String  access_id, String service_id, bool is_server,
                                   String  host_ip, String udp_port, 
                                   String  mapped_ip, String mapped_port, Int32 nat_type)
        { 
            // Sends one form POST with the address fields and returns whether the reply text
            // contains OK.
            WebClient webClient = new WebClient();
            
            NameValueCollection nvc = new NameValueCollection();

            nvc.Add("access_id", access_id);
            nvc.Add("service_id", service_id);
            // Booleans travel as "1" or "0", and the NAT type as its integer value formatted with
            // the invariant culture.
            nvc.Add("is_server", (is_server)?"1":"0");                
            nvc.Add("host_ip", host_ip);
            nvc.Add("udp_port", udp_port);
            nvc.Add("mapped_ip", mapped_ip);
            nvc.Add("mapped_port", mapped_port);
            nvc.Add("nat_type", String.Format(CultureInfo.InvariantCulture,"{0}",nat_type));

            try
            {
                byte[] response = webClient.UploadValues(DEF_INTRO_URL, "POST", nvc);
                String Response = System.Text.Encoding.Default.GetString(response);
                // A plain substring test, so OK anywhere in the decoded reply counts as accepted.
                if (Response.Contains("OK"))
                {
                    Logger.Log.Info(String.Format("regToIntroducer returns {0}", Response));
                    return true;
                }
                else
                {
                    Logger.Log.Info(String.Format("regToIntroducer returns {0}", Response));
                    return false;
                }
            }
            catch (Exception)
            {
                // Network or server errors become false; the finally block disposes the client on
                // every path.
                return false;
            }
            finally
            {
                webClient.Dispose();
            }
        }


        /// <summary>
        /// Registers once for each host IP. Returns true when at least one registration was
        /// accepted, false for an empty list or when every post failed.
        /// </summary>
        public bool regToIntroducer(String  access_id, String service_id, bool is_server,
                                    ArrayList host_ips, String udp_port,
                                    String  mapped_ip, String mapped_port, Int32 nat_type)
        {
            bool registered = false;
            //loop all hosts ips
            for (Int32 i = 0; i < host_ips.Count; i++)
            {
                String hostIp = (string)host_ips[i];
                // Uses |= rather than ||, so every IP is still posted after a success; an empty
                // list returns false without any request.
                registered |= regToIntroducer(access_id, service_id, is_server, hostIp, udp_port,
                                                mapped_ip, mapped_port, nat_type);
            }

            return registered;
        } //end of regToIntroducer


        //remote peer mappedIp and port
        public bool matchIntroducer(String access_id, String service_id, bool is_server,
                                    ref ArrayList peerUpdAddrList)
        {
            // Posts only the identifiers; on success it replaces the caller's list with one
            // MapAddr for each Introducer element in the reply.
            WebClient webClient = new WebClient();

            NameValueCollection nvc = new NameValueCollection();

            nvc.Add("access_id", access_id);
            nvc.Add("service_id", service_id);
            nvc.Add("is_server", (is_server) ? "1" : "0");

            try
            {
                byte[] response = webClient.UploadValues(DEF_MATCH_URL, "POST", nvc);
                String Response = System.Text.Encoding.Default.GetString(response);

                // A reply containing Failed anywhere means no match and leaves the list untouched.
                if (Response.Contains("Failed"))
                {
                    Logger.Log.Info(String.Format("matchIntroducer returns {0}", Response));
                    return false;
                }
                else
                {
                    Logger.Log.Info(String.Format("matchIntroducer returns {0}", Response));

                    XmlDocument doc = new XmlDocument();
                    // The first three characters of the reply are skipped, so the XML must begin
                    // at index 3 or parsing throws and the method returns false.
                    doc.LoadXml(Response.Substring(3));

                    XmlNodeList introducers = doc.SelectNodes("/Result/Introducer");
                    // With zero Introducer elements the list is left as it was and the method
                    // still returns true.
                    if (introducers.Count > 0)
                    {
                        peerUpdAddrList.Clear();
                        foreach (XmlNode introducer in introducers)
                        {
                            MapAddr addr = new MapAddr();
                            addr.mappedAddr = introducer.Attributes["gateway_ip"].InnerText;
                            // A missing attribute or a non-numeric port throws into the catch
                            // below, possibly after the list was cleared and partly filled.
                            addr.mappedPort = System.Convert.ToInt32(introducer.Attributes["mapped_port"].InnerText, CultureInfo.InvariantCulture);
                            // The reply carries no NAT type, so each peer is marked unknown.
                            addr.nat_type = NatType.StunTypeUnknown;

                            peerUpdAddrList.Add(addr);
                        }
                    }
                    return true;
                }
            }
            catch (Exception)
            {
                return false;
            }
            finally
            {
                webClient.Dispose();
            }
        } //end of matchIntroducer
    } //end of class NatBuster
} //end of namespace
