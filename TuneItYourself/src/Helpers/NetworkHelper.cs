/*
 * Finds a local IP address for display and builds text reports of network diagnostics.
 * GetIPAddressString first asks the OS which local address a UDP socket would use toward a
 * gateway. If that gives nothing, it falls back to a DNS lookup of the host name, ranked by
 * private address ranges. A separate fire-and-forget UDP broadcast on Apple platforms aims to
 * raise the local network permission prompt. The diagnostics methods reuse both lookups and list
 * each interface's unicast addresses, and failures throughout become null, "?" or message text
 * instead of exceptions.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Xamarin.Essentials;
using System.Linq;
using System.Text;
using System.Net.NetworkInformation;
using System.Collections.Generic;
using Xamarin.Forms.Xaml;

namespace TuneItYourself.Helpers
{
    public static class NetworkHelper
    {
        public static string GetIPAddressString()
        {
            // The bound-socket result is preferred; a null or empty result from it triggers the
            // DNS fallback.
            var ip = GetIPAddress_BoundUdpClient();

            if (string.IsNullOrEmpty(ip))
            {
                ip = GetIPAddress_Dns_GetHostAddresses();
            }

            // "[Unknown IP]" appears only when both lookups return null.
            return ip ?? "[Unknown IP]";
        }

        private static string GetIPAddress_Dns_GetHostAddresses()
        {
            IPAddress[] addresses = null;
            try
            {
                // The host-name lookup is tried first; if it throws, addresses stays null and the
                // empty-name lookup below is tried, and if that also throws the method returns
                // null.
                addresses = Dns.GetHostAddresses(Dns.GetHostName());
            }
            catch (Exception)
            {
                
            }

            if (addresses == null)
            {
                try
                {
                    // An empty host name makes Dns.GetHostAddresses return the local host's
                    // addresses.
                    addresses = Dns.GetHostAddresses("");
                }
                catch (Exception)
                {
                    return null;
                }
            }

            try
            {
                var ipv4addresses = addresses.Where(e => e.AddressFamily == AddressFamily.InterNetwork).ToList();
                var b192Class = addresses.Where(e => e.ToString().StartsWith("192.168")).ToList();
                if (b192Class.Count > 0)
                {
                    return b192Class[0].ToString();
                }
                var a10Class = addresses.Where(e => e.ToString().StartsWith("10.0")).ToList();
                if (a10Class.Count > 0)
                {
                    return a10Class[0].ToString();
                }
                var a10ConcClass = addresses.Where(e => e.ToString().StartsWith("10.1")).ToList();
                if (a10ConcClass.Count > 0)
                {
                    return a10ConcClass[0].ToString();
                }
                var b172Class = addresses.Where(e => e.ToString().StartsWith("172.")).ToList();
                if (b172Class.Count > 0)
                {
                    //172.16 ~ 172.31
                    for (int i = 16; i < 32; i++)
                    {
                        var result = b172Class.Where(e => e.ToString().StartsWith(string.Format("172.{0}.", i))).FirstOrDefault();
                        if (result != null)
                        {
                            return result.ToString();
                        }
                    }
                }

                var first = ipv4addresses.Where(e => e.ToString() != "127.0.0.1").FirstOrDefault();
                if (first != null)
                {
                    return first.ToString();
                }

                return null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static string GetIPAddress_BoundUdpClient()
        {
            try
            {
                // Connecting a UDP socket sends no packet; it only makes the OS pick the outgoing
                // interface, so LocalEndPoint then holds the address that would route to a
                // 192.168.x.x gateway (or to the one the TIY_LAN_GATEWAY setting names).
                using (UdpClient c = new UdpClient(Environment.GetEnvironmentVariable("TIY_LAN_GATEWAY") ?? "192.168.0.1", 12345))
                {
                    // Returns null when the local endpoint is not an IPEndPoint; any socket error,
                    // such as having no route, is caught below and also gives null.
                    return (c.Client.LocalEndPoint as IPEndPoint)?.Address?.ToString();
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Returns at once, because the send runs as a thread-pool task whose exceptions are
        /// swallowed, so the caller never learns whether it succeeded. On non-Apple platforms it
        /// does nothing.
        /// </summary>
        public static void iOS14NetworkPermissionsTrigger()
        {
            // iOS 14 Workaround - Attempt to cause the iOS network permissions prompt to display if not yet granted / not applicable
            if (DeviceInfo.Platform == DevicePlatform.iOS || DeviceInfo.Platform == DevicePlatform.tvOS || DeviceInfo.Platform == DevicePlatform.watchOS)
            {
#pragma warning disable RECS0165 // Asynchronous methods should return a Task instead of void
                Task.Run(async () =>
                {
#pragma warning restore RECS0165 // Asynchronous methods should return a Task instead of void
                    try
                    {
                        var bytes = Encoding.UTF8.GetBytes("iOS 14 Local Network Permission Request");
#pragma warning disable RECS0054 // Avoid using 'using' instead of calling Dispose
                        using (UdpClient udp = new UdpClient(AddressFamily.InterNetwork))
                        {
                            // The send goes to the limited broadcast address, which is
                            // local-network traffic. The socket is disposed as soon as the awaited
                            // send completes.
                            await udp.SendAsync(bytes, bytes.Length, "255.255.255.255", 5607);
                        }
#pragma warning restore RECS0054 // Avoid using 'using' instead of calling Dispose
                    }
                    catch (Exception)
                    {
                    }
                });
            }
        }

        #region Network Diagnostics

        /// <summary>
        /// Builds two sections: the host name's IPv4 addresses, then every address for the empty
        /// host name. Any exception is returned as a one-line message instead.
        /// </summary>
        static string LEGACY_GetIPAddressDiagnosticsString()
        {
            try
            {
                string hostName = Dns.GetHostName();
                var ipv4 = LEGACY_GetIPAddressDiagnosticsString_Internal(hostName, true);
                var all = LEGACY_GetIPAddressDiagnosticsString_Internal(string.Empty, false);
                return hostName + " (IPv4)" + "\r\n" +
                    "-----------------\r\n" +
                    ipv4 + " " + "\r\n" +
                    "-----------------\r\n\r\n" +
                    "All" + "\r\n" +
                    "-----------------\r\n" +
                    all + "\r\n" +
                    "-----------------";
            }
            catch (Exception e)
            {
                return "GetIPAddressDiagnosticsString Exception: " + e.Message;
            }
        }

        /// <summary>
        /// Yields one "address (family)" line per address, skipping non-IPv4 addresses when
        /// bIPv4Only is set. A failure to resolve or to format returns a single error line instead.
        /// </summary>
        static string LEGACY_GetIPAddressDiagnosticsString_Internal(string hostName, bool bIPv4Only)
        {
            IPAddress[] adresses = null;
            try { adresses = Dns.GetHostAddresses(hostName); } catch (Exception e) { return "Resolve Failed for Hostname: " + hostName + " - " + e.Message; }
            if (adresses == null) { return "Resolve Failed for Hostname: " + hostName; }
            var s = "";
            try
            {
                foreach (IPAddress ip in Enumerable.ToList(adresses))
                {
                    if (bIPv4Only && ip.AddressFamily != AddressFamily.InterNetwork) { continue; }
                    s += string.Format("{0} ({1})\r\n", ip.ToString(), ip.AddressFamily);
                }
                return s;
            }
            catch (Exception e)
            {
                return "Parse Failed for Hostname: " + hostName + " - " + e.Message;
            }
        }

        public static string HostName
        {
            get
            {
                // Falls back to "?" both when MachineName is null and when reading it throws.
                try { return System.Environment.MachineName ?? "?"; } catch (Exception) { return "?"; }
            }
        }

        /// <summary>
        /// Header lines show the host name and both lookup results. After them comes one block per
        /// adapter that has addresses, with IPv6 addresses dropped unless bIncIPv6 is true.
        /// </summary>
        static string GetNetworkDiagnosticsString(bool bIncIPv6 = false)
        {
            string networkDiags = "";
            string discrepancyFindings = "";

            try
            {
                networkDiags += @"==============================" + "\r\n";
                networkDiags += "HostName: " + HostName + "\r\n";
                networkDiags += "BoundClient IP: " + GetIPAddress_BoundUdpClient() + "\r\n";
                networkDiags += "Dns GetHostAddresses IP: " + GetIPAddress_Dns_GetHostAddresses() + "\r\n";
                networkDiags += @"==============================" + "\r\n";

                foreach (NetworkInterface n in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (n == null) { continue; }
                    // Each adapter has its own try, so a failing GetIPProperties skips only that
                    // adapter.
                    try
                    {
                        IPInterfaceProperties p = n.GetIPProperties();
                        // A null UnicastAddresses collection becomes an empty list, so the count
                        // check below skips that adapter.
                        List<UnicastIPAddressInformation> unicastAddresses = p.UnicastAddresses == null ? new List<UnicastIPAddressInformation>() : Enumerable.ToList(Enumerable.Where(p.UnicastAddresses, e => bIncIPv6 || (e.Address.AddressFamily != AddressFamily.InterNetworkV6)));

                        if (unicastAddresses.Count > 0)
                        {//only show if it has an address
                            networkDiags += string.Format("ADAPTER: {0}: {1} - {2} -> {3}\r\n", n.Name, n.Description, n.NetworkInterfaceType, n.OperationalStatus);

                            // This local function appends to networkDiags through its closure, so
                            // an exception partway through still leaves the lines written before
                            // it, followed by an "Ex:" line.
                            void ShowAddr(string sectionName, List<UnicastIPAddressInformation> addresses)
                            {
                                try
                                {
                                    if (addresses == null) { return; }
                                    if (addresses.Count == 0) { return; }
                                    addresses.ForEach(e =>
                                    {
                                        networkDiags += string.Format("  Addr: {0} ({1})\r\n", e.Address, e.Address.AddressFamily);
                                    });
                                }
                                catch (Exception ex)
                                {
                                    networkDiags += "  Ex: " + ex.Message + "\r\n";
                                }
                            }

                            try { ShowAddr("UnicastAddresses", unicastAddresses); } catch (Exception) { }

                            networkDiags += "------------------------------\r\n";
                        }
                    }
                    catch (Exception) { }
                }
            }
            catch (Exception) { }
            return networkDiags + discrepancyFindings;
        }

        /// <summary>
        /// Public entry point for the report, which always excludes IPv6 addresses.
        /// </summary>
        public static string GetIPAddressDiagnosticsString()
        {
            return GetNetworkDiagnosticsString(false);
        }


        #endregion
    }
}
