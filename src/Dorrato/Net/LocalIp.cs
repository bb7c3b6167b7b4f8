/*
 * Collects this machine's IPv4 addresses on non-loopback adapters that have a usable IPv4 gateway,
 * and pairs each address with its mask and that gateway. The single-address helpers take the first
 * entry of that list. GetServerIPs checks the host name's DNS addresses against it. Order follows
 * adapter enumeration, so which address comes first depends on that enumeration.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Net.NetworkInformation;

namespace Dorrato.Net
{
	public class LocalIp
	{
		
		public static List<IpInfo> GetLocalIpInfoList() {
			List<IpInfo> ipInfoList = new List<IpInfo>();
			NetworkInterface [] adapters = NetworkInterface.GetAllNetworkInterfaces();
			foreach (NetworkInterface adapter in adapters) {
				if (adapter.NetworkInterfaceType == NetworkInterfaceType.Loopback) {
					continue;
				}

				IPInterfaceProperties adapterProperties = adapter.GetIPProperties();
				string gateway = GetGateway(adapterProperties);
				if (gateway == null || adapterProperties.GatewayAddresses == null || adapterProperties.GatewayAddresses.Count == 0) {
					continue;
				}


				UnicastIPAddressInformationCollection unicastIPAddresses = adapter.GetIPProperties().UnicastAddresses;
				foreach (UnicastIPAddressInformation unicastIPAddress in unicastIPAddresses) {
					// Only IPv4 addresses that have a mask are kept. Every kept address on one
					// adapter shares that adapter's first qualifying gateway.
					if (unicastIPAddress.Address == null || unicastIPAddress.Address.AddressFamily != AddressFamily.InterNetwork || unicastIPAddress.IPv4Mask == null) {
						continue;
					}

					IpInfo ipInfo = new IpInfo();
					ipInfo.ip = unicastIPAddress.Address.ToString();
					ipInfo.mask = unicastIPAddress.IPv4Mask.ToString();
					ipInfo.gateway = gateway;
					ipInfoList.Add(ipInfo);
				}
			}

			return ipInfoList;
		}

		public static IpInfo GetLocalIpInfo() {
			List<IpInfo> ipInfoList = GetLocalIpInfoList();
			if (ipInfoList.Count > 0) {
				return ipInfoList[0];
			}
			return null;
		}

		public static string GetLocalIp() {
			IpInfo ipInfo = GetLocalIpInfo();
			if (ipInfo != null) {
				return ipInfo.ip;
			}

			return null;
		}

		/// <summary>
		/// Returns the first gateway that is IPv4 and not 0.0.0.0. Any exception while reading the
		/// collection is swallowed and treated as no gateway.
		/// </summary>
		private static string GetGateway(IPInterfaceProperties adapterProperties) {
			try {
				if (adapterProperties.GatewayAddresses == null || adapterProperties.GatewayAddresses.Count == 0) {
					return null;
				}

				foreach (var ipInfo in adapterProperties.GatewayAddresses) {
					IPAddress gatewayIPAddress = ipInfo.Address;
					if (gatewayIPAddress != null && !gatewayIPAddress.Equals(IPAddress.Any) && gatewayIPAddress.AddressFamily == AddressFamily.InterNetwork) {
						return gatewayIPAddress.ToString();
					}
				}
			} catch (Exception) {
			}
			return null;
		}

		/// <summary>
		/// Returns null with last_err set if host name resolution throws. Otherwise it returns the
		/// matching address strings, and the list may be empty.
		/// </summary>
		public static ArrayList GetServerIPs(int port, out string last_err) {
			last_err = "";
			ArrayList list = new ArrayList();

			List<IpInfo> ipInfoList = GetLocalIpInfoList();
			if (ipInfoList == null) {
				return list;
			}
			try {

				String HostName;
				HostName = System.Net.Dns.GetHostName();
				IPAddress[] addrList;
				addrList = Dns.GetHostAddresses(HostName);

				for(int i=0; i < addrList.Length; i++)
				{
					if(IPAddress.IsLoopback(addrList[i]))
						continue;
					
					
					IPEndPoint e;
					IPAddress ipaddress;

					ipaddress = addrList[i];
					e = new IPEndPoint(ipaddress, port);

					if(e.AddressFamily == AddressFamily.InterNetwork)
					{
						// An address is added once for each adapter entry that has it, so
						// duplicate entries produce duplicate strings.
						foreach (IpInfo ipInfo in ipInfoList) {
							if (ipInfo.ip == e.Address.ToString()) {
								list.Add(e.Address.ToString());
							}
						}
					}
					
				}

			}
			catch(Exception se)
			{
				last_err = "GetServerInfo() Socket error: " + se.Message;
				return null;
			}
			return list;
		}


	}
}
