using System;
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace AlveTro.Helper
{
    /// <summary>
    /// How a host's IP relates to the subnets this machine is connected to.
    /// </summary>
    public enum SubnetRelation
    {
        /// <summary>The IP could not be understood.</summary>
        Unknown,
        /// <summary>The IP matches (at least) one private /24 network this machine is connected to.</summary>
        SameSubnet,
        /// <summary>The IP is private, but not on any network this machine is connected to.</summary>
        DifferentSubnet,
        /// <summary>The IP is not a private/RFC1918 address.</summary>
        ServerIsPublic,
    }

    /// <summary>
    /// Pure subnet-relation classification plus heuristic VPN-adapter detection.
    /// </summary>
    public static class NetworkSubnetHelper
    {
        /// <param name="serverIp">The server's IP value (a dotted-quad IPv4 literal).</param>
        /// <param name="localIps">The machine's local IPv4 addresses.</param>
        public static SubnetRelation Classify(string serverIp, IReadOnlyList<string> localIps)
        {
            // Only IPv4 literals are classified; IPv6 or unparsable input gives Unknown.
            if (!IPAddress.TryParse(serverIp, out var server) || server.AddressFamily != AddressFamily.InterNetwork)
                return SubnetRelation.Unknown;

            // The public check comes first, so a public server is never reported as SameSubnet
            // even if a local address shares its octets.
            if (!IsPrivateIPv4(server))
                return SubnetRelation.ServerIsPublic;

            var serverBytes = server.GetAddressBytes();
            if (localIps != null)
            {
                // Local entries that fail to parse or are not IPv4 are skipped rather than failing
                // the whole call.
                foreach (var ip in localIps)
                {
                    if (!IPAddress.TryParse(ip, out var local) || local.AddressFamily != AddressFamily.InterNetwork)
                        continue;
                    var localBytes = local.GetAddressBytes();
                    // the server is "same subnet" when its first three octets equal any local address's.
                    if (serverBytes[0] == localBytes[0] && serverBytes[1] == localBytes[1] && serverBytes[2] == localBytes[2])
                        return SubnetRelation.SameSubnet;
                }
            }
            // A null or empty local list always yields DifferentSubnet for a private server.
            return SubnetRelation.DifferentSubnet;
        }

        /// <summary>True when <paramref name="address"/> falls in an RFC1918 private range (10/8, 172.16/12, 192.168/16) — never matches loopback or link-local.</summary>
        public static bool IsPrivateIPv4(IPAddress address)
        {
            if (address.AddressFamily != AddressFamily.InterNetwork)
                return false;
            var b = address.GetAddressBytes();
            return b[0] == 10
                || (b[0] == 172 && b[1] >= 16 && b[1] <= 31)
                || (b[0] == 192 && b[1] == 168);
        }

        private static readonly string[] VpnKeywords = new[]
        {
            "vpn", "virtual private", "wireguard", "openvpn", "tap-windows", "tap-win", "tunnel", "anyconnect",
            "globalprotect", "pangp", "forticlient", "fortissl", "netextender", "sonicwall mobile", "pulse secure",
            "junos pulse", "zscaler", "zerotier", "tailscale", "nordvpn", "expressvpn", "protonvpn", "wan miniport (ip)",
            "wan miniport (ikev2)", "wan miniport (l2tp)", "wan miniport (pppoe)", "wan miniport (sstp)", "checkpoint vpn",
            "cisco anyconnect", "citrix", "wintun",
        };

        /// <summary>True when a network interface looks like a VPN/tunnel adapter by its type, name, or description (heuristic).</summary>
        public static bool IsLikelyVpnAdapter(string name, string description, NetworkInterfaceType type)
        {
            // PPP and tunnel interface types count as VPN without any text check.
            if (type == NetworkInterfaceType.Ppp || type == NetworkInterfaceType.Tunnel)
                return true;
            // Name and description are lowercased and joined so one keyword scan covers both;
            // every keyword is lowercase to match.
            var text = ((name ?? "") + " " + (description ?? "")).ToLowerInvariant();
            // Both null or blank gives a single space, which is whitespace, so no keyword scan
            // runs.
            if (string.IsNullOrWhiteSpace(text))
                return false;
            foreach (var keyword in VpnKeywords)
            {
                if (text.Contains(keyword))
                    return true;
            }
            return false;
        }
    }
}
